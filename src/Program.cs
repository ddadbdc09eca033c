using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Modest.CommandLine;
using Modest.Modularity;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace Modest.Executables.Prohver {
  internal sealed class Program {

    private static void Main(string[] args) {

      ////////////////////////////////////
      /// Startup
      Modest.Configuration.Configuration.Initialize("Modest", "prohver");

      // create components manually
      Components.Instance.LoadPlugin("Modest.Language.dll");
      Components.Instance.LoadPlugin("Modest.Automaton.dll");
      Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
      Components.Instance.LoadPlugin("Modest.Uppaal.dll");
      // Registers this assembly's exported engine, so it can be found by its identifier.
      Components.Instance.LoadPlugin(typeof(Program).Assembly);

      Program program = new Program();
      ProhverParams parameters = new ProhverParams();

      // declare parsers
      CommandLineParser parser = new CommandLineParser(new[] { typeof(ProhverParams) });

      // parse command line args
      try {
        // A parsing error prints usage guidance and ends the run before any work starts.
        parser.Parse(parameters, args);
      } catch (CommandLineParser.ParsingException ex) {
        UsageError(ex.Message);
        return;
      }

      // usage help? whe ther error or not doesnt matter...
      if (parameters.ShowHelp) {
        parser.PrintUsageInformation();
        return;
      }

      try {
        // Only a missing component is caught here. Other exceptions propagate out of Main.
        program.Run(parameters);

      } catch (Modest.Modularity.MissingComponentException e) {
          Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
          Console.Error.WriteLine("       Missing component is {0}.", e.ComponentId.ToString());
      }
    }

    /// <summary>
    /// Calls to this method are removed from non-debug builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void DebugReadKey() {
      // Make sure the console output is visible.
      Console.WriteLine("Press any key to continue.");
      Console.ReadKey();
    }

    private static void UsageError(string message) {
      Console.Error.WriteLine(message);

      // print usage message
      Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
    }


    private void Run(ProhverParams parameters) {
      IErrorHandler errors = ConsoleOutputHandler.Instance;

      ////////////////////////////////////
      /// Command line parameters

      // check error condition: when even the bare minimum wasn't possible...
      if (!string.IsNullOrEmpty(parameters.Error)) {
        UsageError(parameters.Error);
        return;
      }

      // Get loaded toolchain
      IInputToolchain inputToolchain;
      // Without an explicit input formalism, the toolchain is chosen from the input files.
      if (parameters.InputFormalism == Guid.Empty)
        inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
      else
        inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);

      // terminate when module selection was not successful
      if (inputToolchain == null)
        return;

      CancellationTokenSource cts = new CancellationTokenSource();
      // Ctrl+C cancels the operation instead of killing the process, so the run can stop cleanly.
      Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { cts.Cancel(); e.Cancel = true; };
      OperationState operationState = new OperationState(cts.Token, 500);
      operationState.Status = "Initialising...";
      // 3% of the progress bar for loading the model, 97% for the analysis
      OperationState[] stepOperationState = operationState.Bind(3, 97);
      operationState.BindToConsole();

      // parse input and create the automata's network
      IParameterObject inputParams = inputToolchain.GetDefaultInputParameters();
      IModel staModel = null;
      CommandLineHelper.UsingInputStreams(parameters.InputFiles, delegate(Stream[] streams) {
        // The model is assigned inside the callback. It stays null if the streams could not be
        // opened or loading failed.
        staModel = inputToolchain.Load(inputParams, streams, parameters.InputFiles.Select(p => Path.GetFileName(p)), stepOperationState[0], errors);
      });

      // terminate when an error occurred
      if (staModel == null)
        return;
      
      // Phaver id
      Guid analysis = new Guid("{19793CDA-6EF9-4232-AFB4-1A114DB601EF}");
      IAnalysisToolchain analysisToolchain = (IAnalysisToolchain)Components.Instance.GetRequired(analysis);
      // GetRequired throws when the component is missing, and that exception is reported by Main.
      IAnalysisEngine analysisEngine = (IAnalysisEngine)Components.Instance.GetRequired(analysisToolchain.AnalysisEngine);

      IEnumerable<IExperiment> modelParameters = Experiment.Parse(
        analysisToolchain.GetExperimentParameters( parameters, staModel),
        parameters.Experiments, CultureInfo.InvariantCulture, errors.GetLocationErrorHandler(new DocumentLocation(staModel.OriginalDocument), analysis));

      // terminate when parsing of endpoints was NOT possible
      if (modelParameters == null)
        return;

      // now try to perform the analysis
      IAnalysisResults results = analysisToolchain.Analyze(parameters, staModel, modelParameters, stepOperationState[1], errors);

      // provide meaningful status if analysis was performed successfully.
      if (results != null) {
        operationState.Progress = 1f;
        operationState.Status = "Done.";
      }
      // The operation is marked completed even on failure, so the console progress display ends.
      operationState.MarkCompleted();

      // write analysis results
      if (results != null)
        ConsoleOutputHandler.Instance.WriteResults(results);
    }
  }
}
