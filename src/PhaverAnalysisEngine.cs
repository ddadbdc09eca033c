/*
 * Analyses a model with PHAVer. For each experiment and each property, it writes the model in
 * PHAVer's input format to a temporary file and sends that file over TCP to a solver. The returned
 * lines go into a second temporary file, from which an MDP is parsed and solved by value
 * iteration. Analyze drives the loops and progress reporting, invokePhaver handles the socket
 * exchange, and performValueIteration yields the maximum probability over initial states plus the
 * state count. Two nested parameter classes hold the analysis settings and the solver endpoint.
 */
using Modest.Automaton;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using Modest.Modularity;
using System.Net.Sockets;
using System.Runtime.Serialization;
using Modest.Expressions;
using System.Text;
using Modest.CommandLine;
using System.Threading;
using Modest.Executables.Prohver.Phaver;

namespace Modest.Executables.Prohver {
  /// <summary>
  /// The Export attribute makes the engine discoverable as an IComponent through MEF composition.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class PhaverAnalysisEngine : AnalysisEngine<NSHAModel, PhaverAnalysisEngine.EngineParams, PhaverAnalysisEngine.AnalysisParams> {

    /// <summary>
    /// This identifier also tags the errors the engine reports.
    /// </summary>
    private readonly Guid id = new Guid("{973F034E-E73D-4C5A-9520-605712C2487D}");

    /// <summary>
    /// Returned as ModellingFormalism, identifying the kind of model this engine accepts.
    /// </summary>
    private readonly Guid nstaModellingFormalism = new Guid("{628230BA-EEC7-4C5B-A94B-BA05B96A854A}");

    public override Guid Id { get { return id; } }

    public override string Name { get { return "PHAVer"; } }

    public override Guid ModellingFormalism { get { return nstaModellingFormalism; } }

    protected override IEnumerable<Guid> GetRestrictions(AnalysisParams analysisParameters) {
      // Phaver doesn't support C-like infinite distributions, rates nor composite types
      yield return AutomatonComponents.NoRatesRestriction;
      yield return AutomatonComponents.NoInfiniteDistributionsRestriction;
      yield return AutomatonComponents.NoCompositeTypesRestriction;
    }

    protected override string AnalysisStatusString { get { return "Analyzing with Phaver..."; } }

    /// <summary>
    /// Returns null on the first failure of any kind and discards results already gathered. The
    /// failures are: no properties, an unopened input stream, a failed solver exchange, or any
    /// exception. Otherwise it returns one data set per experiment, each holding one data set per
    /// property that produced a value.
    /// </summary>
    protected override Modest.Modularity.IAnalysisResults Analyze(AnalysisParams analysisParameters, NSHAModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors) {
      ComponentErrorHandler errorHandler = errors.GetComponentErrorHandler(id);
      DocumentLocation docLocAsLocation = new DocumentLocation(model.OriginalDocument);
      
      /// pre-analysis actions
      { // ensure there are requirements, at least one property
        if (!model.Properties.Any()) {
          errorHandler(string.Empty, "There are no compatible properties to evaluate.", Severity.Error, new DocumentLocation(model.OriginalDocument));
          return null;
        }
      }

      // Time bounds are computed once for all properties, before the experiment loop. Only the
      // first bound of each property is passed to ToPhaver.
      var tdetector = new TimeBoundDetector();
      var tb_all = tdetector.getTimeBound(model.Properties, errors);
      
      /// analysis loop
      var experimentStates = operationState.Bind(modelParameters.Count());
      var experimentDataSets = new LinkedList<IDataSet>();
      
      // i indexes experimentStates in step with the enumeration of modelParameters.
      int i = 0;
      foreach (var exp in modelParameters) {
        // update model to current parameters
        string descr = exp.ToString(CultureInfo.InvariantCulture);
        // The model's tags are appended after the experiment description, separated by a comma
        // only when the description is non-empty. For example, "N=3" with tags "T" gives "N=3, T",
        // while an empty description gives just "T".
        descr = descr + (descr.Length == 0 ? string.Empty : ", ") + Model.FormatTags(model, CultureInfo.InvariantCulture, true);
        ExperimentToStrings(exp);
        
        experimentStates[i].Status = ("Analyzing with PHAVer" + (string.IsNullOrEmpty(descr) ? "..." : String.Format(" ({0})...", descr)));

        /// inner loop over properties
        var propertyDatasets = new LinkedList<IDataSet>();
        // Properties are processed in order. A failure on any property ends the whole analysis,
        // not just the current experiment.
        foreach (var property in model.Properties) {
          // Splits this experiment's progress into three weighted sub-steps (2, 5 and 93). Only
          // steps[0] and steps[2] receive status text here.
          var steps = experimentStates[i].Bind(2, 5, 93);
          // Both temporary files are created fresh for each property and deleted after it.
          string inFile = Path.GetTempFileName();
          string outFile = Path.GetTempFileName();
          try {
            steps[0].Status = "Transforming model to phaver format";

            ////////////////////////////////
            // (1) create input for phaver
            // write input file for pyphaver
            using (Stream fs = CommandLineHelper.OpenOutputStream(inFile, analysisParameters.DoNotPromptOverwrite)) {
              // A null stream from OpenOutputStream aborts the whole analysis. The finally block
              // still removes both temporary files.
              if (fs == null) return null;
              StreamWriter sw = new StreamWriter(fs);
              // to phaver format
              sw.Write(
                model.ToPhaver(
                    analysisParameters.WeightPrecision,
                    analysisParameters.PhaverNoPartitionCheckRelevanceDuring,
                    analysisParameters.PhaverNoCheapContainReturnOthers,
                    property,
                    tb_all[property] [0]
                )
              );
              // Closing the writer flushes the translated model to disk before invokePhaver reads
              // the file back for sending.
              sw.Close();
              fs.Close();
            }


            // The solver's answer is written into outFile. A false result has already been
            // reported to errors, so only null is returned here.
            if (invokePhaver(inFile, outFile, model, errors)) {
                ////////////////////////////////
                // (3) perform value iteration
                steps[2].Status = "Performing value iteration...";
                var value = performValueIteration(model, analysisParameters, outFile, errors);
                // A property whose value array is null is left out of the experiment's data set
                // instead of ending the analysis.
                if (value.Item1 != null) // null means error happened...
                  propertyDatasets.AddLast(new DataSet(property.Name, value.Item1, value.Item2));
            }
            else {
                return null;
            }
          }
          catch (Exception e) {
            // this catches all errors that are thrown and reports them
            errorHandler(string.Empty, e.Message, Severity.Error, docLocAsLocation);
            return null;
          }
          finally {
            // Deletion runs on every path, including the early returns inside the try block.
            File.Delete(inFile);
            File.Delete(outFile);
          }
        } // iteration of model.Properties

        // Property data sets are grouped under the experiment that produced them.
        experimentDataSets.AddLast(new DataSet(exp, propertyDatasets.ToArray()));
        experimentStates[i].Progress = 1f;
        experimentStates[i].MarkCompleted();
        i++;
      } // iteration of modelParameters

			// With no experiments at all, the result is null rather than an empty data set.
			if (experimentDataSets.Count == 0) {
				return null;
			} else {
				return new AnalysisResults(model.OriginalDocument, new DataSet(experimentDataSets.ToArray()));
			}
    } // Analyze



    /// <summary>
    /// Parses the solver output as a sparse nondeterministic model and iterates values to the
    /// configured precision. It reports the largest value among the initial states, together with
    /// the total state count. For example, initial states with values 0.2 and 0.7 give 0.7. With no
    /// initial states, the probability stays 0.
    /// </summary>
    private Pair<TypedValue[], string[]> performValueIteration( NSHAModel model, AnalysisParams parameters, string graphFile, IErrorHandler errors) {
      /// parse input graph from phaver and create MDP
      SparseNonDet phaverMDP = Phaver.PAParser.Instance().Parse(graphFile);
      var iterator = new MdpIterator(phaverMDP, parameters.Precision, false, false);
      Utils.Vector<double> val = iterator.Iterate();
      Utils.Vector<uint> inits = phaverMDP.GetInit();

      double prob = 0;
      for (uint i = 0; i < inits.Size; ++i) {
        uint state = inits.GetElement(i);
        prob = Math.Max(prob, val.GetElement(state));
      }
      return Pair.Create(
        new TypedValue[] { 
          new TypedValue(prob, TypeInfo.Double),
          new TypedValue((long)phaverMDP.GetNumStates(), TypeInfo.LongInteger)},
        new [] { 
          "Probability", "Number of states" });
    }


    /// <summary>
    /// Exchanges one input file with the solver over a single TCP connection. It sends a line count
    /// followed by the lines, waits until data arrives or the peer closes, then copies as many
    /// response lines as the leading count announces into outFile. It returns false after reporting
    /// an error, and true only when the announced lines were copied.
    /// </summary>
    private bool invokePhaver(string inFile, string outFile, NSHAModel model, IErrorHandler errors) {
      // open file to read from and connect to phaver
      string server = EngineParameters.Server;
      int port = EngineParameters.Port;
      errors.Add(new Error("", String.Format("Connecting to {0}:{1}...", server, port), Severity.Info, model.AutomataNetwork.Location, id));
      NetworkStream stream;
      TcpClient client;
      StreamReader sr = null, reader = null;
      StreamWriter writer = null;

      try {
        // Any failure to resolve the host or connect is reported as a connection error. No streams
        // are open yet, so nothing needs closing.
        client = new TcpClient(server,port);
        stream = client.GetStream();
      }
      catch {
        errors.Add(new Error("Connection error", "The connection to " + server + " on port " + port + " could not be established.", Severity.Error, model.AutomataNetwork.Location, id));
        return false;
      }
      
      try {
        // read and send input file to phaver
        sr = new StreamReader(inFile, Encoding.UTF8);
        string text = "";
        int counter = 0;
        while (!sr.EndOfStream) {
          // Lines are rejoined with CRLF whatever the file's original line endings were. For
          // example, a three-line file is sent as "3\r\n" followed by three CRLF-terminated lines.
          text += (sr.ReadLine() + "\r\n");
          counter++;
        }
        byte[] contents;
        // the line count is sent ahead of the input file
        contents = Encoding.UTF8.GetBytes(counter + "\r\n" + text);
        sr.Close();
        while(!client.Connected){
          Thread.Sleep(50);
        }
        stream.Write(contents, 0, contents.Length);
        stream.Flush();

        errors.Add(new Error("", "Solver processes the input file", Severity.Info, model.AutomataNetwork.Location, id));
        
        while (!stream.DataAvailable){
          //if the connection is terminated whith an syntax error during phaver execution we have to exit;
          //Poll also answers true when the answer arrives while it waits, so Available is read after it
          if (client.Client.Poll(1000,SelectMode.SelectRead) && client.Available == 0) {
              errors.Add(new Error("", "The solver reported a syntax error. Please check your input document.", Severity.Error, model.AutomataNetwork.Location, id));
              client.Close();
              return false;
          }
          //we wait 1 sek, because phaver needs some time to parse the input
          Thread.Sleep(1000);
        }
        reader = new StreamReader(stream, Encoding.UTF8);
        writer = new StreamWriter(outFile, false, Encoding.UTF8);
        // the first line holds the number of lines that follow
        int numberFiles = int.Parse(reader.ReadLine());
        String currentLine = "";
        // Exactly the announced number of lines is copied. If the stream ends early, ReadLine
        // returns null, and WriteLine writes that as an empty line.
        for (int j = 0; j < numberFiles; j++) {
            currentLine = reader.ReadLine();
            writer.WriteLine(currentLine);
            writer.Flush();
        }
       
        errors.Add(new Error("", "Results received", Severity.Info, model.AutomataNetwork.Location, id));
        
        writer.Close();
        reader.Close();
        client.Close();
      }
      catch {
        // Each stream is closed only if it was created before the failure. The client always
        // exists here, because connection failures returned earlier.
        if (writer != null) writer.Close();
        if (reader != null) reader.Close();
        if (sr != null) sr.Close();
        client.Close();
        errors.Add(new Error("Unexpected error:", "The server unexpectedly terminated the connection!", Severity.Error, model.AutomataNetwork.Location, id));
        return false;
      }
      return true;
    }

    // convert Ex
    private Tuple<string, string>[] ExperimentToStrings(IExperiment experiment) {
      // Each parameter name is paired with its value as formatted by that parameter's own type, in
      // the order the experiment lists the parameters.
      LinkedList<Tuple<string, string>> strings = new LinkedList<Tuple<string, string>>();
      foreach (var parameterName in experiment.Parameters)
        strings.AddLast(Tuple.Create(parameterName, experiment[parameterName].Type.FormatValue(experiment[parameterName].Value)));
      return strings.ToArray();
    }

    protected override IEnumerable<IExperimentParameter> GetExperimentParameters(AnalysisParams analysisParameters, NSHAModel model) {
      // Only distributions without finite support are included. Each of their names becomes an
      // extra interval-typed parameter after the model's own parameters.
      string[] samplingExpressionNames = model.AutomataNetwork.GetSamplingExpressionNames(pds => !pds.IsFiniteSupport);
      return model.Parameters.Concat<IExperimentParameter>(
        samplingExpressionNames.Select(name => new ExperimentParameter(name, IntervalAbstractionTypeInfo.Instance, null, false)));
    }

    /// <summary>
    /// Holds the analysis settings: the value-iteration precision, the weight precision and two
    /// solver switches passed to ToPhaver, and the overwrite flag used when writing the temporary
    /// input file.
    /// </summary>
    [Serializable]
    public sealed class AnalysisParams : PhaverEngineParameters {
      // main
      double precision = 1e-12;
      int weightPrecision = 5;
      string outputFile = null;
      bool doNotPromptOverwrite = false;

      // algorithm
      bool phaverNoPartitionCheckRelevanceDuring = false;
      bool phaverNoCheapContainReturnOthers = false;


      #region Constructors

      public AnalysisParams() { }
      public AnalysisParams(AnalysisParams other) : base(other) { }
      /// <summary>
      /// Restores each field under the same key that GetObjectData writes. The keys must match in
      /// both places, or deserialization throws.
      /// </summary>
      public AnalysisParams(SerializationInfo information, StreamingContext context)
        : base(information, context) {
        this.OutputFile = information.GetString("outputFile");
        this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
        this.WeightPrecision = information.GetInt32("weightPrecision");
        this.Precision = information.GetDouble("precision");
        this.PhaverNoPartitionCheckRelevanceDuring = information.GetBoolean("phaverNoPartitionCheckRelevanceDuring");
        this.PhaverNoCheapContainReturnOthers = information.GetBoolean("phaverNoCheapContainReturnOthers");
      }

      #endregion


      #region Serialization

      /// <summary>
      /// Base data is written first, then each field under the key that the serialization
      /// constructor reads back.
      /// </summary>
      public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        base.GetObjectData(info, context);
        info.AddValue("outputFile", outputFile);
        info.AddValue("doNotPromptOverwrite", doNotPromptOverwrite);
        info.AddValue("weightPrecision", weightPrecision);
        info.AddValue("precision", precision);
        info.AddValue("phaverNoPartitionCheckRelevanceDuring", this.PhaverNoPartitionCheckRelevanceDuring);
        info.AddValue("phaverNoCheapContainReturnOthers", this.PhaverNoCheapContainReturnOthers);
      }

      /// <summary>
      /// Rejects null and objects of any other type before copying. Fields are copied through the
      /// properties so that change notifications fire.
      /// </summary>
      public override void Load(IParameterObject parameters) {
        if (parameters == null) throw new ArgumentNullException("parameters");
        AnalysisParams options = parameters as AnalysisParams;
        if (options == null) throw new ArgumentException();
        base.Load(parameters);
        this.OutputFile = options.outputFile;
        this.DoNotPromptOverwrite = options.doNotPromptOverwrite;
        this.WeightPrecision = options.weightPrecision;
        this.Precision = options.precision;
        this.PhaverNoPartitionCheckRelevanceDuring = options.phaverNoPartitionCheckRelevanceDuring;
        this.PhaverNoCheapContainReturnOthers = options.phaverNoCheapContainReturnOthers;
      }

      public override object Clone() {
        return new AnalysisParams(this);
      }

      #endregion

      #region Properties

      /// <summary>
      /// Passed to MdpIterator as its convergence precision; the default is 1e-12.
      /// </summary>
      public double Precision {
        get { return this.precision; }
        set {
          // The change notification fires only when the value actually differs, so assigning the
          // current value is silent. The other setters follow the same pattern.
          if (this.precision != value) {
            this.precision = value;
            OnPropertyChanged("Precision");
          }
        }
      }

      /// <summary>
      /// Passed to ToPhaver as its first argument; the default is 5.
      /// </summary>
      public int WeightPrecision {
        get { return this.weightPrecision; }
        set {
          if (this.weightPrecision != value) {
            this.weightPrecision = value;
            OnPropertyChanged("WeightPrecision");
          }
        }
      }

      public bool DoNotPromptOverwrite {
        get { return this.doNotPromptOverwrite; }
        set {
          if (this.doNotPromptOverwrite != value) {
            this.doNotPromptOverwrite = value;
            OnPropertyChanged("DoNotPromptOverwrite");
          }
        }
      }

      public string OutputFile {
        get { return this.outputFile; }
        set {
          if (this.outputFile != value) {
            this.outputFile = value;
            OnPropertyChanged("OutputFile");
          }
        }
      }

      public bool PhaverNoPartitionCheckRelevanceDuring {
        get { return this.phaverNoPartitionCheckRelevanceDuring; }
        set {
          if (this.phaverNoPartitionCheckRelevanceDuring != value) {
            this.phaverNoPartitionCheckRelevanceDuring = value;
            OnPropertyChanged("PhaverNoPartitionCheckRelevanceDuring");
          }
        }
      }

      public bool PhaverNoCheapContainReturnOthers {
        get { return this.phaverNoCheapContainReturnOthers; }
        set {
          if (this.phaverNoCheapContainReturnOthers != value) {
            this.phaverNoCheapContainReturnOthers = value;
            OnPropertyChanged("PhaverNoCheapContainReturnOthers");
          }
        }
      }

      #endregion

    } // AnalysisParams


    /*
     * Parameters of the PhaverAnalysisEngine: address and port of the PHAVer server.
     */
    [Serializable]
    public sealed class EngineParams : ParameterObject {

      /// <summary>
      /// invokePhaver reads these every time it opens a connection. The defaults apply until Load
      /// or deserialization replaces them.
      /// </summary>
      string server = "203.0.113.10";
      int port = 31415;

      public string Server { get { return server; } set { server = value; } }
      public int Port { get { return port; } set { port = value; } }

      
      public EngineParams() { }
      public EngineParams(EngineParams other) : base(other) { }
      public EngineParams(SerializationInfo information, StreamingContext context)
        : base(information, context) {
        this.Server = information.GetString("server");
        this.Port = information.GetInt32("port");
      }

      #region load and clone

      /// <summary>
      /// Only the endpoint is written, under the keys that the serialization constructor reads.
      /// </summary>
      public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        info.AddValue("server", server);
        info.AddValue("port", port);
      }

      /// <summary>
      /// Copies only the endpoint, after checking that the argument is non-null and an
      /// EngineParams.
      /// </summary>
      public override void Load(IParameterObject parameters) {
        if (parameters == null) throw new ArgumentNullException("parameters");
        EngineParams options = parameters as EngineParams;
        if (options == null) throw new ArgumentException();
        Server = options.server;
        Port = options.port;
      }

      public override object Clone() {
        return new EngineParams(this);
      }
      #endregion

      #region

      protected override void OnPropertyChanged(string propertyName) {
        base.OnPropertyChanged(propertyName);
      }


      #endregion
    }

  } // PhaverAnalysisEngine

} // Modest.Executables.Prohver
