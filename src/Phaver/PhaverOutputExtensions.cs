/*
 * Provides a ToPhaver extension for NSHAModel: it hands the model, weight precision, both option
 * flags, property and time bound to PhaverOutput and returns that builder's text.
 */
using Modest.Automaton;

namespace Modest.Executables.Prohver.Phaver { 
	public static class PhaverOutputExtensions {

		/// <summary>
		/// Transforms an NSHA to Phaver input.
		/// </summary>
            public static string ToPhaver(this NSHAModel model, int weightPrecision, bool noPartitionCheckRelevanceDuring, bool noCheapContainReturnOthers, Expressions.Property property, Expressions.PropertyBound timeBound)
		{
                  var builder = new PhaverOutput(model, weightPrecision, noPartitionCheckRelevanceDuring, noCheapContainReturnOthers, property, timeBound);
				return builder.ToPhaver();
		}
	}
}
