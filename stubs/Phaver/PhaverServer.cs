// Stand-in for the PHAVer server (PHAVer itself is not rebuilt): it reads the text that prohver
// writes and answers with a probabilistic automaton of the automaton's discrete part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Phaver {
  public static class PhaverServer {
    public static void Main(string[] args) {
      int port = 31415;
      int index = Array.IndexOf(args, "--port");
      if (index >= 0 && index + 1 < args.Length) port = int.Parse(args[index + 1], CultureInfo.InvariantCulture);
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.Error.WriteLine("PHAVer stand-in listening on 127.0.0.1:" + port);
      Serve(listener);
    }

    /// <summary>Serves one connection after another: a line with the number of lines, then the lines.</summary>
    public static void Serve(TcpListener listener) {
      while (true) {
        using (TcpClient client = listener.AcceptTcpClient()) {
          try {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            int count = int.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
            var lines = new List<string>();
            for (int i = 0; i < count; i++) lines.Add(reader.ReadLine() ?? throw new FormatException("The input ends early."));
            string[] answer = Answer(string.Join("\n", lines));
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
            writer.Write(answer.Length + "\n" + string.Join("\n", answer) + "\n");
            writer.Flush();
          } catch (Exception e) {
            // text that it cannot read: the connection is closed without an answer
            Console.Error.WriteLine("Cannot read the input: " + e.Message);
          }
        }
      }
    }

    /// <summary>The abstraction of a PHAVer text: INIT, UNSAFE, DISTRIBUTIONS, TRANSITIONS, END.</summary>
    public static string[] Answer(string text) {
      // Unlike PHAVer, which tracks every variable with convex polyhedra, this stub keeps
      // intervals only for variables whose flow is v'==0 in every location. It counts any guard,
      // invariant or forbidden atom that it cannot decide as met.
      return new Explorer(new Reader(text).Read()).Explore();
    }

    // expressions of the PHAVer text
    private sealed class Node {
      public string Op;       // "num", "name", "$", or an operator
      public double Number;
      public string Name;
      public bool Primed;
      public Node Left, Right;
    }

    private sealed class Branch {
      public Node Weight, Update;
      public string Target;
    }

    private sealed class Transition {
      public Node Guard;
      public List<Branch> Branches = new List<Branch>();
    }

    private sealed class PhaverLocation {
      public Node Invariant, Flow;
      public List<Transition> Transitions = new List<Transition>();
    }

    private sealed class PhaverModel {
      public Dictionary<string, Node> Constants = new Dictionary<string, Node>();
      public List<string> Variables = new List<string>();
      public Dictionary<string, PhaverLocation> Locations = new Dictionary<string, PhaverLocation>();
      public Node Initially, Forbidden;
    }

    private sealed class Reader {
      private static readonly Regex tokenPattern = new Regex(@"\G(?:(\s+)|([0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)|([A-Za-z_][A-Za-z0-9_]*'?)|(:=|==|<=|>=|[<>&|!+\-*/(){},;:$.=]))");
      private readonly List<string> tokens = new List<string>();
      private int position;

      public Reader(string text) {
        for (int i = 0; i < text.Length;) {
          Match match = tokenPattern.Match(text, i);
          if (!match.Success) throw new FormatException("Unexpected character '" + text[i] + "'.");
          if (!match.Groups[1].Success) tokens.Add(match.Value);
          i += match.Length;
        }
        tokens.Add("");
      }

      private string Current { get { return tokens[position]; } }

      private bool Accept(string token) {
        if (Current != token) return false;
        position++;
        return true;
      }

      private void Expect(string token) {
        if (!Accept(token)) throw new FormatException("Expected '" + token + "' but found '" + Current + "'.");
      }

      private string Name() {
        if (!Regex.IsMatch(Current, "^[A-Za-z_]")) throw new FormatException("Expected a name but found '" + Current + "'.");
        return tokens[position++];
      }

      public PhaverModel Read() {
        var model = new PhaverModel();
        while (Current != "") {
          if (Accept("automaton")) {
            ReadAutomaton(model);
            continue;
          }
          string name = Name();
          if (Accept(":=")) {
            model.Constants[name] = Expression();
          } else {
            Expect("=");
            if (name == "forbidden") {
              Name();
              Expect(".");
              Expect("{");
              model.Forbidden = Expression();
              Expect("}");
            } else {
              Name();   // an option's value
            }
          }
          Expect(";");
        }
        if (model.Initially == null || model.Forbidden == null) throw new FormatException("The automaton or the forbidden states are missing.");
        return model;
      }

      private void ReadAutomaton(PhaverModel model) {
        Name();
        Expect("state_var");
        Expect(":");
        do model.Variables.Add(Name()); while (Accept(","));
        Expect(";");
        Expect("synclabs");
        Expect(":");
        while (Current != ";") {
          Name();
          Accept(",");
        }
        Expect(";");
        while (Accept("loc")) {
          var location = new PhaverLocation();
          model.Locations.Add(Name(), location);
          Expect(":");
          Expect("while");
          location.Invariant = Expression();
          Expect("wait");
          Expect("{");
          location.Flow = Expression();
          Expect("}");
          while (Accept("when")) {
            var transition = new Transition { Guard = Expression() };
            Expect("sync");
            Name();
            if (Accept("palt")) {
              Expect("{");
              do {
                Node weight = Expression();
                Expect(":");
                transition.Branches.Add(Destination(weight));
              } while (Accept(","));
              Expect("}");
            } else {
              transition.Branches.Add(Destination(new Node { Op = "num", Number = 1 }));
            }
            Expect(";");
            location.Transitions.Add(transition);
          }
        }
        Expect("initially");
        model.Initially = Expression();
        Expect(";");
        Expect("end");
      }

      private Branch Destination(Node weight) {
        Expect("do");
        Expect("{");
        var branch = new Branch { Weight = weight, Update = Expression() };
        Expect("}");
        Expect("goto");
        branch.Target = Name();
        return branch;
      }

      private static readonly string[][] levels = { new[] { "|" }, new[] { "&" }, new[] { "==", "<=", ">=", "<", ">" }, new[] { "+", "-" }, new[] { "*", "/" } };

      private Node Expression(int level = 0) {
        if (level == levels.Length) return Unary();
        Node left = Expression(level + 1);
        while (levels[level].Contains(Current)) {
          string op = tokens[position++];
          left = new Node { Op = op, Left = left, Right = Expression(level + 1) };
        }
        return left;
      }

      private Node Unary() {
        if (Accept("!")) return new Node { Op = "!", Left = Unary() };
        if (Accept("-")) return new Node { Op = "neg", Left = Unary() };
        if (Accept("$")) return new Node { Op = "$" };
        if (Accept("(")) {
          Node inner = Expression();
          Expect(")");
          return inner;
        }
        double number;
        if (double.TryParse(Current, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) {
          position++;
          return new Node { Op = "num", Number = number };
        }
        string name = Name();
        return new Node { Op = "name", Name = name.TrimEnd('\''), Primed = name.EndsWith("'") };
      }
    }

    /// <summary>A set of values: an interval with open or closed ends.</summary>
    private struct Interval {
      public double Lo, Hi;
      public bool LoOpen, HiOpen;

      public static readonly Interval All = new Interval { Lo = double.NegativeInfinity, Hi = double.PositiveInfinity, LoOpen = true, HiOpen = true };

      public static Interval Point(double value) { return new Interval { Lo = value, Hi = value }; }

      public bool IsPoint { get { return Lo == Hi && !LoOpen && !HiOpen; } }
    }

    /// <summary>Explores the abstract states: a location with an interval for each discrete variable.</summary>
    private sealed class Explorer {
      private readonly PhaverModel model;
      private readonly List<string> discrete;
      private readonly List<Tuple<string, Interval[]>> states = new List<Tuple<string, Interval[]>>();
      private readonly Dictionary<string, int> numbers = new Dictionary<string, int>();

      public Explorer(PhaverModel model) {
        this.model = model;
        // discrete: a variable whose flow is v'==0 in every location
        discrete = model.Variables.Where(v => model.Locations.Values.All(l => Atoms(l.Flow).Any(a =>
          a.Op == "==" && a.Left.Op == "name" && a.Left.Primed && a.Left.Name == v && Value(a.Right, null) is { IsPoint: true, Lo: 0 }))).ToList();
      }

      private static IEnumerable<Node> Atoms(Node node) {
        return node.Op == "&" ? Atoms(node.Left).Concat(Atoms(node.Right)) : new[] { node };
      }

      public string[] Explore() {
        var initialAtoms = Atoms(model.Initially).ToList();
        string initialLocation = initialAtoms.First(a => a.Op == "name" && model.Locations.ContainsKey(a.Name)).Name;
        int initial = Number(initialLocation, discrete.Select(v => initialAtoms
          .Where(a => a.Op == "==" && a.Left.Op == "name" && a.Left.Name == v).Select(a => Value(a.Right, null)).DefaultIfEmpty(Interval.All).First()).ToArray());
        var forbidden = Atoms(model.Forbidden).ToList();
        var transitions = new List<string>();
        var unsafeStates = new List<int>();
        for (int s = 0; s < states.Count; s++) {
          string name = states[s].Item1;
          Interval[] values = states[s].Item2;
          if (forbidden.All(a => a.Op == "$" || (a.Op == "name" && a.Name == name) || (a.Op != "name" && Test(a, values) != false))) unsafeStates.Add(s);
          PhaverLocation location = model.Locations[name];
          int edge = EdgeOffset(name);
          foreach (Transition transition in location.Transitions) {
            if (Test(transition.Guard, values) != false && Test(location.Invariant, values) != false) {
              for (int b = 0; b < transition.Branches.Count; b++) {
                Branch branch = transition.Branches[b];
                transitions.Add(s + " " + Number(branch.Target, Update(branch.Update, values)) + " e" + edge + "_" + b);
              }
            }
            edge++;
          }
        }
        var answer = new List<string> { "INIT", initial.ToString(CultureInfo.InvariantCulture), "UNSAFE" };
        answer.AddRange(unsafeStates.Select(s => s.ToString(CultureInfo.InvariantCulture)));
        answer.Add("DISTRIBUTIONS");
        int number = 0;
        foreach (Transition transition in model.Locations.Values.SelectMany(l => l.Transitions)) {
          double sum = transition.Branches.Sum(b => Value(b.Weight, null).Lo);
          for (int b = 0; b < transition.Branches.Count; b++)
            answer.Add("e" + number + "_" + b + " " + number + " " + (Value(transition.Branches[b].Weight, null).Lo / sum).ToString("R", CultureInfo.InvariantCulture));
          number++;
        }
        answer.Add("TRANSITIONS");
        answer.AddRange(transitions);
        answer.Add("END");
        return answer.ToArray();
      }

      private int EdgeOffset(string location) {
        return model.Locations.TakeWhile(l => l.Key != location).Sum(l => l.Value.Transitions.Count);
      }

      private int Number(string location, Interval[] values) {
        string key = location + ":" + string.Join(";", values.Select(v => (v.LoOpen ? "(" : "[") + v.Lo.ToString("R", CultureInfo.InvariantCulture)
          + "," + v.Hi.ToString("R", CultureInfo.InvariantCulture) + (v.HiOpen ? ")" : "]")));
        int number;
        if (!numbers.TryGetValue(key, out number)) {
          number = states.Count;
          numbers.Add(key, number);
          states.Add(Tuple.Create(location, values));
        }
        return number;
      }

      /// <summary>The values after an update: v'==e, or the bounds the update sets for v'; else any value.</summary>
      private Interval[] Update(Node update, Interval[] values) {
        var atoms = Atoms(update).ToList();
        return discrete.Select(v => {
          Interval result = Interval.All;
          foreach (Node atom in atoms.Where(a => a.Left != null && a.Right != null)) {
            bool leftIsV = atom.Left.Op == "name" && atom.Left.Primed && atom.Left.Name == v;
            bool rightIsV = atom.Right.Op == "name" && atom.Right.Primed && atom.Right.Name == v;
            if (!leftIsV && !rightIsV) continue;
            Interval bound = Value(leftIsV ? atom.Right : atom.Left, values);
            string op = leftIsV ? atom.Op : Mirror(atom.Op);
            if (op == "==") result = bound;
            if (op == "<=" || op == "<") { result.Hi = bound.Hi; result.HiOpen = op == "<" || bound.HiOpen; }
            if (op == ">=" || op == ">") { result.Lo = bound.Lo; result.LoOpen = op == ">" || bound.LoOpen; }
          }
          return result;
        }).ToArray();
      }

      private static string Mirror(string op) {
        switch (op) {
          case "<": return ">";
          case "<=": return ">=";
          case ">": return "<";
          case ">=": return "<=";
          default: return op;
        }
      }

      private Interval Value(Node node, Interval[] values) {
        switch (node.Op) {
          case "num": return Interval.Point(node.Number);
          case "name":
            if (model.Constants.ContainsKey(node.Name)) return Value(model.Constants[node.Name], values);
            int index = discrete == null || node.Primed ? -1 : discrete.IndexOf(node.Name);
            return index >= 0 && values != null ? values[index] : Interval.All;
          case "neg": {
            Interval a = Value(node.Left, values);
            return new Interval { Lo = -a.Hi, Hi = -a.Lo, LoOpen = a.HiOpen, HiOpen = a.LoOpen };
          }
          case "+": case "-": {
            Interval a = Value(node.Left, values);
            Interval b = node.Op == "+" ? Value(node.Right, values) : Value(new Node { Op = "neg", Left = node.Right }, values);
            return new Interval { Lo = a.Lo + b.Lo, Hi = a.Hi + b.Hi, LoOpen = a.LoOpen || b.LoOpen, HiOpen = a.HiOpen || b.HiOpen };
          }
          case "*": case "/": {
            Interval a = Value(node.Left, values), b = Value(node.Right, values);
            if (node.Op == "/" && b.Lo <= 0 && b.Hi >= 0) return Interval.All;
            double[] ends = node.Op == "*" ? new[] { a.Lo * b.Lo, a.Lo * b.Hi, a.Hi * b.Lo, a.Hi * b.Hi }
              : new[] { a.Lo / b.Lo, a.Lo / b.Hi, a.Hi / b.Lo, a.Hi / b.Hi };
            if (ends.Any(double.IsNaN)) return Interval.All;
            return new Interval { Lo = ends.Min(), Hi = ends.Max() };
          }
          default: throw new FormatException("Not a number: '" + node.Op + "'.");
        }
      }

      /// <summary>A constraint's truth over the values: true, false, or null when unknown.</summary>
      private bool? Test(Node node, Interval[] values) {
        switch (node.Op) {
          case "name":
            if (node.Name == "True" || node.Name == "true") return true;
            if (node.Name == "False" || node.Name == "false") return false;
            return null;
          case "!": return !Test(node.Left, values);
          case "&": {
            bool? a = Test(node.Left, values), b = Test(node.Right, values);
            return a == false || b == false ? false : a == true && b == true ? true : (bool?)null;
          }
          case "|": {
            bool? a = Test(node.Left, values), b = Test(node.Right, values);
            return a == true || b == true ? true : a == false && b == false ? false : (bool?)null;
          }
          case "<": return Less(Value(node.Left, values), Value(node.Right, values));
          case ">": return Less(Value(node.Right, values), Value(node.Left, values));
          case "<=": return !Less(Value(node.Right, values), Value(node.Left, values));
          case ">=": return !Less(Value(node.Left, values), Value(node.Right, values));
          case "==": {
            Interval a = Value(node.Left, values), b = Value(node.Right, values);
            if (a.IsPoint && b.IsPoint && a.Lo == b.Lo) return true;
            return Less(a, b) == true || Less(b, a) == true ? false : (bool?)null;
          }
          default: throw new FormatException("Not a constraint: '" + node.Op + "'.");
        }
      }

      /// <summary>Whether every value of a is below every value of b (true), none is (false), or some are.</summary>
      private static bool? Less(Interval a, Interval b) {
        if (a.Hi < b.Lo || (a.Hi == b.Lo && (a.HiOpen || b.LoOpen))) return true;
        if (a.Lo >= b.Hi) return false;
        return null;
      }
    }
  }
}
