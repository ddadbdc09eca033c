/*
 * Turns the first automaton of an NSHA model's network into the text input of the PHAVer tool,
 * building it in one StringBuilder. ToPhaver drives the run. It finds the constant that bounds the
 * global clock in the property and reserves its label, then writes constants, state variables and
 * sync labels. It then walks the locations breadth first from the initial one, and ends with the
 * initial state, two PHAVer options and a forbidden set built from the reachability goal. The
 * GetLabeling overloads give every symbol and location a name that PHAVer accepts, sharing the
 * labeling map and assignedLabels so each name is chosen once and reused. The ExtractDerivatives
 * overloads split invariants into a plain part and derivative constraints, and the WriteExpression
 * overloads print expressions recursively; each instance supports one ToPhaver call, since a
 * second one adds the time labels to labeling again and Dictionary.Add throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Modest.Automaton;
using Modest.Automaton.Composition;
using Modest.CommandLine;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Executables.Prohver.Phaver
{
    sealed class PhaverOutput
    {
        /// <summary>
        /// Name of the constant that bounds the global clock; LocateTimeConstant may replace it
        /// with the name found in the property, and it is written verbatim in every invariant and
        /// as the label of timeBound.
        /// </summary>
        private string timeBoundSymbol = "TIME_BOUND";
        /// <summary>
        /// Both derivatives in flows and next values in jumps are written as the variable's label
        /// followed by a prime, e.g. x' == 1.
        /// </summary>
        const string derivativeSymbol = "'";
        const string nextStepSymbol = "'";

        /// <summary>
        /// When set, PARTITION_CHECK_TIME_RELEVANCE_DURING is written as false; the flag below
        /// negates its option the same way.
        /// </summary>
        readonly bool noPartitionCheckRelevanceDuring;
        readonly bool noCheapContainReturnOthers;

        /// <summary>
        /// Prefixes for generated labels of variables, constants and locations whose own name can't
        /// be used; each kind has its own counter, so v_x_0 and c_x_0 can coexist.
        /// </summary>
        const string varSymbol = "v_";
        const string constSymbol = "c_";
        const string locSymbol = "l_";
        private AutomataNetwork network;


        /// <summary>
        /// Only the first automaton of the composition is written; ElementAt(0) in the constructor
        /// throws if the composition is empty.
        /// </summary>
        private Modest.Automaton.Automaton automaton;
        private ConstantSymbol[] globalConstants;
        /// <summary>
        /// Network globals followed by the automaton's own variables; this order is the order of
        /// state_var, of the kept values in each jump and of the flow rates.
        /// </summary>
        private List<VariableSymbol> globalVariables;
        /// <summary>
        /// Initial value of every variable in globalVariables, keyed by symbol; a symbol present in
        /// both source arrays makes Dictionary.Add throw in the constructor.
        /// </summary>
        private Dictionary<VariableSymbol, Expression> initialAssignments;
        private ConstantSymbol timeBound;
        private VariableSymbol globalTime;
        /// <summary>
        /// Breadth-first work list of locations met as edge targets but not yet written; visited
        /// holds those already written.
        /// </summary>
        private Queue<Location> toVisit;
        private ISet<Location> visited;
        /// <summary>
        /// Maps variable symbols, constants and locations to their PHAVer names; a key is filled
        /// once and reused for every later occurrence.
        /// </summary>
        private Dictionary<object, string> labeling;
        /// <summary>
        /// Names already taken by variables and constants, so a second symbol with the same
        /// printable name gets a generated label instead.
        /// </summary>
        private HashSet<string> assignedLabels;

        /// <summary>
        /// Counters appended to generated labels; each increments after use, so the first generated
        /// variable label ends in _0.
        /// </summary>
        private int nxtLocNo;
        private int nxtVarNo;
        private int nxtConstNo;
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Decimal digits kept when an imprecise probability becomes an integer weight, e.g. 2
        /// gives the factor 100.
        /// </summary>
        private int weightPrecision;

        /// <summary>
        /// Bound value taken from the property; used to create the bound constant when the model
        /// has none and to recognise the goal in ReplaceTimeBoundValue.
        /// </summary>
        private Expression timeBoundValue;
        private Property propertyToWrite;


        /// <summary>
        /// Reads the network's constants, variables and initial values but writes nothing;
        /// timeBound and globalTime stay null until ToPhaver runs. propertyToWrite is left null
        /// here and ToPhaver reads it first, so producing output needs the constructor below.
        /// </summary>
        public PhaverOutput(NSHAModel model, int weightPrecision, bool noPartitionCheckRelevanceDuring, bool noCheapContainReturnOthers)
        {
            this.noPartitionCheckRelevanceDuring = noPartitionCheckRelevanceDuring;
            this.noCheapContainReturnOthers = noCheapContainReturnOthers;
            this.network = model.AutomataNetwork;
            this.automaton = network.AutomataComposition.Elements.ElementAt(0);
            this.globalConstants = network.Constants;

            // init globalVariables
            this.globalVariables = new List<VariableSymbol>(network.GlobalVariables.Length + automaton.Variables.Length);
            this.globalVariables.AddRange(network.GlobalVariables);
            this.globalVariables.AddRange(automaton.Variables);
            this.initialAssignments = new Dictionary<VariableSymbol, Expression>();
            for(int i = 0;i<automaton.Variables.Length;i++)
            {
                // InitialValues is read by the same index as Variables, so both arrays must have
                // the same length and order.
                this.initialAssignments.Add(automaton.Variables[i], automaton.InitialValues[i]);
            }
            for (int i = 0; i < network.GlobalVariables.Length; i++)
            {
                this.initialAssignments.Add(network.GlobalVariables[i], network.InitialValues[i]);
            }

            this.timeBound = null;
            this.globalTime = null;

            this.toVisit = new Queue<Location>();//locations to visit
            this.visited = new HashSet<Location>();//visited locations

            this.labeling = new Dictionary<object, string>();
            this.assignedLabels = new HashSet<string>();//labels that are already used

            this.nxtLocNo = 0;
            this.nxtVarNo = 0;
            this.nxtConstNo = 0;
            this.weightPrecision = weightPrecision;
        }

        /// <summary>
        /// Supplies the property whose goal becomes the forbidden set and the value that bounds the
        /// global clock.
        /// </summary>
        public PhaverOutput(NSHAModel model, int weightPrecision, bool noPartitionCheckRelevanceDuring, bool noCheapContainReturnOthers, Property property, PropertyBound timeBoundValue)
            : this(model, weightPrecision, noPartitionCheckRelevanceDuring, noCheapContainReturnOthers)
        {
            this.propertyToWrite = property;
            this.timeBoundValue = timeBoundValue.BoundValue;
        }

        /// <summary>
        /// Writes the PHAVer input: the constants, the automaton with every location reachable
        /// from the initial one, the PHAVer options and the states that reach the property's goal.
        /// </summary>
        public string ToPhaver()
        {
            // LocateTimeConstant must run first: it may change timeBoundSymbol, which
            // SetGlobalTimeMeasurements then searches for among the constants and reserves before
            // any other name is handed out.
            LocateTimeConstant(propertyToWrite.Expression);
            SetGlobalTimeMeasurements();

            // Open constants have no value and are not written.
            foreach (ConstantSymbol c in globalConstants)
            {
                if (c.Value != null)
                {
                    // A bound constant created by SetGlobalTimeMeasurements is written here too,
                    // because globalConstants was extended before this loop.
                    WriteConstant(c);
                }
            }

            sb.AppendLine();
            sb.Append("automaton ").AppendLine(automaton.Name);
            sb.Append("state_var: ");
            foreach (VariableSymbol v in globalVariables)
            {
                sb.Append(GetLabeling(v)).Append(", ");
            }
            // The global clock follows all model variables as an extra state variable; its label
            // is its own name, reserved in SetGlobalTimeMeasurements.
            sb.Append(VariableSymbol.GlobalTime.Name).AppendLine(";");
            sb.Append("synclabs: ");
            // Sync labels are gathered from the edges of every location, reachable or not, with
            // duplicates removed.
            sb.Append(String.Join(", ", automaton.Locations.SelectMany(l => l.Edges).Select(e => e.Label.ToString()).Distinct()));
            sb.AppendLine(";");

            // Writing a location queues the targets of its edges that are not written yet.
            toVisit.Enqueue(automaton.InitialLocation);
            while (toVisit.Count > 0)
            {
                WriteLocation(toVisit.Dequeue());
            }

            WriteInitialState();
            sb.AppendLine("end");
            sb.AppendLine();
            // Each option is the negation of its flag: passing true for a no-flag writes false.
            sb.Append("PARTITION_CHECK_TIME_RELEVANCE_DURING = ").Append(noPartitionCheckRelevanceDuring ? "false" : "true").AppendLine(";");
            sb.Append("CHEAP_CONTAIN_RETURN_OTHERS = ").Append(noCheapContainReturnOthers ? "false" : "true").AppendLine(";");

            // The property must be a ReachabilityQuery, otherwise this cast throws
            // InvalidCastException.
            var goal = ((ReachabilityQuery)propertyToWrite.Expression).Goal;
            sb.Append("forbidden = ").Append(automaton.Name).Append(".{$ & ");
            // NOTs are pushed inward first; ReplaceTimeBoundValue then swaps the goal for a
            // reference to the bound constant only when the whole goal equals the bound value.
            WriteExpression(ReplaceTimeBoundValue(new BooleanNotRemover().DoRemove(goal)));
            sb.AppendLine("};");
            return sb.ToString();
        }

        /// <summary>
        /// Sets all variables and constants that are used to measure the global clock.
        /// </summary>
        private void SetGlobalTimeMeasurements()
        {
            //search TIME_BOUND
            foreach (ConstantSymbol c in globalConstants)
            {
                // Matches by prefix and ignoring case; the loop does not stop, so with several
                // matches the last one in globalConstants wins.
                if (c.Name.StartsWith(timeBoundSymbol, StringComparison.CurrentCultureIgnoreCase))
                {
                    this.timeBound = c;
                }
            }
            // With no matching constant, a real-valued one named timeBoundSymbol is built from
            // timeBoundValue and appended to globalConstants only when that value is not null.
            if (timeBound == null)
            {
                var timeBoundConstant = new ConstantSymbol(this.timeBoundSymbol, RealType.Instance, null);
                timeBoundConstant.Value = this.timeBoundValue;
                globalConstants = timeBoundConstant.Value != null? globalConstants.Concat(new[] { timeBoundConstant }).ToArray() : globalConstants;
                if(timeBoundConstant.Value!=null)
                {
                    this.timeBound = timeBoundConstant;
                }
            }
            // The bound is labeled with timeBoundSymbol rather than its own name, e.g. a constant
            // time_bound_2 found by prefix is written as TIME_BOUND, matching the bound in every
            // invariant. If neither a constant nor a value was found, timeBound is null and
            // Dictionary.Add throws ArgumentNullException.
            labeling.Add(timeBound, timeBoundSymbol);
            assignedLabels.Add(timeBoundSymbol);

            // Reserving the clock's own name here keeps any model variable printed the same way
            // from taking it.
            labeling.Add(VariableSymbol.GlobalTime, VariableSymbol.GlobalTime.Name);
            assignedLabels.Add(VariableSymbol.GlobalTime.Name);
        }

        /// <summary>
        /// Returns true only when the label doesn't start with an underscore and every character is
        /// a letter, digit or underscore. newLabel receives the whole label, or the part before the
        /// first other character: x.1 gives x and false, while _a gives _a and false.
        /// </summary>
        private bool IsConformPrefix(string origLabel, ref string newLabel)
        {
            var hasConformPrefix = !origLabel.StartsWith("_");
            newLabel = origLabel;
            for (int i = 0; i < origLabel.Length; i++)
            {
                if (!Char.IsLetterOrDigit(origLabel.ElementAt(i)) && origLabel.ElementAt(i) != '_')
                {
                    newLabel = origLabel.Substring(0, i);
                    return false;
                }
            }
            return hasConformPrefix;
        }

        /// <summary>
        /// Reuses a stored label; otherwise keeps the symbol's name if it conforms and isn't taken,
        /// or builds v_&lt;prefix&gt;_&lt;n&gt;, e.g. x.1 becomes v_x_0 and a later x.2 becomes
        /// v_x_1.
        /// </summary>
        private string GetLabeling(VariableSymbol variable)
        {
            if (!labeling.ContainsKey(variable))
            {
                string prefix = String.Empty;
                if (IsConformPrefix(variable.ToString(), ref prefix) && !assignedLabels.Contains(variable.ToString()))
                {
                    labeling.Add(variable, variable.ToString());
                    assignedLabels.Add(variable.ToString());
                }
                else
                {
                    var newLabeling = varSymbol + prefix + "_" + nxtVarNo++;
                    labeling.Add(variable, newLabeling);
                    assignedLabels.Add(newLabeling);
                }
            }
            return labeling[variable];
        }

        private string GetLabeling(Derivative der)
        {
            // The derivative's variable is read as a VariableReference and labeled like any other
            // variable.
            return GetLabeling(der.Variable as VariableReference);
        }

        private string GetLabeling(ConstantSymbol constant)
        {
            // Same scheme as for variables, with the c_ prefix and its own counter.
            if (!labeling.ContainsKey(constant))
            {
                string prefix = String.Empty;
                if (IsConformPrefix(constant.ToString(), ref prefix) && !assignedLabels.Contains(constant.ToString()))
                {
                    labeling.Add(constant, constant.ToString());
                    assignedLabels.Add(constant.ToString());
                }
                else
                {
                    var newLabeling = constSymbol + prefix + "_" + nxtConstNo++;
                    labeling.Add(constant, newLabeling);
                    assignedLabels.Add(newLabeling);
                }
            }
            return labeling[constant];
        }

        private string GetLabeling(Location loc)
        {
            // Location names are neither checked against nor recorded in assignedLabels, so only
            // the conformity test decides between the name and l_<prefix>_<n>.
            if (!labeling.ContainsKey(loc))
            {
                string prefix = String.Empty;
                if (IsConformPrefix(loc.ToString(), ref prefix))
                {
                    labeling.Add(loc, loc.ToString());
                }
                else
                {
                    labeling.Add(loc, locSymbol + prefix + "_" + nxtLocNo++);
                }
            }
            return labeling[loc];
        }

        private string GetLabeling(VariableReference varRef)
        {
            return GetLabeling(varRef.Variable);
        }

        private string GetLabeling(ConstantReference constRef)
        {
            return GetLabeling(constRef.Constant);
        }

        private void WriteLocation(Location loc)
        {
            // Marking the location visited before its edges are written keeps WriteTransition from
            // queuing it again through a self-loop.
            visited.Add(loc);

            sb.Append("loc ");
            sb.Append(GetLabeling(loc));
            sb.Append(": ");

            //we must move all NOT-operators inside the expression
            var newInv = new BooleanNotRemover().DoRemove(loc.Invariant);

            //we try to extract the derivatives to match phaver file format:
            //<exp> & der(<var1>,1) & der(<var2>,2) ...
            ISet<Expression> ders = new HashSet<Expression>();
            // Returns the invariant without its derivative constraints and collects those in ders;
            // null means the whole invariant is a derivative constraint, so it all goes to the
            // flow and True is written as the invariant.
            var retval = ExtractDerivatives(newInv, ders);
            if (retval == null)
            {
                ders.Add(newInv);
                retval = new BooleanValue(true, newInv.Location);
            }

            WriteInvariants(retval);
            WriteDerivatives(ders);
            WriteTransitions(loc.Edges);
        }

        private void WriteProbabilisticTransitions(Destination[] targets)
        {
            // Weights are written as integers, so a common multiplier is found first: a precise
            // fraction multiplies it by its denominator unless already divisible, an imprecise
            // value by 10^weightPrecision. E.g. 1/2, 1/3, 1/6 give multiplier 6 and weights 3, 2,
            // 1.
            sb.Append("palt ").AppendLine("{");
            {
                // Not always the least common multiple: 1/4 then 1/6 gives 4 then 24, since 4
                // isn't divisible by 6; the weights stay integers either way.
                long multiplier = 1;

                long weightMultiplier = (long)Math.Pow(10, weightPrecision);
                for (int i = 0; i < targets.Length; i++)
                {
                    if (targets[i].Probability is NumericValue)
                    {
                        var constant = (targets[i].Probability as NumericValue).Value;
                        if (constant.IsPrecise)
                        {
                            if (multiplier % constant.Denominator != 0)
                            {
                                multiplier *= constant.Denominator;
                            }
                        }
                        else
                        {
                            if (multiplier % weightMultiplier != 0)
                            {
                                multiplier *= weightMultiplier;
                            }
                        }
                    }
                }

                for (int i = 0; i < targets.Length; i++)
                {
                    var currTarget = targets[i];

                    sb.Append("\t\t\t");
                    if (currTarget.Probability is NumericValue)
                    {
                        // With weightPrecision 2, a precise 1/3 and an imprecise 0.25, the
                        // multiplier is 3·100 = 300, giving 1·300/3 = 100 and round(25)·300/100 =
                        // 75.
                        var constant = (currTarget.Probability as NumericValue).Value;
                        if (constant.IsPrecise)
                            sb.Append(constant.Numerator * multiplier / constant.Denominator);
                        else
                            sb.Append(Math.Round(constant.Value * weightMultiplier) * multiplier / weightMultiplier);
                    }
                    else
                    {
                        // A non-numeric probability is written as an expression and plays no part
                        // in the multiplier.
                        WriteExpression(currTarget.Probability);
                    }
                    sb.Append(" : ");
                    WriteTransition(currTarget);
                    if (i < targets.Length - 1)
                        sb.AppendLine(",");
                    else
                        sb.AppendLine();

                }
                sb.Append("\t\t");
            }
            sb.Append("}");
        }

        private void WriteTransitions(Edge[] edges)
        {
            // Each edge becomes "when <guard> sync <label>" followed by one do/goto, or a palt
            // block when it has more than one destination.
            foreach (var edge in edges)
            {
                sb.Append("\t \t when ");
                WriteExpression(edge.Guard);
                sb.Append(" sync ").Append(edge.Label.ToString()).Append(" ");
                if (edge.Targets.Length > 1)
                {
                    WriteProbabilisticTransitions(edge.Targets);
                }
                else
                {
                    WriteTransition(edge.Targets[0]);
                }
                sb.AppendLine(";");
            }
        }

        private void WriteTransition(Destination target)
        {
            sb.Append("do ");
            WriteAssignments(target.Assignments);
            sb.Append(" goto ");
            sb.Append(GetLabeling(target.TargetNode));

            // Queuing only targets neither written nor already queued is how the walk in ToPhaver
            // reaches each location once.
            if (!visited.Contains(target.TargetNode) && !toVisit.Contains(target.TargetNode))
            {
                toVisit.Enqueue(target.TargetNode);
            }
        }

        private void WriteAssignments(Assignment[] assignments)
        {
            // Collects every variable assigned on this edge so the loop at the end can carry over
            // only the others unchanged.
            ISet<VariableSymbol> resetedVariables = new HashSet<VariableSymbol>();

            sb.Append("{ ");
            string astr = "";
            foreach (Assignment a in assignments)
            {
                // A NamedExpression is unwrapped so its inner expression decides between the two
                // branches.
                var currAss = a.Right;
                if(currAss is NamedExpression)
                {
                    currAss = (a.Right as NamedExpression).Expression;
                }
                if (currAss is Nondeterministic)
                {
                    var nonDet = currAss as Nondeterministic;
                    // The nondeterministic placeholder variable is labeled as the primed target,
                    // so its constraint is written about the next value, e.g. x' >= 0; a label
                    // given earlier is kept.
                    if (!labeling.ContainsKey(nonDet.Variable.Variable))
                    {
                        labeling.Add(nonDet.Variable.Variable, GetLabeling(a.Left as VariableReference) + derivativeSymbol);
                    }

                    sb.Append(astr);
                    WriteExpression(nonDet.Constraint);
                    resetedVariables.Add((a.Left as VariableReference).Variable);
                    astr = " & ";

                    continue;
                }
                else
                {
                    string op = "==";
                    var variableRef = a.Left as VariableReference;
                    var variable = variableRef.Variable;
                    resetedVariables.Add(variable);
                    sb.Append(astr);
                    sb.Append(GetLabeling(variable)).Append(derivativeSymbol).Append(op);
                    // Booleans are written as 1 and 0 in assignments, whereas WriteExpression
                    // would print True or False.
                    if (currAss is BooleanValue)
                    {
                        if ((currAss as BooleanValue).Value)
                        {
                            sb.Append("1");
                        }
                        else
                        {
                            sb.Append("0");
                        }
                    }
                    else
                    {
                        WriteExpression(currAss);
                    }

                    astr = " & ";
                    continue;
                }
            }
            //all other variables remain
            foreach (VariableSymbol v in globalVariables)
            {
                // E.g. x := 3 with variables x and y writes x'==3 then y'==y, followed by the
                // clock term.
                if (!resetedVariables.Contains(v))
                {
                    sb.Append(astr);
                    sb.Append(GetLabeling(v)).Append(derivativeSymbol).Append("==").Append(GetLabeling(v));
                    astr = " & ";
                }
            }


            //global Time vergessen sonst kommt fehlermeldung!
            sb.Append(" & ").Append(VariableSymbol.GlobalTime.Name).Append(derivativeSymbol).Append("==");
            sb.Append(VariableSymbol.GlobalTime.Name);
            sb.Append(" }");
        }

        private void WriteInvariants(Expression mod)
        {

            sb.Append("while ");

            WriteExpression(mod);

            // Every invariant also bounds the global clock by timeBoundSymbol, so no location lets
            // time pass beyond the bound.
            sb.Append(" & ").Append(VariableSymbol.GlobalTime.Name).Append("<=").Append(timeBoundSymbol);
            sb.Append(" wait ");
        }

        private void WriteDerivatives(ISet<Expression> derivatives)
        {
            sb.Append("{ ");
            {
                string astr = "";
                foreach (Expression der in derivatives)
                {
                    sb.Append(astr);
                    // Extracted constraints are printed without their outer parentheses; the loop
                    // below then adds a rate for each model variable.
                    WriteExpression(der, false);
                    astr = " & ";
                }
                // The flow lists every non-constant variable: clocks advance at rate 1 and
                // discrete variables keep their value (rate 0).
                foreach (VariableSymbol v in globalVariables)
                {
                    if (v.Tag != VariableSymbolTag.Constant)
                    {
                        sb.Append(astr);
                        sb.Append(GetLabeling(v)).Append(derivativeSymbol).Append("==");
                        if (v.Tag == VariableSymbolTag.Clock)
                        {
                            sb.Append("1");
                        }
                        else if (v.Tag == VariableSymbolTag.Discrete)
                        {
                            sb.Append("0");
                        }
                        astr = " & ";
                    }
                }

                sb.Append(" & ").Append(VariableSymbol.GlobalTime.Name).Append(derivativeSymbol).Append("==").Append("1");
            }
            sb.AppendLine(" }");
        }

        private void WriteConstant(ConstantSymbol constant)
        {
            // Writes label := value; ToPhaver calls this only for constants that have a value.
            sb.Append(GetLabeling(constant)).Append(" := ");
            WriteExpression(constant.Value);
            sb.AppendLine(";");
        }

        private void WriteInitialState()
        {
            sb.AppendLine();
            // Writes "initially <location>" and one conjunct per initial assignment, ending with
            // the global clock at 0.
            sb.Append("initially ").Append(GetLabeling(automaton.InitialLocation));
            foreach (KeyValuePair<VariableSymbol, Expression> init in initialAssignments)
            {
                sb.Append(" & ");
                if (init.Value is Nondeterministic)
                {
                    var nonDet = init.Value as Nondeterministic;
                    // The placeholder gets the variable's own unprimed label, so the constraint
                    // bounds the starting value rather than a next one.
                    labeling.Add(nonDet.Variable.Variable, GetLabeling(init.Key));
                    WriteExpression(nonDet.Constraint);
                }
                else
                {
                    sb.Append(GetLabeling(init.Key));
                    sb.Append("==");
                    WriteExpression(init.Value);
                }
            }
            //setze alle anderen Variablen auf Null, da bei zwei hintereinander gebundenen Automaten deren initialzustände erst im zeitschritt 1 gesetzt sind und somit sonst im zeitschritt 1 nicht initialisiert sind  GLOBAL TIME hat aber bereits nullwert
            foreach (VariableSymbol v in globalVariables)
            {
                if (!initialAssignments.ContainsKey(v))
                {
                    sb.Append(" & ");
                    sb.Append(GetLabeling(v)).Append("==").Append("0");
                }
            }
            //ANSCHEINEND INITIAL global time nicht vergessen!!!!
            sb.Append(" & ").Append(VariableSymbol.GlobalTime.Name).Append("==").Append("0");
            sb.AppendLine(";");
            sb.AppendLine();
        }

        /// <summary>
        /// Extracts the Derivative expressions from an invariant of a Location for PHAVer.
        /// </summary>
        /// <remarks>
        /// <para>Extracts derivative expressions as a b  conjuntion <code> C && der(x,5) && ... && der(y,8) </code>
        /// otherwise returns <c>null</c> if it cannot rewrite it.</para>
        /// <para>The derivative expressions are added automaticly to <paramref name="derivatives"/>, the rest is returned.</para>
        /// </remarks>
        private Expression ExtractDerivatives(Expression exp, ISet<Expression> derivatives)
        {
            // BooleanAnd, BooleanOr and BooleanNot are checked before the general operator cases,
            // so a conjunction is split, and a disjunction or negation is kept whole even when it
            // contains a derivative.
            if (exp is Derivative)
            {
                return ExtractDerivatives(exp as Derivative, derivatives);
            }
            else if (exp is BooleanAnd)
            {
                return ExtractDerivatives(exp as BooleanAnd, derivatives);
            }
            else if (exp is BooleanOr)
            {
                return ExtractDerivatives(exp as BooleanOr, derivatives);
            }
            else if (exp is BooleanNot)
            {
                return ExtractDerivatives(exp as BooleanNot, derivatives);
            }
            else if (exp is UnaryOperator)
            {
                return ExtractDerivatives(exp as UnaryOperator, derivatives);
            }
            else if (exp is BinaryOperator)
            {
                return ExtractDerivatives(exp as BinaryOperator, derivatives);
            }
            return exp;
        }

        private Expression ExtractDerivatives(Derivative der, ISet<Expression> derivatives)
        {
            return null; //Since derivatives are always only allowed within conjunctions, just the pure derivative is not allowed

        }

        private Expression ExtractDerivatives(BooleanAnd exp, ISet<Expression> derivatives)
        {
            // A side that returns null holds a derivative outside a conjunction and goes whole
            // into derivatives. E.g. x <= 5 && der(x) == 1 returns x <= 5 and collects der(x) ==
            // 1; when both sides go, True is returned.
            var left = ExtractDerivatives(exp.Left, derivatives);
            var right = ExtractDerivatives(exp.Right, derivatives);
            if (left == null && right == null)
            {
                derivatives.Add(exp.Left);
                derivatives.Add(exp.Right);
                return new BooleanValue(true, exp.Location);

            }
            else if (left == null)
            {
                derivatives.Add(exp.Left);
                return right;
            }
            else if (right == null)
            {
                derivatives.Add(exp.Right);
                return left;
            }
            else {
                return new BooleanAnd(left, right, exp.Location);
            }
        }

        private Expression ExtractDerivatives(BooleanOr exp, ISet<Expression> derivatives)
        {
            return exp;
        }

        private Expression ExtractDerivatives(BooleanNot exp, ISet<Expression> derivatives)
        {
            return exp;
        }

        private Expression ExtractDerivatives(UnaryOperator exp, ISet<Expression> derivatives)
        {
            // Null from the operand marks the whole operator as a derivative constraint; otherwise
            // the operator is returned unchanged.
            var c = ExtractDerivatives(exp.Expression, null);
            if (c == null)
            {
                return null;
            }
            return exp;
        }

        private Expression ExtractDerivatives(BinaryOperator exp, ISet<Expression> derivatives)
        {
            // Same as the unary case for both operands, e.g. der(x) == 2 returns null because its
            // left side is a Derivative.
            var c = ExtractDerivatives(exp.Left, null);
            if (c == null)
            {
                return null;
            }
            c = ExtractDerivatives(exp.Right, null);
            if (c == null)
            {
                return null;
            }
            return exp;
        }

        private void WriteExpression(Expression exp,bool parenthesis=true)
        {
            // Dispatches on the runtime type; parenthesis affects only this level, since operands
            // are written with the default true, so nested operators are always bracketed. A type
            // matching none of the cases throws InvalidOperationException.
            if (exp is NumericValue)
            {
                WriteExpression(exp as NumericValue);
            }
            else if (exp is BooleanAnd)
            {
                WriteExpression(exp as BooleanAnd, parenthesis);
            }
            else if (exp is BooleanNot)
            {
                WriteExpression(exp as BooleanNot);
            }
            else if (exp is BooleanOr)
            {
                WriteExpression(exp as BooleanOr, parenthesis);
            }
            else if (exp is BooleanValue)
            {
                WriteExpression(exp as BooleanValue);
            }
            else if (exp is Derivative)
            {
                WriteExpression(exp as Derivative);
            }
            else if (exp is VariableReference)
            {
                WriteExpression(exp as VariableReference);
            }
            else if (exp is ConstantReference)
            {
                WriteExpression(exp as ConstantReference);
            }
            else if (exp is UnaryMinus)
            {
                WriteExpression(exp as UnaryMinus, parenthesis);
            }
            else if (exp is BinaryOperator)
            {
                WriteExpression(exp as BinaryOperator, parenthesis);
            }
            else if (exp is NamedExpression)
            {
                WriteExpression((exp as NamedExpression).Expression, parenthesis);
            }
            else
            {
                throw new InvalidOperationException("Unknown/unsupported Expression \"" + exp.GetType().Name + "\"type!");
            }
        }

        private void WriteExpression(NumericValue exp)
        {
            sb.Append(exp.ToString());
        }

        private void WriteExpression(BooleanAnd exp,bool parenthesis)
        {
            sb.Append(parenthesis ? "( " : "");
            WriteExpression(exp.Left);
            sb.Append(" & ");
            WriteExpression(exp.Right);
            sb.Append(parenthesis ? " )" : "");
        }

        private void WriteExpression(BooleanNot exp)
        {
            // The operand keeps its parentheses, so a negated conjunction prints as !( a & b ).
            sb.Append(" !");
            WriteExpression(exp.Expression);
        }

        private void WriteExpression(BooleanOr exp, bool parenthesis)
        {
            sb.Append(parenthesis ? "( " : "");
            WriteExpression(exp.Left);
            sb.Append(" | ");
            WriteExpression(exp.Right);
            sb.Append(parenthesis ? " )" : "");
        }

        private void WriteExpression(BooleanValue exp)
        {
            if (exp.Value == true)
            {
                sb.Append("True");
            }
            else
            {
                sb.Append("False");
            }

        }

        private void WriteExpression(Derivative exp)
        {
            // A derivative is written as its variable's label with a prime, e.g. x'.
            sb.Append(GetLabeling(exp)).Append(derivativeSymbol);
        }

        private void WriteExpression(VariableReference exp)
        {
            sb.Append(GetLabeling(exp.Variable));
        }

        private void WriteExpression(ConstantReference exp)
        {
            sb.Append(GetLabeling(exp.Constant));
        }

        private void WriteExpression(UnaryMinus exp, bool parenthesis)
        {
            sb.Append(parenthesis ? "( " : "");
            sb.Append("- ");
            WriteExpression(exp.Expression);
            sb.Append(parenthesis ? " )" : "");
        }

        private void WriteExpression(NotEqual exp, bool parenthesis)
        {
            // a != b is written as the disjunction of a < b and a > b, e.g. ( ( x < 2 ) | ( x > 2
            // ) ) when parenthesis is true.
            sb.Append(parenthesis ? "( " : ""); //huellen um 
            sb.Append(parenthesis ? "( " : ""); //huellen um <
            WriteExpression(exp.Left);//TEILA
            sb.Append(" ").Append("<").Append(" "); //<
            WriteExpression(exp.Right, parenthesis);//TEILB
            sb.Append(parenthesis ? " )" : ""); //huellen um <
            sb.Append(" ").Append("|").Append(" ");
            sb.Append(parenthesis ? "( " : ""); //huellen um >
            WriteExpression(exp.Left);//TEILA
            sb.Append(" ").Append(">").Append(" "); //>
            WriteExpression(exp.Right, parenthesis);//TEILB
            sb.Append(parenthesis ? " )" : ""); //huellen um >
            sb.Append(parenthesis ? " )" : ""); //huellen um 

        }

        private void WriteExpression(BinaryOperator exp, bool parenthesis)
        {
            if (exp is NotEqual)
            {
                WriteExpression((NotEqual)exp, parenthesis);
                return;
            }

            sb.Append(parenthesis ? "( " : ""); //huellen um 
            //KLAMMER AUF
            WriteExpression(exp.Left);//TEILA
            // exp.ToString() is written as the operator text between the two operands.
            sb.Append(" ").Append(exp.ToString()).Append(" ");
            WriteExpression(exp.Right);//TEILB
            sb.Append(parenthesis ? " )" : ""); //huellen um 
            //KLAMMER ZU
        }

        private void WriteExpression(ArrayAccess exp)
        {
            throw new NotImplementedException("Array Access not Implemented");
        }

        private void WriteExpression(ArrayValue exp)
        {
            throw new NotImplementedException("Array Value not Implemented");
        }

        private void WriteExpression(Modulo exp)
        {
            throw new NotSupportedException("Modulo operation not supported by Prohver.");
        }

        private void WriteExpression(IntegerCast exp)
        {
            throw new NotImplementedException("Cast not Implemented");
        }

        private void WriteExpression(Choice exp)
        {
            throw new NotImplementedException("Choice not Implemented");
        }

        private void WriteExpression(EmptyOption exp)
        {
            throw new NotImplementedException("Empty Option not Implemented");
        }

        private void WriteExpression(FunctionCall exp)
        {
            throw new NotImplementedException("Function Calls not Implemented");
        }

        private void WriteExpression(OptionAccess exp)
        {
            throw new NotImplementedException("Option Access not Implemented");
        }

        private void WriteExpression(SamplingExpression exp)
        {
            throw new InvalidOperationException("No Sampling Expression in State Invariant allowed!");
        }

        private void WriteExpression(StructureAccess exp)
        {
            throw new NotImplementedException("Structure Access not Implemented");
        }

        private void WriteExpression(StructureValue exp)
        {
            throw new NotImplementedException("StructureValue  not Implemented");
        }
        static bool IsGlobalClock(Expression element)
        {
            // True only for a direct VariableReference whose symbol is GlobalTime by ==; any
            // wrapping expression gives false.
            if ((element is VariableReference) &&
                 ((element as VariableReference).Variable == VariableSymbol.GlobalTime)
                )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries to determine the time bound symbol from the left or right hand side of a binary operator.
        /// </summary>
        /// <remarks>
        ///<para>Try to find constant to compare against PHAVer's global clock. </para>
        /// <para>
        /// PHAVer only has <code>==, <= and <</code>,
        /// e.g. if we search for value bounded properties has to contain such a comparison with the global clock for PHAVer.
        /// Atm. only the first time bound is overtaken if there should be more that one in the same time. 
        /// This should always be a problem since there is only one global clock in NSHA,
        /// maybe double bounds are possible but then they are semanticly not helpfull since they cannot reached.
        /// </para>
        /// <para>
        /// All in all heuristically a possible expression is <code>GLOBAL_TIME <= TIME_BOUND</code>.
        /// </para>
        /// </remarks>
        ///  <returns>the Constant Symbol bounding the global clock or <code>null</code> if such a constant cannot be determined.</returns>
        private ConstantSymbol LocateTimeConstant(Expression propertyExpression)
        {
            // Names are matched against the global clock's name ignoring case. Each match
            // overwrites timeBoundSymbol and left subtrees are searched before right ones, so the
            // last matching comparison in that order wins.
            if (propertyExpression is BinaryOperator)
            {
                var binaryOp = propertyExpression as BinaryOperator;

                // Locate hard: <=, <,...
                if (binaryOp.Left is VariableReference && binaryOp.Right is ConstantReference && (binaryOp.Left as VariableReference).Variable.Name.Equals(VariableSymbol.GlobalTime.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only the name of the constant compared with the global clock is recorded;
                    // the method always returns null. A comparison with anything other than a
                    // constant is searched like any other operator.
                    this.timeBoundSymbol = ((binaryOp.Right as ConstantReference).Constant).Name;
                }
                else if (binaryOp.Right is VariableReference && binaryOp.Left is ConstantReference && (binaryOp.Right as VariableReference).Variable.Name.Equals(VariableSymbol.GlobalTime.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    this.timeBoundSymbol = ((binaryOp.Left as ConstantReference).Constant).Name;
                }
                else
                {
                    LocateTimeConstant(binaryOp.Left);//left
                    LocateTimeConstant(binaryOp.Right);//right
                }
            }
            else
            { // Locate by going downwards to find binary operators again
                // Any expression that isn't a binary operator is searched through its children.
                foreach (var child in propertyExpression.Children)
                {
                    LocateTimeConstant(child);
                }
            }
            return null;
        }

        private Expression ReplaceTimeBoundValue(Expression exp)
        {
            // Only the expression passed in is compared, not its subexpressions; on a match it
            // becomes a reference to the single constant named timeBoundSymbol, and Single throws
            // if there is none or more than one.
            if(!timeBoundValue.Equals(exp))
            {
                return exp;
            }
            return new ConstantReference(globalConstants.Single(el=> el!=null && el.Name ==timeBoundSymbol), timeBoundValue.Location);
        }
    }
}
