/*
 * Translates one small model to PHAVer input with ToPhaver and compares the text with the expected
 * lines. It then checks that each of the two flags sets its own option line to false.
 */
using System;
using System.Linq;
using Modest.Automaton;
using Modest.Executables.Prohver.Phaver;
using Modest.Expressions;
using Xunit;

namespace Prohver.Tests {
  public class PhaverOutputTests {
    private const string ModelText = @"
action go;
clock c;
int k = 0;
real x = 0;
property P = Pmax(<> [T <= 4] k == 2);
process Main() {
  invariant(c <= 2 && der(x) == 2)
  when(c >= 1) go palt {
    :9: {= k = k + 1, c = 0 =}; Main()
    :1: Done()
  }
}
process Done() { invariant(!(k == 1 || c > 3)) stop }
process Unused() { stop }";

    private static string Translate(bool noPartitionCheck, bool noCheapContain) {
      NSHAModel model = TestSupport.Load(ModelText);
      Property property = model.Properties[0];
      // The property's first time bound, 4, is what appears as TIME_BOUND := 4 in the text.
      return model.ToPhaver(5, noPartitionCheck, noCheapContain, property, ((ReachabilityQuery)property.Expression).Bounds[0]);
    }

    [Fact]
    public void ModelTranslatesToPhaverInput() {
      // Splitting on the platform's line ending and dropping empty entries keeps blank lines out
      // of the comparison.
      string[] lines = Translate(false, false).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      // In the expected text, clock c gets flow 1, k gets 0, x keeps der(x) == 2, and GLOBAL_TIME
      // is added as a clock bounded by TIME_BOUND. A branch without assignments copies every
      // variable, Done's negated invariant becomes (k < 1 | k > 1) & c <= 3, and Unused gets no
      // location.
      Assert.Equal(new[] {
        "TIME_BOUND := 4;",
        "automaton Main",
        "state_var: c, k, x, GLOBAL_TIME;",
        "synclabs: go;",
        "loc Main: while ( c <= 2 ) & GLOBAL_TIME<=TIME_BOUND wait { x' == 2 & c'==1 & k'==0 & GLOBAL_TIME'==1 }",
        "\t \t when ( c >= 1 ) sync go palt {",
        "\t\t\t9 : do { k'==( k + 1 ) & c'==0 & x'==x & GLOBAL_TIME'==GLOBAL_TIME } goto Main,",
        "\t\t\t1 : do { c'==c & k'==k & x'==x & GLOBAL_TIME'==GLOBAL_TIME } goto Done",
        "\t\t};",
        "loc Done: while ( ( ( k < 1 ) | ( k > 1 ) ) & ( c <= 3 ) ) & GLOBAL_TIME<=TIME_BOUND wait { c'==1 & k'==0 & GLOBAL_TIME'==1 }",
        "initially Main & c==0 & k==0 & x==0 & GLOBAL_TIME==0;",
        "end",
        "PARTITION_CHECK_TIME_RELEVANCE_DURING = true;",
        "CHEAP_CONTAIN_RETURN_OTHERS = true;",
        "forbidden = Main.{$ & ( k == 2 )};" }, lines);
      // a goal may compare the global clock with a number
      NSHAModel clocked = TestSupport.Load(ModelText.Replace("clock c;", "clock c, GLOBAL_TIME;").Replace("k == 2)", "k == 2 && GLOBAL_TIME <= 3)"));
      Property property = clocked.Properties[0];
      Assert.Contains("TIME_BOUND := 4;", clocked.ToPhaver(5, false, false, property, ((ReachabilityQuery)property.Expression).Bounds[0]));
    }

    [Fact]
    public void OptionLinesFollowTheFlags() {
      // The first flag turns off PARTITION_CHECK_TIME_RELEVANCE_DURING and the second turns off
      // CHEAP_CONTAIN_RETURN_OTHERS, each leaving the other on.
      string text = Translate(true, false);
      Assert.Contains("PARTITION_CHECK_TIME_RELEVANCE_DURING = false;", text);
      Assert.Contains("CHEAP_CONTAIN_RETURN_OTHERS = true;", text);
      text = Translate(false, true);
      Assert.Contains("PARTITION_CHECK_TIME_RELEVANCE_DURING = true;", text);
      Assert.Contains("CHEAP_CONTAIN_RETURN_OTHERS = false;", text);
    }
  }
}
