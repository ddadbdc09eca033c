using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Prohver.Tests {
  public class EndToEndTests {
    private const string Sampling = @"
const real LIMIT;
action draw, check;
real x = 0;
bool goal = false;
property P = Pmax(<> [T <= 5] goal);
process Start() { draw {= x = Normal(0, 1) =}; Test() }
process Test() { when(x <= LIMIT) check {= goal = true =}; Test() }";

    /// <summary>
    /// Each try reaches the goal with weight 1 of 2 and otherwise starts again, so the maximal
    /// probability is 1 and value iteration only approaches it from below.
    /// </summary>
    private const string Retry = @"
action try;
bool goal = false;
property P = Pmax(<> [T <= 10] goal);
process Main() { try palt { :1: {= goal = true =}; Done() :1: Main() } }
process Done() { stop }";

    private readonly string folder = TestSupport.Folder("sampling.modest", Sampling, "retry.modest", Retry);

    [Fact]
    public void ExampleGivesTheProbabilityAndStatesOfEachExperiment() {
      File.Copy(Path.Combine(AppContext.BaseDirectory, "example.modest"), Path.Combine(folder, "example.modest"));
      string output = TestSupport.Run(folder, TestSupport.StartServer(), null, "example.modest", "-E", "N=1", "-E", "N=3").Item1;
      // Carriage returns are removed so the comparison holds with either line ending.
      Assert.Equal("N=1\n  P: Probability = 0.5, Number of states = 3\nN=3\n  P: Probability = 0.875, Number of states = 7\n", output.Replace("\r", ""));
    }

    [Fact]
    public void SamplingIsAbstractedByTheGivenIntervals() {
      int port = TestSupport.StartServer();
      string output = TestSupport.Run(folder, port, null, "sampling.modest",
        "-E", "LIMIT=0, Normal={(-infinity,0],(0,infinity)}", "-E", "LIMIT=0.3, Normal={(-infinity,0.3],(0.3,infinity)}").Item1;
      // With LIMIT=0 the two cells split Normal(0,1) at 0, so the guard x <= LIMIT holds with
      // probability 0.5.
      Assert.Contains("LIMIT=0, Normal={(-infinity, 0], (0, infinity)}\n  P: Probability = 0.5, Number of states = 4", output);
      // The second experiment splits at 0.3, and P(Normal(0,1) <= 0.3) is about 0.61791.
      Assert.Contains("P: Probability = 0.61791,", output);
      // one digit of weight: 0.6179 and 0.3821 are written as 6 and 4
      output = TestSupport.Run(folder, port, null, "sampling.modest", "-W", "1", "-E", "LIMIT=0.3, Normal={(-infinity,0.3],(0.3,infinity)}").Item1;
      Assert.Contains("P: Probability = 0.6,", output);
    }

    [Fact]
    public void PrecisionEndsTheValueIteration() {
      // each sweep halves the distance to 1: 0.5, 0.75, 0.875, 0.9375 differs from the last by less than 0.1
      Assert.Contains("P: Probability = 0.9375,", TestSupport.Run(folder, TestSupport.StartServer(), null, "retry.modest", "-p", "0.1").Item1);
    }

    [Fact]
    public void PhaverFlagsReachTheTextAndAnUnansweredTextIsReported() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var received = Task.Run(() => {
        using (TcpClient client = listener.AcceptTcpClient()) {
          var reader = new StreamReader(client.GetStream());
          var lines = new List<string>();
          for (int count = int.Parse(reader.ReadLine()); lines.Count < count;) lines.Add(reader.ReadLine());
          return string.Join("\n", lines);
        }
      });
      string error = TestSupport.Run(folder, ((IPEndPoint)listener.LocalEndpoint).Port, null, "retry.modest",
        "--no-partition-check-time-relevance-during", "--no-cheap-contain-return-others").Item2;
      // received.Result waits for the task, so the assertion sees the whole text the program sent.
      listener.Stop();
      Assert.Contains("PARTITION_CHECK_TIME_RELEVANCE_DURING = false;\nCHEAP_CONTAIN_RETURN_OTHERS = false;", received.Result);
      Assert.Contains("The solver reported a syntax error. Please check your input document.", error);
    }

    [Fact]
    public void MissingServerIsAConnectionError() {
      // Nothing listens on this port, so the connection cannot be established.
      int port = TestSupport.FreePort();
      string error = TestSupport.Run(folder, port, null, "retry.modest").Item2;
      Assert.Contains("Connection error: The connection to 127.0.0.1 on port " + port + " could not be established.", error);
    }

  }
}
