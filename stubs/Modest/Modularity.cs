// Stand-in for the host framework's component model: components, parameters, errors, progress and the analysis bases.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Modest.Modularity {
  /// <summary>
  /// Keeps the loaded components by their identifier.
  /// </summary>
  public sealed class Components {
    private readonly Dictionary<Guid, IComponent> components = new Dictionary<Guid, IComponent>();

    public static Components Instance { get; } = new Components();

    public IEnumerable<IComponent> All { get { return components.Values; } }

    /// <summary>Loads a plugin file from the program's folder; a file that is not there is skipped.</summary>
    public void LoadPlugin(string fileName) {
      string path = Path.Combine(AppContext.BaseDirectory, fileName);
      if (File.Exists(path)) LoadPlugin(Assembly.LoadFrom(path));
    }

    /// <summary>Registers the assembly's exported components; an identifier already known keeps its component.</summary>
    public void LoadPlugin(Assembly assembly) {
      using (var catalog = new AssemblyCatalog(assembly))
      using (var container = new CompositionContainer(catalog)) {
        foreach (IComponent component in container.GetExportedValues<IComponent>()) {
          if (!components.ContainsKey(component.Id)) components.Add(component.Id, component);
        }
      }
    }

    public IComponent GetRequired(Guid id) {
      IComponent component;
      if (!components.TryGetValue(id, out component)) throw new MissingComponentException(id);
      return component;
    }
  }

  public sealed class MissingComponentException : Exception {
    public MissingComponentException(Guid componentId) : base("Missing component " + componentId + ".") {
      ComponentId = componentId;
    }

    public Guid ComponentId { get; }
  }

  public interface ILocation { }

  /// <summary>A position in a document; line and column are 0 when the whole document is meant.</summary>
  public sealed class DocumentLocation : ILocation {
    public DocumentLocation(string document) : this(document, 0, 0) { }

    public DocumentLocation(string document, int line, int column) {
      Document = document;
      Line = line;
      Column = column;
    }

    public string Document { get; }
    public int Line { get; }
    public int Column { get; }

    public override string ToString() {
      return (Document ?? "") + (Line > 0 ? "(" + Line + "," + Column + ")" : "");
    }
  }

  public enum Severity { Error, Warning, Info }

  public sealed class Error {
    public Error(string title, string message, Severity severity, ILocation location, Guid component) {
      Title = title;
      Message = message;
      Severity = severity;
      Location = location;
    }

    public string Title { get; }
    public string Message { get; }
    public Severity Severity { get; }
    public ILocation Location { get; }
  }

  public delegate void ComponentErrorHandler(string title, string message, Severity severity, ILocation location);

  public delegate void LocationErrorHandler(string title, string message, Severity severity);

  public interface IErrorHandler {
    void Add(Error error);
    LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid component);
    ComponentErrorHandler GetComponentErrorHandler(Guid component);
  }

  public interface IParameterObject {
    void SetValue(string name, object value);
  }

  /// <summary>
  /// Settings of a component. Errors are kept by property name: null marks the property valid.
  /// </summary>
  [Serializable]
  public abstract class ParameterObject : IParameterObject, ISerializable, ICloneable, INotifyPropertyChanged {
    private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

    protected ParameterObject() { }
    protected ParameterObject(ParameterObject other) { }
    protected ParameterObject(SerializationInfo information, StreamingContext context) { }

    public event PropertyChangedEventHandler PropertyChanged;

    public abstract void GetObjectData(SerializationInfo info, StreamingContext context);
    public abstract void Load(IParameterObject parameters);
    public abstract object Clone();

    protected virtual void OnPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string this[string propertyName] {
      get { string error; return errors.TryGetValue(propertyName, out error) ? error : null; }
      protected set { if (value == null) errors.Remove(propertyName); else errors[propertyName] = value; }
    }

    /// <summary>The error messages, one a line; empty when every property is valid.</summary>
    public string Error { get { return string.Join(Environment.NewLine, errors.Values); } }

    public void SetValue(string name, object value) {
      GetType().GetProperty(name).SetValue(this, value, null);
    }
  }

  public interface IModel {
    string OriginalDocument { get; }
    IEnumerable<object> Tags { get; }
  }

  public interface IInputToolchain : IComponent {
    string[] FileExtensions { get; }
    IParameterObject GetDefaultInputParameters();
    IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);
  }

  public interface IDataSet {
    string Name { get; }
    IExperiment Experiment { get; }
    IDataSet[] DataSets { get; }
    TypedValue[] Values { get; }
    string[] ValueNames { get; }
  }

  /// <summary>A node of the results: a group of data sets (named, or for an experiment), or named values.</summary>
  public sealed class DataSet : IDataSet {
    public DataSet(IDataSet[] dataSets) : this(null, null, dataSets, new TypedValue[0], new string[0]) { }

    public DataSet(IExperiment experiment, IDataSet[] dataSets) : this(null, experiment, dataSets, new TypedValue[0], new string[0]) { }

    public DataSet(string name, TypedValue[] values, string[] valueNames) : this(name, null, new IDataSet[0], values, valueNames) { }

    private DataSet(string name, IExperiment experiment, IDataSet[] dataSets, TypedValue[] values, string[] valueNames) {
      Name = name;
      Experiment = experiment;
      DataSets = dataSets;
      Values = values;
      ValueNames = valueNames;
    }

    public string Name { get; }
    public IExperiment Experiment { get; }
    public IDataSet[] DataSets { get; }
    public TypedValue[] Values { get; }
    public string[] ValueNames { get; }
  }

  public interface IAnalysisResults {
    IDataSet Results { get; }
  }

  public sealed class AnalysisResults : IAnalysisResults {
    public AnalysisResults(string document, IDataSet results) { Results = results; }

    public IDataSet Results { get; }
  }

  public interface IAnalysisToolchain : IComponent {
    Guid AnalysisEngine { get; }
    IEnumerable<IExperimentParameter> GetExperimentParameters(IParameterObject parameters, IModel model);
    IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors);
  }

  public interface IAnalysisEngine : IComponent {
    IParameterObject GetDefaultAnalysisParameters();
    RestrictionCheck GetRestrictions(IParameterObject parameters);
    IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors);
  }

  /// <summary>A component that tells whether a model keeps to a restriction, reporting what breaks it.</summary>
  public interface IRestriction : IComponent {
    bool Check(IModel model, IErrorHandler errors);
  }

  public sealed class RestrictionCheck {
    private readonly Guid[] restrictions;

    public RestrictionCheck(IEnumerable<Guid> restrictions) { this.restrictions = restrictions.ToArray(); }

    /// <summary>Runs every restriction, so that all breaches are reported; true when none is broken.</summary>
    public bool CheckRestrictions(IModel model, OperationState operationState, IErrorHandler errors) {
      bool ok = true;
      foreach (Guid id in restrictions) ok &= ((IRestriction)Components.Instance.GetRequired(id)).Check(model, errors);
      operationState.MarkCompleted();
      return ok;
    }
  }

  public abstract class AnalysisToolchain<TParams> : IAnalysisToolchain where TParams : IParameterObject {
    public abstract Guid Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract Guid AnalysisEngine { get; }

    protected abstract IAnalysisResults Analyze(TParams parameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors);
    protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(TParams parameters, IModel model);

    IEnumerable<IExperimentParameter> IAnalysisToolchain.GetExperimentParameters(IParameterObject parameters, IModel model) {
      return GetExperimentParameters((TParams)parameters, model);
    }

    IAnalysisResults IAnalysisToolchain.Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors) {
      return Analyze((TParams)parameters, model, experiments, operationState, errors);
    }
  }

  public abstract class AnalysisEngine<TModel, TEngineParams, TAnalysisParams> : IAnalysisEngine
    where TModel : class, IModel
    where TEngineParams : ParameterObject, new()
    where TAnalysisParams : IParameterObject, new() {
    private TEngineParams engineParameters;

    public abstract Guid Id { get; }
    public abstract string Name { get; }
    public abstract Guid ModellingFormalism { get; }
    protected abstract string AnalysisStatusString { get; }

    protected abstract IEnumerable<Guid> GetRestrictions(TAnalysisParams analysisParameters);
    protected abstract IAnalysisResults Analyze(TAnalysisParams analysisParameters, TModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors);
    protected abstract IEnumerable<IExperimentParameter> GetExperimentParameters(TAnalysisParams analysisParameters, TModel model);

    /// <summary>
    /// The engine's settings: the configuration keys "&lt;Name&gt;.&lt;key&gt;" handed to the deserialization
    /// constructor when any is set, else the defaults.
    /// </summary>
    protected TEngineParams EngineParameters {
      get {
        if (engineParameters == null) {
          string prefix = Name + ".";
          var keys = Configuration.Configuration.Default.Keys.Where(key => key.StartsWith(prefix)).ToArray();
          if (keys.Length == 0) {
            engineParameters = new TEngineParams();
          } else {
            var information = new SerializationInfo(typeof(TEngineParams), new FormatterConverter());
            foreach (string key in keys) information.AddValue(key.Substring(prefix.Length), Configuration.Configuration.Default[key]);
            engineParameters = (TEngineParams)Activator.CreateInstance(typeof(TEngineParams), information, new StreamingContext());
          }
        }
        return engineParameters;
      }
    }

    public IParameterObject GetDefaultAnalysisParameters() {
      return new TAnalysisParams();
    }

    public RestrictionCheck GetRestrictions(IParameterObject parameters) {
      return new RestrictionCheck(GetRestrictions((TAnalysisParams)parameters));
    }

    /// <summary>Analyses the given experiments; with none, the one experiment of default values.</summary>
    public IAnalysisResults Analyze(IParameterObject parameters, IModel model, IEnumerable<IExperiment> experiments, OperationState operationState, IErrorHandler errors) {
      var typedParameters = (TAnalysisParams)parameters;
      var typedModel = (TModel)model;
      operationState.Status = AnalysisStatusString;
      if (!experiments.Any()) {
        experiments = Experiment.Parse(GetExperimentParameters(typedParameters, typedModel), null, CultureInfo.InvariantCulture,
          errors.GetLocationErrorHandler(new DocumentLocation(model.OriginalDocument), Id));
        if (experiments == null) return null;
      }
      return Analyze(typedParameters, typedModel, experiments, operationState, errors);
    }
  }

  /// <summary>
  /// Progress of an operation, split into parts by Bind. A status set on any part is printed once
  /// the root is bound to the console; a cancelled token stops the operation at its next status.
  /// </summary>
  public sealed class OperationState {
    private readonly OperationState parent;
    private readonly CancellationToken token;
    private bool toConsole;
    private string status;

    public OperationState(CancellationToken token, int updateInterval) { this.token = token; }

    private OperationState(OperationState parent) {
      this.parent = parent;
      token = parent.token;
    }

    public string Status {
      get { return status; }
      set {
        token.ThrowIfCancellationRequested();
        status = value;
        for (var state = this; state != null; state = state.parent) {
          if (state.toConsole) Console.Error.WriteLine(value);
        }
      }
    }

    public float Progress { get; set; }

    public OperationState[] Bind(params float[] weights) {
      return weights.Select(weight => new OperationState(this)).ToArray();
    }

    public OperationState[] Bind(int count) {
      return Bind(new float[count]);
    }

    public void BindToConsole() { toConsole = true; }

    public void MarkCompleted() { Progress = 1f; }
  }
}
