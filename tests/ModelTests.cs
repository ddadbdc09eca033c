/*
 * Loads a model with the program's own input toolchain to check which sampling expressions it
 * names. It also runs prohver on a syntax error and on models read from standard input.
 */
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
    public void SamplingExpressionNamesAreTheNamedExpressionsOrTheDistributions() {
      AutomataNetwork network = TestSupport.Load(Model).AutomataNetwork;
      // The Uniform sample carries the label Speed, so that name is listed, while the unlabelled
      // sample is listed by its distribution, Normal.
      Assert.Equal(new[] { "Normal", "Speed" }, network.GetSamplingExpressionNames().OrderBy(n => n));
      // The filter leaves out the Uniform distribution, so only Normal remains.
      Assert.Equal(new[] { "Normal" }, network.GetSamplingExpressionNames(pds => pds != ProbabilityDistributionSymbol.Uniform));
    }

    [Fact]
    public void ProgramReportsAModelErrorAndReadsStandardInput() {
      string folder = TestSupport.Folder("bad.modest", "process Main() {\n  stop stop\n}");
      int port = TestSupport.FreePort();
      Assert.Contains("bad.modest(2,8): error: Syntax error: Expected '}' but found 'stop'.", TestSupport.Run(folder, port, null, "bad.modest").Item2);
      // a model without properties loads and is then refused by the engine
      string error = TestSupport.Run(folder, port, "int k = 0;\nprocess Main() { stop }", "-Z", "modest").Item2;
      Assert.Contains("There are no compatible properties to evaluate.", error);
      // a failure while a property is analysed is reported
      error = TestSupport.Run(folder, port, "bool goal = false;\nproperty P = Pmax(<> goal);\nprocess Main() { stop }", "-Z", "modest").Item2;
      Assert.Contains("error: Index was outside the bounds of the array.", error);
    }
  }
}
