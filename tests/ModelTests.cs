using System.Linq;
using Modest.Automaton;
using Modest.Executables.Prohver;
using Modest.Expressions;
using Xunit;

namespace Prohver.Tests {
  public class ModelTests {
    private const string Model = @"
const real TIME_BOUND = 5;
action go, done;
clock c;
int k = 0;
real x = 0;
real y;
real speed;
bool goal = false;
property P = Pmax(<> [T <= TIME_BOUND] goal);
process Main() {
  invariant(c <= 2 && der(x) == 1)
  alt {
  :: when(c >= 1 && k < 3) go palt {
       :9: {= k = k + 1, c = 0 =}; Main()
       :1: {= goal = true, y = Normal(0, 1) =}; Done()
     }
  :: done {= speed = Speed: Uniform(0, 2) =}; Done()
  }
}
process Done() { stop }";

    [Fact]
    public void ModelLoadsIntoTheNetwork() {
      NSHAModel model = TestSupport.Load(Model);
      AutomataNetwork network = model.AutomataNetwork;
      Modest.Automaton.Automaton automaton = network.AutomataComposition.Elements.Single();
      Assert.Equal("Main", automaton.Name);
      Assert.Equal(new[] { "Main", "Done" }, automaton.Locations.Select(l => l.Name));
      Location main = automaton.InitialLocation, done = automaton.Locations[1];
      Assert.Same(automaton.Locations[0], main);

      Assert.Equal(new[] { "&&", "<=", "c", "2", "==", "der(x)", "x", "1" }, main.Invariant.Descendants.Select(e => e.ToString()));
      Assert.True(((BooleanValue)done.Invariant).Value);
      Assert.Empty(done.Edges);

      Assert.Equal(new[] { "go", "done" }, main.Edges.Select(e => e.Label));
      Edge go = main.Edges[0];
      Assert.Equal(new[] { 9L, 1L }, go.Targets.Select(d => ((NumericValue)d.Probability).Value.Numerator));
      Assert.All(go.Targets, d => Assert.Equal(10L, ((NumericValue)d.Probability).Value.Denominator));
      Assert.Equal(new[] { main, done }, go.Targets.Select(d => d.TargetNode));
      Assert.Equal(new[] { "k", "c" }, go.Targets[0].Assignments.Select(a => a.Left.ToString()));
      Assert.IsType<SamplingExpression>(go.Targets[1].Assignments[1].Right);
      Edge stop = main.Edges[1];
      Assert.True(((BooleanValue)stop.Guard).Value);
      Assert.Equal("1", stop.Targets.Single().Probability.ToString());
      Assert.Equal("Speed", ((NamedExpression)stop.Targets[0].Assignments[0].Right).Name);

      Assert.Equal(new[] { VariableSymbolTag.Clock, VariableSymbolTag.Discrete, VariableSymbolTag.Constant, VariableSymbolTag.Discrete, VariableSymbolTag.Discrete, VariableSymbolTag.Discrete },
        network.GlobalVariables.Select(v => v.Tag));
      Assert.Equal(new[] { "0", "0", "0", "0", "0", "false" }, network.InitialValues.Select(e => e.ToString()));
      Assert.Equal("5", network.Constants.Single().Value.ToString());
      var query = (ReachabilityQuery)model.Properties.Single().Expression;
      Assert.Equal("goal", query.Goal.ToString());
      Assert.Equal("TIME_BOUND", query.Bounds.Single().BoundValue.ToString());
      Assert.Empty(model.Parameters);
    }

    [Fact]
    public void SamplingExpressionNamesAreTheNamedExpressionsOrTheDistributions() {
      AutomataNetwork network = TestSupport.Load(Model).AutomataNetwork;
      Assert.Equal(new[] { "Normal", "Speed" }, network.GetSamplingExpressionNames().OrderBy(n => n));
      Assert.Equal(new[] { "Normal" }, network.GetSamplingExpressionNames(pds => pds != ProbabilityDistributionSymbol.Uniform));
    }

    [Fact]
    public void OpenConstantsAreRequiredExperimentParameters() {
      var parameter = TestSupport.Load("const int N; process P() { stop }").Parameters.Single();
      Assert.Equal("N", parameter.Name);
      Assert.True(parameter.IsRequired);
    }

    [Fact]
    public void SyntaxAndNameErrorsAreReportedWithLineAndColumn() {
      var errors = new ErrorList();
      Assert.Null(TestSupport.Load("int k = 0;\nprocess Main() {\n  when(k < ) Main()\n}", errors));
      Assert.Equal("m.modest(3,12): Expected a name but found ')'.", errors.Text);
      errors.Clear();
      Assert.Null(TestSupport.Load("process Main() {\n  {= z = 1 =}; Main()\n}", errors));
      Assert.Equal("m.modest(2,6): Unknown variable \"z\".", errors.Text);
      errors.Clear();
      Assert.Null(TestSupport.Load("process Main() { Other() }", errors));
      Assert.Equal("m.modest(1,18): Unknown process \"Other\".", errors.Text);
    }

    [Fact]
    public void ProgramReportsAModelErrorAndReadsStandardInput() {
      string folder = TestSupport.Folder("bad.modest", "process Main() {\n  stop stop\n}");
      int port = TestSupport.FreePort();
      Assert.Contains("bad.modest(2,8): error: Syntax error: Expected '}' but found 'stop'.", TestSupport.Run(folder, port, null, "bad.modest").Item2);
      // a model without properties loads and is then refused by the engine
      string error = TestSupport.Run(folder, port, "int k = 0;\nprocess Main() { stop }", "-Z", "modest").Item2;
      Assert.Contains("There are no compatible properties to evaluate.", error);
    }
  }
}
