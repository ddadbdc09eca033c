/*
 * Gathers the display names of sampling expressions that appear on the right side of assignments
 * in an automata network, so the engine can offer them as experiment parameters.
 * GetSamplingExpressionNames creates a dictionary keyed by random variable and passes it, with the
 * filter, to a visitor that walks the whole network. Each visited assignment adds entries only for
 * random variables not yet recorded. The result is the distinct set of collected names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Automaton;
using Modest.Expressions;

namespace Modest.Executables.Prohver {
  /// <summary>
  /// This class contains modest-specific functionality for PHAVer and thus does not belong into PHAVer's code base.
  /// </summary>
  public static class NamedSamplingExpressionExtensions {
    /// <summary>
    /// A null filter accepts every distribution. Names are keyed by random variable, so two
    /// variables with the same name collapse to one entry after Distinct; for example, two
    /// variables both named "x" give ["x"].
    /// </summary>
    public static string[] GetSamplingExpressionNames(this AutomataNetwork network, Func<ProbabilityDistributionSymbol, bool> filter = null) {
      var samplingExpressionNames = new Dictionary<RandomVariableIdentity, string>();
      var samplingExpressionNameCollector = new SamplingExpressionNameCollector();
      samplingExpressionNameCollector.CollectSamplingExpressionNames(network, filter ?? (pds => true), samplingExpressionNames);
      return samplingExpressionNames.Values.Distinct().ToArray();
    }

    /// <summary>
    /// The state object carries the filter and the shared dictionary through the traversal, so
    /// every visited assignment writes into the caller's dictionary.
    /// </summary>
    private class SamplingExpressionNameCollector : AutomatonVisitor<SamplingExpressionNameCollector.SamplingExpressionNameCollectorState> {
      public class SamplingExpressionNameCollectorState : AutomatonVisitorState {
        public Func<ProbabilityDistributionSymbol, Boolean> Filter { get; set; }

        public Dictionary<RandomVariableIdentity, string> SamplingExpressionNames { get; set; }
      }

      public void CollectSamplingExpressionNames(AutomataNetwork network, Func<ProbabilityDistributionSymbol, bool> filter, Dictionary<RandomVariableIdentity, string> samplingExpressionNames) {
        VisitNetwork(network, new SamplingExpressionNameCollectorState { Filter = filter, SamplingExpressionNames = samplingExpressionNames });
      }

      protected override void VisitAssignment(Assignment assignment, SamplingExpressionNameCollectorState state) {
        base.VisitAssignment(assignment, state);

        // assignment to a parameter: the right side is a named expression wrappign a sampling expression
        foreach (var tuple in assignment.Right.Descendants.OfType<NamedExpression>().Select(nexp =>
          { var sexp = nexp.Expression as SamplingExpression;
            // A named expression that wraps anything other than a sampling expression maps to
            // null, and WhereNotNull drops it.
            return sexp != null ? Tuple.Create(sexp.RandomVariable, nexp.Name) : null;
          }).WhereNotNull()) {
            // The first name recorded for a random variable wins. Because this pass runs before
            // the next one, a name from a named wrapper takes precedence over the distribution
            // name that the second pass would add for the same variable.
            if (state.Filter(tuple.Item1.Distribution) && !state.SamplingExpressionNames.ContainsKey(tuple.Item1))
              state.SamplingExpressionNames.Add(tuple.Item1, tuple.Item2);
        }

        // assignment of a sampling expression directly to a variable
        foreach (var tuple in assignment.Right.Descendants.OfType<SamplingExpression>().Select(sexp => 
          sexp != null ? Tuple.Create(sexp.RandomVariable, sexp.RandomVariable.Distribution.Name) : null)) {
            // An unnamed sampling expression falls back to the name of its distribution.
            // Descendants also yields the sampling expressions already found inside named
            // wrappers, and the ContainsKey check skips them.
            if (state.Filter(tuple.Item1.Distribution) && !state.SamplingExpressionNames.ContainsKey(tuple.Item1))
              state.SamplingExpressionNames.Add(tuple.Item1, tuple.Item2);
        }
      }
    }
  }
}
