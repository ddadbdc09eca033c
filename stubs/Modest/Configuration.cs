// Stand-in for the host framework's settings: "key = value" lines of <product>.config beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace Modest.Configuration {
  public sealed class Configuration {
    private readonly Dictionary<string, string> values = new Dictionary<string, string>();

    /// <summary>The settings read by Initialize; empty until then.</summary>
    public static Configuration Default { get; private set; } = new Configuration();

    public static void Initialize(string vendor, string product) {
      var configuration = new Configuration();
      string path = Path.Combine(AppContext.BaseDirectory, product + ".config");
      if (File.Exists(path)) {
        foreach (string line in File.ReadAllLines(path)) {
          string text = line.Trim();
          int equals = text.IndexOf('=');
          if (text.StartsWith("#") || equals < 0) continue;
          configuration.values[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
        }
      }
      Default = configuration;
    }

    /// <summary>The value of a key, or null when it is not set.</summary>
    public string this[string key] {
      get { string value; return values.TryGetValue(key, out value) ? value : null; }
    }

    public IEnumerable<string> Keys { get { return values.Keys; } }
  }
}
