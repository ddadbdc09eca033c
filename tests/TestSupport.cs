using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Modest.Automaton;
using Modest.CommandLine;
using Modest.Modularity;

namespace Prohver.Tests {
  /// <summary>Runs prohver as a user does, installed in a folder of its own whose settings name the PHAVer port.</summary>
  static class TestSupport {
    private static readonly string[] programFiles = {
      "prohver.dll", "prohver.deps.json", "prohver.runtimeconfig.json", "Modest.dll", "Modest.Automaton.dll",
      "Modest.Language.dll", "MathNet.Numerics.dll", "System.ComponentModel.Composition.dll" };

    public static string Folder(params string[] namesAndTexts) {
      string folder = Path.Combine(Path.GetTempPath(), "prohver-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      for (int i = 0; i + 1 < namesAndTexts.Length; i += 2) File.WriteAllText(Path.Combine(folder, namesAndTexts[i]), namesAndTexts[i + 1]);
      return folder;
    }

    /// <summary>Runs the program in the work folder; gives standard output and standard error.</summary>
    public static Tuple<string, string> Run(string workFolder, int port, string input, params string[] args) {
      string install = Folder();
      foreach (string file in programFiles) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(install, file));
      File.WriteAllText(Path.Combine(install, "prohver.config"), "PHAVer.server = 127.0.0.1\nPHAVer.port = " + port + "\n");
      var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workFolder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
      info.ArgumentList.Add(Path.Combine(install, "prohver.dll"));
      foreach (string arg in args) info.ArgumentList.Add(arg);
      using (Process process = Process.Start(info)) {
        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input ?? "");
        process.StandardInput.Close();
        process.WaitForExit();
        return Tuple.Create(output.Result, error.Result);
      }
    }

    /// <summary>A loopback port where nothing listens.</summary>
    public static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Starts the PHAVer stand-in on a loopback port of its own and gives that port.</summary>
    public static int StartServer() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      new Thread(() => Phaver.PhaverServer.Serve(listener)) { IsBackground = true }.Start();
      return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static readonly Lazy<bool> plugins = new Lazy<bool>(() => {
      Components.Instance.LoadPlugin("Modest.Language.dll");
      return true;
    });

    /// <summary>Reads a .modest text with the program's input toolchain, as prohver loads it.</summary>
    public static NSHAModel Load(string text) {
      bool loaded = plugins.Value;
      var toolchain = (IInputToolchain)Components.Instance.GetRequired(new Guid("B6E0A8F4-2C7D-4E5B-9A13-6F8D2C4B7E90"));
      var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
      return (NSHAModel)toolchain.Load(null, new Stream[] { stream }, new[] { "m.modest" }, new OperationState(CancellationToken.None, 500), ConsoleOutputHandler.Instance);
    }
  }
}
