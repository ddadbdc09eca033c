/*
 * Maps each property that classifies as a reachability property to its bounds. A ReachabilityQuery
 * contributes its Bounds, and any other reachability property gets an empty array. Properties that
 * do not classify are left out of the result.
 */
using Modest.Modularity;
using Modest.Expressions;

using System;
using System.Collections.Generic;


namespace Modest.Executables.Prohver
{
    public class TimeBoundDetector
    {

        public TimeBoundDetector()
        {
        }
        public Dictionary<Property, PropertyBound[]> getTimeBound(IEnumerable<Property> properties, IErrorHandler errors)
        {
            Dictionary<Property, PropertyBound[]> propertyBounds = new Dictionary<Property, PropertyBound[]>();
            foreach (Property property in properties)
            {
                ReachabilityProperty rp;
                // Passing the same property twice makes Dictionary.Add throw ArgumentException.
                if (ReachabilityPropertyClassification.IsReachabilityProperty(property, out rp, errors.GetComponentErrorHandler(new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A"))))
                {
                    ReachabilityQuery rq = rp as ReachabilityQuery;

                    if (rq != null)
                    {
                        propertyBounds.Add(property, rq.Bounds);
                    }
                    else
                    {
                        propertyBounds.Add(property, new PropertyBound[] { });
                    }
                }
            }

            return propertyBounds;
        }
    }
}
