/*
 * Gives prohver experiments that are each missing or wrong in one way and expects the matching
 * error. The absence of the word Connecting shows that each run stops before contacting the
 * solver, whose port is free anyway.
 */
using System;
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
