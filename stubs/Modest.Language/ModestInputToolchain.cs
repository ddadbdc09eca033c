// Stand-in for the host framework's .modest input toolchain: reads the subset of Modest that prohver's models use.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Modest.Automaton;
using Modest.Automaton.Composition;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Language {
  /// <summary>Reads a .modest file into an NSHAModel; a syntax or name error is reported with its line and column.</summary>
  [Export(typeof(IComponent))]
  public sealed class ModestInputToolchain : IInputToolchain {
    public Guid Id { get { return new Guid("B6E0A8F4-2C7D-4E5B-9A13-6F8D2C4B7E90"); } }
    public string Name { get { return "modest"; } }
    public string[] FileExtensions { get { return new[] { ".modest" }; } }

    /// <summary>The reader has no settings.</summary>
    public IParameterObject GetDefaultInputParameters() { return null; }

    public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors) {
      string document = fileNames.FirstOrDefault(n => n != null) ?? "stdin";
      string text = string.Join("\n", streams.Select(s => new StreamReader(s).ReadToEnd()));
      try {
        NSHAModel model = new Parser(document, text).ParseModel();
        operationState.MarkCompleted();
        return model;
      } catch (ParseException e) {
        errors.Add(new Error("Syntax error", e.Message, Severity.Error, e.Location, Id));
        return null;
      }
    }

    private sealed class ParseException : Exception {
      public ParseException(string message, ILocation location) : base(message) { Location = location; }

      public ILocation Location { get; }
    }

    private sealed class Token {
      public string Text;
      public bool IsNumber;
      public bool IsName;
      public DocumentLocation Location;
    }

    private sealed class Parser {
      private static readonly Regex tokenPattern = new Regex(@"\G(?:(\s+|//[^\n]*|/\*.*?\*/)|([0-9]+(?:\.[0-9]+)?)|([A-Za-z_][A-Za-z0-9_]*)|(\{=|=\}|::|<>|==|!=|<=|>=|\|\||&&|[{}()\[\];:,=<>!+\-*/]))", RegexOptions.Singleline);
      private static readonly ProbabilityDistributionSymbol[] distributions = {
        ProbabilityDistributionSymbol.Uniform, ProbabilityDistributionSymbol.Exponential, ProbabilityDistributionSymbol.Normal };

      private readonly string document;
      private readonly List<Token> tokens = new List<Token>();
      private int position;
      private readonly HashSet<string> rateVariables = new HashSet<string>();
      private readonly Dictionary<string, object> symbols = new Dictionary<string, object>();
      private readonly HashSet<string> actions = new HashSet<string>();
      private readonly List<ConstantSymbol> constants = new List<ConstantSymbol>();
      private readonly List<VariableSymbol> variables = new List<VariableSymbol>();
      private readonly List<Expression> initialValues = new List<Expression>();
      private readonly List<Property> properties = new List<Property>();
      private readonly Dictionary<string, Location> locations = new Dictionary<string, Location>();
      private bool inInvariant;

      public Parser(string document, string text) {
        this.document = document;
        int line = 1, lineStart = 0;
        for (int i = 0; i < text.Length;) {
          Match match = tokenPattern.Match(text, i);
          var location = new DocumentLocation(document, line, i - lineStart + 1);
          if (!match.Success) throw new ParseException("Unexpected character '" + text[i] + "'.", location);
          if (!match.Groups[1].Success) {
            tokens.Add(new Token { Text = match.Value, IsNumber = match.Groups[2].Success, IsName = match.Groups[3].Success, Location = location });
          }
          for (int j = i; j < i + match.Length; j++) {
            if (text[j] == '\n') { line++; lineStart = j + 1; }
          }
          i += match.Length;
        }
        tokens.Add(new Token { Text = "end of file", Location = new DocumentLocation(document, line, text.Length - lineStart + 1) });
        // a real variable whose rate der() sets anywhere is continuous; processes may be called before they are declared
        for (int i = 0; i + 2 < tokens.Count; i++) {
          if (tokens[i].Text == "der" && tokens[i + 1].Text == "(") rateVariables.Add(tokens[i + 2].Text);
          if (tokens[i].Text != "process" || !tokens[i + 1].IsName) continue;
          if (locations.ContainsKey(tokens[i + 1].Text)) throw new ParseException("Process \"" + tokens[i + 1].Text + "\" is declared twice.", tokens[i + 1].Location);
          locations.Add(tokens[i + 1].Text, new Location(tokens[i + 1].Text));
        }
      }

      private Token Current { get { return tokens[position]; } }

      private bool At(string text) { return Current.Text == text && !Current.IsNumber; }

      private bool Accept(string text) {
        if (!At(text)) return false;
        position++;
        return true;
      }

      private Token Expect(string text) {
        if (!At(text)) throw Error("Expected '" + text + "' but found '" + Current.Text + "'.");
        return tokens[position++];
      }

      private Token ExpectName() {
        if (!Current.IsName) throw Error("Expected a name but found '" + Current.Text + "'.");
        return tokens[position++];
      }

      private ParseException Error(string message) { return new ParseException(message, Current.Location); }

      private void Declare(Token name, object symbol) {
        if (symbols.ContainsKey(name.Text) || actions.Contains(name.Text)) throw new ParseException("\"" + name.Text + "\" is declared twice.", name.Location);
        symbols.Add(name.Text, symbol);
      }

      public NSHAModel ParseModel() {
        string automatonName = null;
        Location initial = null;
        while (!At("end of file")) {
          Token start = Current;
          if (Accept("const")) {
            DataType type = ParseType(false);
            Token name = ExpectName();
            var constant = new ConstantSymbol(name.Text, type, Accept("=") ? ParseExpression() : null);
            Expect(";");
            Declare(name, constant);
            constants.Add(constant);
          } else if (Accept("action")) {
            do {
              Token name = ExpectName();
              Declare(name, null);
              symbols.Remove(name.Text);
              actions.Add(name.Text);
            } while (Accept(","));
            Expect(";");
          } else if (At("clock") || At("int") || At("bool") || At("real")) {
            DataType type = ParseType(true);
            do {
              Token name = ExpectName();
              var variable = new VariableSymbol(name.Text, type, type is ClockType ? VariableSymbolTag.Clock
                : type is RealType && rateVariables.Contains(name.Text) ? VariableSymbolTag.Constant : VariableSymbolTag.Discrete);
              Expression initialValue = type is ClockType || !Accept("=") ? null : ParseExpression();
              Declare(name, variable);
              variables.Add(variable);
              initialValues.Add(initialValue ?? (type is BoolType ? (Expression)new BooleanValue(false, name.Location) : new NumericValue(new Number(0, 1), name.Location)));
            } while (Accept(","));
            Expect(";");
          } else if (Accept("property")) {
            Token name = ExpectName();
            Expect("=");
            Expect("Pmax");
            Expect("(");
            Expect("<>");
            var bounds = new List<PropertyBound>();
            if (Accept("[")) {
              Expect("T");
              Expect("<=");
              bounds.Add(new PropertyBound(ParseExpression()));
              Expect("]");
            }
            Expression goal = ParseExpression();
            Expect(")");
            Expect(";");
            properties.Add(new Property(name.Text, new ReachabilityQuery(goal, bounds.ToArray(), name.Location)));
          } else if (Accept("process")) {
            Token name = ExpectName();
            Location location = locations[name.Text];
            automatonName = automatonName ?? name.Text;
            initial = initial ?? location;
            // This stub reads a process only with an empty parameter list, while Modest lets a
            // process declare parameters here.
            Expect("(");
            Expect(")");
            Expect("{");
            ParseProcessBody(location);
            Expect("}");
          } else {
            throw Error("Unexpected '" + start.Text + "'.");
          }
        }
        if (initial == null) throw Error("The model has no process.");
        var automaton = new Modest.Automaton.Automaton(automatonName, locations.Values.ToArray(), initial);
        var network = new AutomataNetwork(constants.ToArray(), variables.ToArray(), initialValues.ToArray(),
          new AutomataComposition(new[] { automaton }), new DocumentLocation(document));
        return new NSHAModel(document, network, properties.ToArray(), new object[0]);
      }

      private DataType ParseType(bool variable) {
        if (Accept("int")) return IntType.Instance;
        if (Accept("real")) return RealType.Instance;
        if (variable && Accept("bool")) return BoolType.Instance;
        if (variable && Accept("clock")) return ClockType.Instance;
        throw Error("Expected a type but found '" + Current.Text + "'.");
      }

      private void ParseProcessBody(Location location) {
        location.Invariant = new BooleanValue(true, Current.Location);
        if (Accept("invariant")) {
          Expect("(");
          inInvariant = true;
          location.Invariant = ParseExpression();
          inInvariant = false;
          Expect(")");
        }
        var edges = new List<Edge>();
        if (Accept("stop")) {
        } else if (Accept("alt")) {
          Expect("{");
          while (Accept("::")) edges.Add(ParseEdge());
          Expect("}");
        } else {
          edges.Add(ParseEdge());
        }
        location.Edges = edges.ToArray();
      }

      private Edge ParseEdge() {
        Expression guard = new BooleanValue(true, Current.Location);
        if (Accept("when")) {
          Expect("(");
          guard = ParseExpression();
          Expect(")");
        }
        string label = "tau";
        if (Current.IsName && tokens[position + 1].Text != "(") {
          Token action = ExpectName();
          if (!actions.Contains(action.Text)) throw new ParseException("Unknown action \"" + action.Text + "\".", action.Location);
          label = action.Text;
        }
        var destinations = new List<Destination>();
        if (Accept("palt")) {
          Expect("{");
          var weights = new List<Tuple<long, long>>();
          var parts = new List<Tuple<Assignment[], Location>>();
          while (Accept(":")) {
            // This stub accepts only a number literal as a palt weight, while Modest takes any
            // expression as a weight.
            if (!Current.IsNumber) throw Error("Expected a number as weight but found '" + Current.Text + "'.");
            weights.Add(Fraction(tokens[position++].Text));
            Expect(":");
            parts.Add(ParseDestination());
          }
          Expect("}");
          if (parts.Count == 0) throw Error("A palt needs at least one branch.");
          // the probability of a branch is its weight divided by the sum of the weights
          long denominator = weights.Aggregate(1L, (d, w) => d * w.Item2);
          long[] scaled = weights.Select(w => w.Item1 * (denominator / w.Item2)).ToArray();
          for (int i = 0; i < parts.Count; i++) destinations.Add(new Destination(new NumericValue(Reduce(scaled[i], scaled.Sum()), null), parts[i].Item1, parts[i].Item2));
        } else {
          var part = ParseDestination();
          destinations.Add(new Destination(new NumericValue(new Number(1, 1), null), part.Item1, part.Item2));
        }
        return new Edge(guard, label, destinations.ToArray());
      }

      private Tuple<Assignment[], Location> ParseDestination() {
        var assignments = new List<Assignment>();
        if (Accept("{=")) {
          do {
            VariableReference variable = ParseVariable();
            Expect("=");
            assignments.Add(new Assignment(variable, ParseAssignedValue()));
          } while (Accept(","));
          Expect("=}");
        }
        Accept(";");
        Token process = ExpectName();
        Location target;
        if (!locations.TryGetValue(process.Text, out target)) throw new ParseException("Unknown process \"" + process.Text + "\".", process.Location);
        Expect("(");
        Expect(")");
        return Tuple.Create(assignments.ToArray(), target);
      }

      private VariableReference ParseVariable() {
        Token name = ExpectName();
        object symbol;
        if (!symbols.TryGetValue(name.Text, out symbol) || !(symbol is VariableSymbol)) throw new ParseException("Unknown variable \"" + name.Text + "\".", name.Location);
        return new VariableReference((VariableSymbol)symbol, name.Location);
      }

      private Expression ParseAssignedValue() {
        Token start = Current;
        string name = null;
        if (Current.IsName && tokens[position + 1].Text == ":") {
          name = ExpectName().Text;
          Expect(":");
        }
        var distribution = distributions.FirstOrDefault(d => d.Name == Current.Text);
        if (distribution == null) {
          if (name != null) throw Error("Expected a distribution but found '" + Current.Text + "'.");
          return ParseExpression();
        }
        Token sample = tokens[position++];
        Expect("(");
        var arguments = new List<Expression> { ParseExpression() };
        while (Accept(",")) arguments.Add(ParseExpression());
        Expect(")");
        if (arguments.Count != distribution.ParameterCount) throw new ParseException(distribution.Name + " takes " + distribution.ParameterCount + " arguments.", sample.Location);
        Expression sampling = new SamplingExpression(new RandomVariableIdentity(distribution, arguments.ToArray()), sample.Location);
        return name == null ? sampling : new NamedExpression(name, sampling, start.Location);
      }

      private static Tuple<long, long> Fraction(string text) {
        int dot = text.IndexOf('.');
        if (dot < 0) return Tuple.Create(long.Parse(text), 1L);
        long denominator = (long)Math.Pow(10, text.Length - dot - 1);
        return Tuple.Create(long.Parse(text.Remove(dot, 1)), denominator);
      }

      private static Number Reduce(long numerator, long denominator) {
        long a = Math.Abs(numerator), b = denominator;
        while (b != 0) { long t = a % b; a = b; b = t; }
        return a == 0 ? new Number(0, 1) : new Number(numerator / a, denominator / a);
      }

      // expressions, from the loosest operator to the tightest
      private static readonly string[][] levels = {
        new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/" } };

      private Expression ParseExpression() { return ParseLevel(0); }

      private Expression ParseLevel(int level) {
        if (level == levels.Length) return ParseUnary();
        Expression left = ParseLevel(level + 1);
        while (levels[level].Any(At)) {
          Token op = tokens[position++];
          Expression right = ParseLevel(level + 1);
          left = Binary(op, left, right);
        }
        return left;
      }

      private static Expression Binary(Token op, Expression left, Expression right) {
        ILocation l = op.Location;
        switch (op.Text) {
          case "||": return new BooleanOr(left, right, l);
          case "&&": return new BooleanAnd(left, right, l);
          case "==": return new Equal(left, right, l);
          case "!=": return new NotEqual(left, right, l);
          case "<": return new LessThan(left, right, l);
          case "<=": return new LessEqual(left, right, l);
          case ">": return new GreaterThan(left, right, l);
          case ">=": return new GreaterEqual(left, right, l);
          case "+": return new Addition(left, right, l);
          case "-": return new Subtraction(left, right, l);
          case "*": return new Multiplication(left, right, l);
          default: return new Division(left, right, l);
        }
      }

      private Expression ParseUnary() {
        Token start = Current;
        if (Accept("!")) return new BooleanNot(ParseUnary(), start.Location);
        if (Accept("-")) return new UnaryMinus(ParseUnary(), start.Location);
        if (Accept("(")) {
          Expression inner = ParseExpression();
          Expect(")");
          return inner;
        }
        if (Current.IsNumber) {
          var fraction = Fraction(tokens[position++].Text);
          return new NumericValue(Reduce(fraction.Item1, fraction.Item2), start.Location);
        }
        if (Accept("true")) return new BooleanValue(true, start.Location);
        if (Accept("false")) return new BooleanValue(false, start.Location);
        Token name = ExpectName();
        if (name.Text == "der") {
          if (!inInvariant) throw new ParseException("der() is allowed in invariants only.", name.Location);
          Expect("(");
          VariableReference variable = ParseVariable();
          Expect(")");
          return new Derivative(variable, name.Location);
        }
        object symbol;
        if (!symbols.TryGetValue(name.Text, out symbol)) throw new ParseException("Unknown name \"" + name.Text + "\".", name.Location);
        if (symbol is ConstantSymbol) return new ConstantReference((ConstantSymbol)symbol, name.Location);
        return new VariableReference((VariableSymbol)symbol, name.Location);
      }
    }
  }
}
