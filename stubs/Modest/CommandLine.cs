// Stand-in for the host framework's command line: options, usage, files and console output.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Modest.Modularity;

namespace Modest.CommandLine {
  /// <summary>
  /// Marks a property as a command-line option "--Name" (or "-Shortcut"); without a name it takes
  /// the positional arguments. Options that share a name take consecutive values by Index.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class ParameterAttribute : Attribute {
    public ParameterAttribute() { }
    public ParameterAttribute(string name) { Name = name; }

    public string Name { get; }
    public string Shortcut { get; set; }
    public string Placeholder { get; set; }
    public bool AllowMultipleValues { get; set; }
    public int Index { get; set; }
  }

  /// <summary>A Guid option that also accepts the name of an input toolchain.</summary>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class InputToolchainAttribute : Attribute { }

  public sealed class CommandLineParser {
    private readonly Type[] types;

    public CommandLineParser(Type[] types) { this.types = types; }

    public sealed class ParsingException : Exception {
      public ParsingException(string message) : base(message) { }
    }

    private IEnumerable<Tuple<PropertyInfo, ParameterAttribute>> Options(Type type) {
      return type.GetProperties()
        .Select(p => Tuple.Create(p, p.GetCustomAttribute<ParameterAttribute>()))
        .Where(o => o.Item2 != null);
    }

    public void Parse(object target, string[] args) {
      var options = Options(target.GetType()).ToArray();
      var positional = new List<string>();
      for (int i = 0; i < args.Length; i++) {
        string arg = args[i];
        if (!arg.StartsWith("-") || arg == "-") {
          positional.Add(arg);
          continue;
        }
        string key = arg.TrimStart('-');
        var named = options.Where(o => arg.StartsWith("--") ? o.Item2.Name == key : o.Item2.Shortcut == key).Take(1)
          .SelectMany(o => options.Where(s => s.Item2.Name == o.Item2.Name)).OrderBy(o => o.Item2.Index).ToArray();
        if (named.Length == 0) throw new ParsingException("Unknown option \"" + arg + "\".");
        for (int k = 0; k < named.Length; k++) {
          PropertyInfo property = named[k].Item1;
          if (property.PropertyType == typeof(bool)) {
            property.SetValue(target, true);
          } else if (i + 1 < args.Length && (k == 0 || !args[i + 1].StartsWith("-"))) {
            SetValue(target, named[k], args[++i]);
          } else if (k == 0) {
            throw new ParsingException("Missing value for option \"" + arg + "\".");
          }
        }
      }
      var files = options.FirstOrDefault(o => o.Item2.Name == null);
      if (files != null && positional.Count > 0) files.Item1.SetValue(target, positional.ToArray());
      else if (positional.Count > 0) throw new ParsingException("Unexpected argument \"" + positional[0] + "\".");
    }

    private static void SetValue(object target, Tuple<PropertyInfo, ParameterAttribute> option, string text) {
      PropertyInfo property = option.Item1;
      Type type = property.PropertyType;
      try {
        if (type == typeof(string[])) {
          var old = option.Item2.AllowMultipleValues ? (string[])property.GetValue(target) ?? new string[0] : new string[0];
          property.SetValue(target, old.Concat(new[] { text }).ToArray());
        } else if (type == typeof(Guid)) {
          Guid id;
          var toolchain = Components.Instance.All.OfType<IInputToolchain>().FirstOrDefault(t => string.Equals(t.Name, text, StringComparison.OrdinalIgnoreCase));
          if (toolchain != null && property.GetCustomAttribute<InputToolchainAttribute>() != null) id = toolchain.Id;
          else id = Guid.Parse(text);
          property.SetValue(target, id);
        } else {
          property.SetValue(target, Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }
      } catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException) {
        throw new ParsingException("Invalid value \"" + text + "\" for option \"--" + option.Item2.Name + "\".");
      }
    }

    /// <summary>Prints the usage line and each browsable option with its placeholder and description.</summary>
    public void PrintUsageInformation() {
      Console.WriteLine("Usage: " + CommandLineHelper.ExecutableName + " [options] [file ...]");
      foreach (Type type in types) {
        var description = type.GetCustomAttribute<DescriptionAttribute>();
        if (description != null) Console.WriteLine(description.Description);
        Console.WriteLine();
        Console.WriteLine("Options:");
        foreach (var option in Options(type)) {
          var browsable = option.Item1.GetCustomAttribute<BrowsableAttribute>();
          if (browsable == null || !browsable.Browsable) continue;
          ParameterAttribute attribute = option.Item2;
          string placeholder = attribute.Placeholder != null ? " <" + attribute.Placeholder + ">"
            : option.Item1.PropertyType == typeof(bool) ? "" : " <value>";
          string name = attribute.Name == null ? placeholder.Trim()
            : (attribute.Shortcut != null ? "-" + attribute.Shortcut + ", " : "") + "--" + attribute.Name + placeholder;
          string text = option.Item1.GetCustomAttribute<DescriptionAttribute>()?.Description;
          Console.WriteLine("  " + name.PadRight(44) + " " + text);
        }
      }
    }
  }

  public static class CommandLineHelper {
    public static string ExecutableName { get { return Assembly.GetEntryAssembly().GetName().Name; } }

    public static bool CanReadFile(string path) {
      try {
        using (File.OpenRead(path)) return true;
      } catch (Exception) {
        return false;
      }
    }

    public static bool CanWriteFile(string path) {
      try {
        if (File.Exists(path)) {
          using (new FileStream(path, FileMode.Open, FileAccess.Write)) return true;
        }
        return Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path)));
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>The input toolchain for the named files' extension; prints an error and gives null when none fits.</summary>
    public static IInputToolchain SelectInputToolchain(string[] files) {
      string file = files.FirstOrDefault(f => f != null);
      if (file == null) {
        Console.Error.WriteLine("Error: No input file given; name one or choose the input formalism with --input.");
        return null;
      }
      string extension = Path.GetExtension(file);
      var toolchain = Components.Instance.All.OfType<IInputToolchain>()
        .FirstOrDefault(t => t.FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
      if (toolchain == null) Console.Error.WriteLine("Error: No input formalism reads files with extension \"" + extension + "\".");
      return toolchain;
    }

    /// <summary>Opens one stream per named file, or standard input when none is named, for the action.</summary>
    public static void UsingInputStreams(string[] files, Action<Stream[]> action) {
      var named = files.Where(f => f != null).ToArray();
      Stream[] streams = named.Length == 0 ? new[] { Console.OpenStandardInput() } : named.Select(f => (Stream)File.OpenRead(f)).ToArray();
      try {
        action(streams);
      } finally {
        foreach (Stream stream in streams) stream.Dispose();
      }
    }

    /// <summary>Creates the file; asks before overwriting a non-empty one unless noPrompt, and gives null when refused.</summary>
    public static Stream OpenOutputStream(string path, bool noPrompt) {
      if (!noPrompt && File.Exists(path) && new FileInfo(path).Length > 0) {
        Console.Error.Write("File \"" + path + "\" exists. Overwrite? (y/n) ");
        string answer = Console.ReadLine();
        if (answer == null || !answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase)) return null;
      }
      return File.Create(path);
    }
  }

  /// <summary>Prints errors and information to standard error, and results to standard output.</summary>
  public sealed class ConsoleOutputHandler : IErrorHandler {
    public static ConsoleOutputHandler Instance { get; } = new ConsoleOutputHandler();

    private ConsoleOutputHandler() { }

    public void Add(Error error) {
      if (error.Severity == Severity.Info) {
        Console.Error.WriteLine(error.Message);
        return;
      }
      string location = error.Location?.ToString();
      Console.Error.WriteLine((string.IsNullOrEmpty(location) ? "" : location + ": ") + error.Severity.ToString().ToLowerInvariant() + ": "
        + (string.IsNullOrEmpty(error.Title) ? "" : error.Title + ": ") + error.Message);
    }

    public LocationErrorHandler GetLocationErrorHandler(ILocation location, Guid component) {
      return (title, message, severity) => Add(new Error(title, message, severity, location, component));
    }

    public ComponentErrorHandler GetComponentErrorHandler(Guid component) {
      return (title, message, severity, location) => Add(new Error(title, message, severity, location, component));
    }

    /// <summary>Prints the data set tree: a line per experiment or group, a line of values per leaf.</summary>
    public void WriteResults(IAnalysisResults results) {
      foreach (IDataSet dataSet in results.Results.DataSets) WriteDataSet(dataSet, "");
    }

    private static void WriteDataSet(IDataSet dataSet, string indent) {
      string label = dataSet.Experiment != null ? dataSet.Experiment.ToString(CultureInfo.InvariantCulture) : dataSet.Name;
      if (dataSet.Values.Length > 0) {
        Console.WriteLine(indent + label + ": " + string.Join(", ", dataSet.ValueNames.Zip(dataSet.Values, (n, v) => n + " = " + v)));
        return;
      }
      if (!string.IsNullOrEmpty(label)) Console.WriteLine(indent + label);
      foreach (IDataSet child in dataSet.DataSets) WriteDataSet(child, string.IsNullOrEmpty(label) ? indent : indent + "  ");
    }
  }
}
