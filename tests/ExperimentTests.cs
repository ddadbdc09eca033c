using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;
using Xunit;

namespace Prohver.Tests {
  public class ExperimentTests {
    private const string ModelText = @"
const int N;
const real TIME_BOUND = 10;
action go;
int k = 0;
real x = 0;
bool goal = false;
property P = Pmax(<> [T <= TIME_BOUND] goal);
process Main() {
  when(k < N && !goal) go palt {
    :1: {= k = k + 1, x = Normal(0, 1) =}; Main()
    :3: {= goal = true =}; Main()
  }
}";

    private static readonly Guid experimentsId = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
    private static readonly Guid intervalsId = new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4");

    private static readonly IExperimentParameter[] parameters = {
      new ExperimentParameter("N", TypeInfo.LongInteger, null, true),
      new ExperimentParameter("Normal", IntervalAbstractionTypeInfo.Instance, null, false),
      new ExperimentParameter("D", TypeInfo.Double, 2.5, false) };

    private static IExperiment[] Parse(ErrorList errors, params string[] texts) {
      return Experiment.Parse(parameters, texts, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(null, Guid.Empty));
    }

    [Fact]
    public void EachStringIsOneExperimentOfNamedValues() {
      IExperiment[] experiments = Parse(new ErrorList(), "N=2, Normal={(-infinity, 0], [0.5, infinity)}", "N = 3");
      Assert.Equal(2, experiments.Length);
      Assert.Equal(2L, experiments[0]["N"].Value);
      var intervals = (Interval<double>[])experiments[0]["Normal"].Value;
      Assert.Equal(new[] { double.NegativeInfinity, 0.5 }, intervals.Select(i => i.Lower));
      Assert.Equal(new[] { 0.0, double.PositiveInfinity }, intervals.Select(i => i.Upper));
      Assert.Equal(new[] { false, true }, intervals.Select(i => i.LowerClosed));
      Assert.Equal(new[] { true, false }, intervals.Select(i => i.UpperClosed));
      Assert.Equal("N=2, Normal={(-infinity, 0], [0.5, infinity)}, D=2.5", experiments[0].ToString(CultureInfo.InvariantCulture));
      Assert.Equal("N=3, D=2.5", experiments[1].ToString(CultureInfo.InvariantCulture));
    }

    [Theory]
    [InlineData(null, "No value given for the parameter \"N\".")]
    [InlineData("N=1, M=1", "Unknown parameter \"M\".")]
    [InlineData("N=1, Normal={(0, 1}", "Invalid value \"{(0, 1}\" for parameter \"Normal\".")]
    [InlineData("N=1.5", "Invalid value \"1.5\" for parameter \"N\".")]
    [InlineData("N", "Expected \"name = value\" instead of \"N\".")]
    public void FaultyExperimentsAreReportedAndGiveNone(string text, string message) {
      var errors = new ErrorList();
      Assert.Null(text == null ? Parse(errors) : Parse(errors, text));
      Assert.Equal(message, errors.First().Message);
    }

    [Fact]
    public void ExperimentsTransformationGivesEachModelItsConstants() {
      NSHAModel model = TestSupport.Load(ModelText);
      IExperiment[] experiments = Experiment.Parse(model.Parameters, new[] { "N=2", "N=5" }, CultureInfo.InvariantCulture, null);
      NSHAModel[] models = TestSupport.Transform(model, experimentsId, new ErrorList(), "Experiments", experiments);
      Assert.Equal(new[] { "2", "5" }, models.Select(m => m.AutomataNetwork.Constants[0].Value.ToString()));
      for (int i = 0; i < models.Length; i++) {
        Assert.Same(experiments[i], models[i].Tags.Single());
        Assert.Empty(models[i].Parameters);
        var guard = models[i].AutomataNetwork.AutomataComposition.Elements[0].InitialLocation.Edges[0].Guard;
        Assert.Same(models[i].AutomataNetwork.Constants[0], guard.Descendants.OfType<ConstantReference>().Single().Constant);
      }
      Assert.Equal("N=5", Model.FormatTags(models[1], CultureInfo.InvariantCulture, true));
    }

    [Fact]
    public void IntervalAbstractionSplitsASamplingIntoOneDestinationPerInterval() {
      var intervals = new Dictionary<string, Interval<double>[]> { { "Normal", new[] {
        new Interval<double>(double.NegativeInfinity, false, 0, true), new Interval<double>(0, false, 1, true), new Interval<double>(1, false, double.PositiveInfinity, false) } } };
      NSHAModel model = TestSupport.Transform(TestSupport.Load(ModelText), intervalsId, new ErrorList(), "UseIntervals", true, "Intervals", intervals).Single();
      Destination[] targets = model.AutomataNetwork.AutomataComposition.Elements[0].InitialLocation.Edges[0].Targets;
      Assert.Equal(4, targets.Length);
      double[] probabilities = targets.Select(d => ((NumericValue)d.Probability).Value.Value).ToArray();
      Assert.Equal(0.125, probabilities[0], 9);
      Assert.Equal(0.25 * 0.3413447460685429, probabilities[1], 9);
      Assert.Equal(0.25 * 0.15865525393145707, probabilities[2], 9);
      Assert.Equal(0.75, probabilities[3], 9);
      var values = targets.Take(3).Select(d => (Nondeterministic)d.Assignments[1].Right).ToArray();
      Assert.Equal(new[] { "<=", "&&", ">" }, values.Select(v => v.Constraint.ToString()));
      Assert.Equal(new[] { "&&", ">", "Normal", "0", "<=", "Normal", "1" }, values[1].Constraint.Descendants.Select(e => e.ToString()));
      Assert.All(targets.Take(3), d => Assert.Equal("k", d.Assignments[0].Left.ToString()));
    }

    [Fact]
    public void IntervalAbstractionMassesOfUniformAndExponential() {
      const string sampled = "real x = 0; real y = 0;\nprocess Main() { {= x = Uniform(0, 4), y = Rate: Exponential(2) =}; Main() }";
      var intervals = new Dictionary<string, Interval<double>[]> {
        { "Uniform", new[] { new Interval<double>(double.NegativeInfinity, false, 1, true), new Interval<double>(1, false, double.PositiveInfinity, false) } },
        { "Rate", new[] { new Interval<double>(0, true, 1, true) } } };
      NSHAModel model = TestSupport.Transform(TestSupport.Load(sampled), intervalsId, new ErrorList(), "UseIntervals", true, "Intervals", intervals).Single();
      Destination[] targets = model.AutomataNetwork.AutomataComposition.Elements[0].InitialLocation.Edges[0].Targets;
      double rate = 1 - Math.Exp(-2);
      Assert.Equal(0.25 * rate, ((NumericValue)targets[0].Probability).Value.Value, 9);
      Assert.Equal(0.75 * rate, ((NumericValue)targets[1].Probability).Value.Value, 9);
      Assert.Equal("Rate", ((NamedExpression)targets[0].Assignments[1].Right).Name);
    }

    [Fact]
    public void SamplingWithoutIntervalsIsAnError() {
      var errors = new ErrorList();
      Assert.Null(TestSupport.Transform(TestSupport.Load(ModelText), intervalsId, errors, "UseIntervals", true, "Intervals", new Dictionary<string, Interval<double>[]>()));
      Assert.Equal("m.modest(11,27): No intervals are given for the sampling expression \"Normal\".", errors.Text);
    }

    [Fact]
    public void BoolVariablesBecomeIntVariables() {
      NSHAModel model = TestSupport.Transform(TestSupport.Load(ModelText), AutomatonComponents.BoolToIntVariableConversion, new ErrorList()).Single();
      AutomataNetwork network = model.AutomataNetwork;
      Assert.IsType<IntType>(network.GlobalVariables[2].Type);
      Assert.Equal("0", network.InitialValues[2].ToString());
      Edge edge = network.AutomataComposition.Elements[0].InitialLocation.Edges[0];
      Assert.Equal(new[] { "&&", "<", "k", "N", "!", "==", "goal", "1" }, edge.Guard.Descendants.Select(e => e.ToString()));
      Assert.Same(network.GlobalVariables[2], edge.Guard.Descendants.OfType<VariableReference>().Last().Variable);
      Assert.Equal("1", edge.Targets[1].Assignments[0].Right.ToString());
      Assert.IsType<Equal>(((ReachabilityQuery)model.Properties[0].Expression).Goal);
    }

    [Fact]
    public void RestrictionRejectsSamplingOfInfiniteSupport() {
      var engine = (IAnalysisEngine)Components.Instance.GetRequired(new Guid("973F034E-E73D-4C5A-9520-605712C2487D"));
      var errors = new ErrorList();
      var state = new OperationState(CancellationToken.None, 500);
      Assert.False(engine.GetRestrictions(engine.GetDefaultAnalysisParameters()).CheckRestrictions(TestSupport.Load(ModelText), state, errors));
      Assert.Contains("Normal of infinite support is not supported", errors.Text);
      Assert.True(engine.GetRestrictions(engine.GetDefaultAnalysisParameters()).CheckRestrictions(TestSupport.Load("process P() { stop }"), state, errors));
    }

    [Fact]
    public void ProgramAnalysesNothingWithFaultyExperiments() {
      string folder = TestSupport.Folder("m.modest", ModelText);
      int port = TestSupport.FreePort();
      var runs = new[] {
        Tuple.Create(new[] { "m.modest" }, "No value given for the parameter \"N\"."),
        Tuple.Create(new[] { "m.modest", "-E", "N=1, M=1" }, "Unknown parameter \"M\"."),
        Tuple.Create(new[] { "m.modest", "-E", "N=1, Normal={(0,1}" }, "Invalid value \"{(0,1}\" for parameter \"Normal\"."),
        Tuple.Create(new[] { "m.modest", "-E", "N=1" }, "No intervals are given for the sampling expression \"Normal\".") };
      foreach (var run in runs) {
        string error = TestSupport.Run(folder, port, null, run.Item1).Item2;
        Assert.Contains(run.Item2, error);
        Assert.DoesNotContain("Connecting", error);
      }
    }
  }
}
