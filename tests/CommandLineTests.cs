/*
 * Checks prohver's command line from the outside. Each test but the last starts the installed
 * program through TestSupport.Run and searches its standard output or error for a help line or an
 * error message. The port comes from FreePort, where nothing listens, so no run here gets an
 * answer from a PHAVer server. The last test skips the program and gives a hand-written
 * probabilistic automaton straight to PAParser and MdpIterator.
 */
using System.IO;
using Modest.Executables.Prohver;
using Modest.Executables.Prohver.Phaver;
using Xunit;

namespace Prohver.Tests {
  public class CommandLineTests {
    /// <summary>
    /// x.modest exists but is empty, so runs that name it get past the check for a missing file.
    /// </summary>
    private readonly string folder = TestSupport.Folder("x.modest", "");
    private readonly int port = TestSupport.FreePort();

    [Fact]
    public void HelpListsEveryBrowsableOptionWithItsDescription() {
      // Both spellings are checked against the same expected lines.
      foreach (string help in new[] { "--help", "-?" }) {
        string output = TestSupport.Run(folder, port, null, help).Item1;
        Assert.Contains("-W, --weight-precision <value>", output);
        Assert.Contains("Disables the CHEAP_CONTAIN_RETURN_OTHERS PHAVer option.", output);
        Assert.Contains("-E, --experiment <values>", output);
        Assert.Contains("-s, --solver <solver>", output);
        Assert.Contains("<file>", output);
        Assert.DoesNotContain("--default-extension", output);
      }
    }

    [Fact]
    public void UnknownOptionPrintsTheParserMessageAndTheHelpHint() {
      string error = TestSupport.Run(folder, port, null, "--no-such-option").Item2;
      Assert.Contains("Unknown option \"--no-such-option\".", error);
      Assert.Contains("Use prohver --help to show usage information.", error);
    }

    [Fact]
    public void ParameterErrorsAreReported() {
      Assert.Contains("File \"missing.modest\" not found.", TestSupport.Run(folder, port, null, "missing.modest").Item2);
      Assert.Contains("Cannot have several actionOnly commands (-T, -S, -I).", TestSupport.Run(folder, port, null, "-T", "-S", "x.modest").Item2);
      Assert.Contains("Unknown Solver Type \"foo\".", TestSupport.Run(folder, port, null, "-s", "foo", "x.modest").Item2);
      Assert.Contains("Missing value for option \"-p\".", TestSupport.Run(folder, port, null, "x.modest", "-p").Item2);
      Assert.Contains("Invalid value \"many\" for option \"--weight-precision\".", TestSupport.Run(folder, port, null, "-W", "many").Item2);
      // a later valid value replaces the error of an earlier one
      Assert.DoesNotContain("Unknown Solver Type", TestSupport.Run(folder, port, null, "x.modest", "-s", "foo", "-s", "phaver").Item2);
      // The stray file argument nope is followed by x.modest, and the test expects the later file
      // to be the one read.
      Assert.DoesNotContain("Cannot read file", TestSupport.Run(folder, port, null, "x.modest", "--solver", "phaver", "nope", "--solver", "phaver", "x.modest").Item2);
    }

    [Fact]
    public void MissingInputComponentIsReported() {
      // -Z picks the input component by id. This id is expected to be absent, and the error names
      // it back.
      string error = TestSupport.Run(folder, port, null, "-Z", "00000000-0000-0000-0000-000000000001", "x.modest").Item2;
      Assert.Contains("Error: Could not load component, check your prohver installation.", error);
      Assert.Contains("Missing component is 00000000-0000-0000-0000-000000000001.", error);
    }

    [Fact]
    public void UnknownExtensionSelectsNoInputToolchain() {
      // The file must exist so that the error comes from its extension and not from a missing
      // file.
      File.WriteAllText(Path.Combine(folder, "x.txt"), "");
      Assert.Contains("No input formalism reads files with extension \".txt\".", TestSupport.Run(folder, port, null, "x.txt").Item2);
    }

    [Fact]
    public void ValueIterationGivesTheMaximalProbabilityOfAParsedAutomaton() {
      // state 0 chooses between a fair coin (goal 1 or dead end 2) and a sure step to 3, which
      // reaches the goal with probability 0.9 and else returns to 0
      string file = Path.Combine(folder, "pa.txt");
      // Each DISTRIBUTIONS line gives a branch name, the distribution it belongs to and its
      // probability. Each TRANSITIONS line gives source, target and branch. The maximal
      // probability solves v0 = max(0.5, v3) and v3 = 0.9 + 0.1·v0, whose solution is v0 = v3 = 1.
      File.WriteAllLines(file, new[] {
        "INIT", "0", "UNSAFE", "1", "DISTRIBUTIONS",
        "a0 0 0.5", "a1 0 0.5", "b0 1 1", "c0 2 0.9", "c1 2 0.1",
        "TRANSITIONS", "0 1 a0", "0 2 a1", "0 3 b0", "3 1 c0", "3 0 c1", "END" });
      SparseNonDet automaton = PAParser.Instance().Parse(file);
      double value = new MdpIterator(automaton, 1e-12, false, false).Iterate().GetElement(automaton.GetInit().GetElement(0));
      Assert.Equal(1.0, value, 9);
      // States 0 to 3 appear in the transitions, so four are counted.
      Assert.Equal(4u, automaton.GetNumStates());
    }
  }
}
