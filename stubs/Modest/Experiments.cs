// Stand-in for the host framework's experiments: parameters, typed values, intervals and the -E parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Modest.Modularity {
  /// <summary>How the values of a kind are read and written.</summary>
  public abstract class TypeInfo {
    public static readonly TypeInfo Double = new NumberTypeInfo(typeof(double));
    public static readonly TypeInfo LongInteger = new NumberTypeInfo(typeof(long));

    /// <summary>Reads a value; throws FormatException or OverflowException when the text is not one.</summary>
    public abstract object Parse(string text, CultureInfo culture);

    public abstract string FormatValue(object value);

    private sealed class NumberTypeInfo : TypeInfo {
      private readonly Type type;

      public NumberTypeInfo(Type type) { this.type = type; }

      public override object Parse(string text, CultureInfo culture) {
        if (type == typeof(long)) return long.Parse(text, NumberStyles.Integer, culture);
        return double.Parse(text, NumberStyles.Float, culture);
      }

      public override string FormatValue(object value) {
        return Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }
  }

  public sealed class Interval<T> {
    public Interval(T lower, bool lowerClosed, T upper, bool upperClosed) {
      Lower = lower;
      LowerClosed = lowerClosed;
      Upper = upper;
      UpperClosed = upperClosed;
    }

    public T Lower { get; }
    public bool LowerClosed { get; }
    public T Upper { get; }
    public bool UpperClosed { get; }
  }

  /// <summary>A set of intervals such as {(-infinity, 1.9], [1.5, infinity)}, read as Interval&lt;double&gt;[].</summary>
  public sealed class IntervalAbstractionTypeInfo : TypeInfo {
    private static readonly Regex interval = new Regex(@"\G\s*([\(\[])\s*([^,\s]+)\s*,\s*([^\]\)\s]+)\s*([\)\]])\s*(,|$)");

    public static readonly IntervalAbstractionTypeInfo Instance = new IntervalAbstractionTypeInfo();

    private IntervalAbstractionTypeInfo() { }

    public override object Parse(string text, CultureInfo culture) {
      text = text.Trim();
      if (!text.StartsWith("{") || !text.EndsWith("}")) throw new FormatException();
      string inner = text.Substring(1, text.Length - 2);
      var intervals = new List<Interval<double>>();
      int position = 0;
      while (position < inner.Length || intervals.Count == 0) {
        Match match = interval.Match(inner, position);
        if (!match.Success) throw new FormatException();
        intervals.Add(new Interval<double>(ParseBound(match.Groups[2].Value, culture), match.Groups[1].Value == "[",
          ParseBound(match.Groups[3].Value, culture), match.Groups[4].Value == "]"));
        position = match.Index + match.Length;
      }
      return intervals.ToArray();
    }

    private static double ParseBound(string text, CultureInfo culture) {
      switch (text) {
        case "-infinity": return double.NegativeInfinity;
        case "infinity": case "+infinity": return double.PositiveInfinity;
        default: return double.Parse(text, NumberStyles.Float, culture);
      }
    }

    private static string FormatBound(double bound) {
      return double.IsInfinity(bound) ? (bound < 0 ? "-infinity" : "infinity") : bound.ToString(CultureInfo.InvariantCulture);
    }

    public override string FormatValue(object value) {
      return "{" + string.Join(", ", ((Interval<double>[])value).Select(i =>
        (i.LowerClosed ? "[" : "(") + FormatBound(i.Lower) + ", " + FormatBound(i.Upper) + (i.UpperClosed ? "]" : ")"))) + "}";
    }
  }

  public sealed class TypedValue {
    public TypedValue(object value, TypeInfo type) {
      Value = value;
      Type = type;
    }

    public object Value { get; }
    public TypeInfo Type { get; }

    public override string ToString() { return Type.FormatValue(Value); }
  }

  public interface IExperimentParameter {
    string Name { get; }
    TypeInfo Type { get; }
    object DefaultValue { get; }
    bool IsRequired { get; }
  }

  public sealed class ExperimentParameter : IExperimentParameter {
    public ExperimentParameter(string name, TypeInfo type, object defaultValue, bool isRequired) {
      Name = name;
      Type = type;
      DefaultValue = defaultValue;
      IsRequired = isRequired;
    }

    public string Name { get; }
    public TypeInfo Type { get; }
    public object DefaultValue { get; }
    public bool IsRequired { get; }
  }

  public interface IExperiment {
    IEnumerable<string> Parameters { get; }
    TypedValue this[string parameter] { get; }
    string ToString(CultureInfo culture);
  }

  /// <summary>Values for the parameters of one analysis run.</summary>
  public sealed class Experiment : IExperiment {
    private readonly List<KeyValuePair<string, TypedValue>> values = new List<KeyValuePair<string, TypedValue>>();

    public IEnumerable<string> Parameters { get { return values.Select(v => v.Key); } }

    public TypedValue this[string parameter] { get { return values.First(v => v.Key == parameter).Value; } }

    public string ToString(CultureInfo culture) {
      return string.Join(", ", values.Select(v => v.Key + "=" + v.Value.Type.FormatValue(v.Value.Value)));
    }

    public override string ToString() { return ToString(CultureInfo.InvariantCulture); }

    /// <summary>
    /// Reads one experiment from each string ("name = value" items split at top-level commas); no
    /// strings give one experiment of default values. Reports every fault and returns null on any.
    /// </summary>
    public static IExperiment[] Parse(IEnumerable<IExperimentParameter> parameters, IEnumerable<string> strings, CultureInfo culture, LocationErrorHandler errors) {
      var known = parameters.ToArray();
      var texts = strings == null || !strings.Any() ? new[] { "" } : strings.ToArray();
      var experiments = new List<IExperiment>();
      bool ok = true;
      foreach (string text in texts) {
        var experiment = new Experiment();
        foreach (string item in SplitItems(text)) {
          int equals = item.IndexOf('=');
          string name = equals < 0 ? item.Trim() : item.Substring(0, equals).Trim();
          var parameter = known.FirstOrDefault(p => p.Name == name);
          if (equals < 0 || parameter == null) {
            errors("Invalid experiment", equals < 0 ? "Expected \"name = value\" instead of \"" + item.Trim() + "\"." : "Unknown parameter \"" + name + "\".", Severity.Error);
            ok = false;
            continue;
          }
          try {
            experiment.values.RemoveAll(v => v.Key == name);
            experiment.values.Add(new KeyValuePair<string, TypedValue>(name, new TypedValue(parameter.Type.Parse(item.Substring(equals + 1).Trim(), culture), parameter.Type)));
          } catch (Exception e) when (e is FormatException || e is OverflowException) {
            errors("Invalid experiment", "Invalid value \"" + item.Substring(equals + 1).Trim() + "\" for parameter \"" + name + "\".", Severity.Error);
            ok = false;
          }
        }
        foreach (var parameter in known.Where(p => !experiment.Parameters.Contains(p.Name))) {
          if (parameter.IsRequired) {
            errors("Invalid experiment", "No value given for the parameter \"" + parameter.Name + "\".", Severity.Error);
            ok = false;
          } else if (parameter.DefaultValue != null) {
            experiment.values.Add(new KeyValuePair<string, TypedValue>(parameter.Name, new TypedValue(parameter.DefaultValue, parameter.Type)));
          }
        }
        experiments.Add(experiment);
      }
      return ok ? experiments.ToArray() : null;
    }

    private static IEnumerable<string> SplitItems(string text) {
      int depth = 0, start = 0;
      for (int i = 0; i <= text.Length; i++) {
        if (i == text.Length || (text[i] == ',' && depth == 0)) {
          if (text.Substring(start, i - start).Trim().Length > 0) yield return text.Substring(start, i - start);
          start = i + 1;
        } else if ("([{".IndexOf(text[i]) >= 0) {
          depth++;
        } else if (")]}".IndexOf(text[i]) >= 0) {
          depth--;
        }
      }
    }
  }

  public static class Model {
    /// <summary>The model's tags as "N=3, ..."; with experimentsOnly, tags that are no experiments are left out.</summary>
    public static string FormatTags(IModel model, CultureInfo culture, bool experimentsOnly) {
      return string.Join(", ", model.Tags
        .Where(tag => !experimentsOnly || tag is IExperiment)
        .Select(tag => tag is IExperiment ? ((IExperiment)tag).ToString(culture) : tag.ToString())
        .Where(text => text.Length > 0));
    }
  }
}
