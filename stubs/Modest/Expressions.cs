// Stand-in for the host framework's expressions, symbols and properties, as the .modest reader builds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Modest.Modularity;

namespace Modest.Expressions {
  public abstract class Expression {
    protected Expression(ILocation location) { Location = location; }

    public ILocation Location { get; }

    public virtual IEnumerable<Expression> Children { get { return Enumerable.Empty<Expression>(); } }

    /// <summary>The expression itself, then every expression below it.</summary>
    public IEnumerable<Expression> Descendants {
      get {
        yield return this;
        foreach (Expression child in Children)
          foreach (Expression descendant in child.Descendants) yield return descendant;
      }
    }

    /// <summary>The same kind of expression over other children.</summary>
    protected virtual Expression WithChildren(Expression[] children) {
      return (Expression)Activator.CreateInstance(GetType(), children.Cast<object>().Concat(new object[] { Location }).ToArray());
    }

    /// <summary>
    /// A copy in which each expression for which replace gives a result is replaced by it; below
    /// the others, the children are rewritten. Unchanged parts are shared.
    /// </summary>
    public Expression Rewrite(Func<Expression, Expression> replace) {
      Expression replaced = replace(this);
      if (replaced != null) return replaced;
      var children = Children.ToArray();
      var rewritten = children.Select(child => child.Rewrite(replace)).ToArray();
      return rewritten.SequenceEqual(children) ? this : WithChildren(rewritten);
    }
  }

  public sealed class BooleanValue : Expression {
    public BooleanValue(bool value, ILocation location) : base(location) { Value = value; }

    public bool Value { get; }

    public override string ToString() { return Value ? "true" : "false"; }
  }

  /// <summary>A number: a precise fraction (literals such as 0.9 are 9/10), or a double.</summary>
  public sealed class Number {
    public Number(long numerator, long denominator) {
      IsPrecise = true;
      Numerator = numerator;
      Denominator = denominator;
      Value = (double)numerator / denominator;
    }

    public Number(double value) { Value = value; }

    public bool IsPrecise { get; }
    public long Numerator { get; }
    public long Denominator { get; }
    public double Value { get; }
  }

  public sealed class NumericValue : Expression {
    public NumericValue(Number value, ILocation location) : base(location) { Value = value; }

    public Number Value { get; }

    public override string ToString() {
      return Value.IsPrecise && Value.Denominator == 1 ? Value.Numerator.ToString(CultureInfo.InvariantCulture) : Value.Value.ToString(CultureInfo.InvariantCulture);
    }
  }

  public abstract class DataType { }

  public sealed class IntType : DataType { public static readonly IntType Instance = new IntType(); }

  public sealed class RealType : DataType { public static readonly RealType Instance = new RealType(); }

  public sealed class BoolType : DataType { public static readonly BoolType Instance = new BoolType(); }

  public sealed class ClockType : DataType { public static readonly ClockType Instance = new ClockType(); }

  /// <summary>Clock: a clock; Discrete: changed only by assignments; Constant: a real variable whose rate der() sets.</summary>
  public enum VariableSymbolTag { Clock, Discrete, Constant }

  public sealed class VariableSymbol {
    public static readonly VariableSymbol GlobalTime = new VariableSymbol("GLOBAL_TIME", ClockType.Instance, VariableSymbolTag.Clock);

    public VariableSymbol(string name, DataType type, VariableSymbolTag tag) {
      Name = name;
      Type = type;
      Tag = tag;
    }

    public string Name { get; }
    public DataType Type { get; }
    public VariableSymbolTag Tag { get; }

    public override string ToString() { return Name; }
  }

  public sealed class ConstantSymbol {
    /// <summary>A constant; a null value leaves it open, to be set by an experiment.</summary>
    public ConstantSymbol(string name, DataType type, Expression value) {
      Name = name;
      Type = type;
      Value = value;
    }

    public string Name { get; }
    public DataType Type { get; }
    public Expression Value { get; set; }

    public override string ToString() { return Name; }
  }

  public sealed class VariableReference : Expression {
    public VariableReference(VariableSymbol variable, ILocation location) : base(location) { Variable = variable; }

    public VariableSymbol Variable { get; }

    public override string ToString() { return Variable.Name; }
  }

  public sealed class ConstantReference : Expression {
    public ConstantReference(ConstantSymbol constant, ILocation location) : base(location) { Constant = constant; }

    public ConstantSymbol Constant { get; }

    public override string ToString() { return Constant.Name; }
  }

  /// <summary>The rate der(x) of a variable, in invariants.</summary>
  public sealed class Derivative : Expression {
    public Derivative(VariableReference variable, ILocation location) : base(location) { Variable = variable; }

    public VariableReference Variable { get; }

    public override IEnumerable<Expression> Children { get { yield return Variable; } }

    public override string ToString() { return "der(" + Variable + ")"; }
  }

  public abstract class UnaryOperator : Expression {
    protected UnaryOperator(Expression expression, ILocation location) : base(location) { Expression = expression; }

    public Expression Expression { get; }

    public override IEnumerable<Expression> Children { get { yield return Expression; } }
  }

  public sealed class BooleanNot : UnaryOperator {
    public BooleanNot(Expression expression, ILocation location) : base(expression, location) { }

    public override string ToString() { return "!"; }
  }

  public sealed class UnaryMinus : UnaryOperator {
    public UnaryMinus(Expression expression, ILocation location) : base(expression, location) { }

    public override string ToString() { return "-"; }
  }

  /// <summary>A binary operator; ToString gives the operator as PHAVer writes it.</summary>
  public abstract class BinaryOperator : Expression {
    private readonly string symbol;

    protected BinaryOperator(Expression left, Expression right, ILocation location, string symbol) : base(location) {
      Left = left;
      Right = right;
      this.symbol = symbol;
    }

    public Expression Left { get; }
    public Expression Right { get; }

    public override IEnumerable<Expression> Children { get { yield return Left; yield return Right; } }

    public override string ToString() { return symbol; }
  }

  public sealed class BooleanAnd : BinaryOperator { public BooleanAnd(Expression left, Expression right, ILocation location) : base(left, right, location, "&&") { } }

  public sealed class BooleanOr : BinaryOperator { public BooleanOr(Expression left, Expression right, ILocation location) : base(left, right, location, "||") { } }

  public sealed class Equal : BinaryOperator { public Equal(Expression left, Expression right, ILocation location) : base(left, right, location, "==") { } }

  public sealed class NotEqual : BinaryOperator { public NotEqual(Expression left, Expression right, ILocation location) : base(left, right, location, "!=") { } }

  public sealed class LessThan : BinaryOperator { public LessThan(Expression left, Expression right, ILocation location) : base(left, right, location, "<") { } }

  public sealed class LessEqual : BinaryOperator { public LessEqual(Expression left, Expression right, ILocation location) : base(left, right, location, "<=") { } }

  public sealed class GreaterThan : BinaryOperator { public GreaterThan(Expression left, Expression right, ILocation location) : base(left, right, location, ">") { } }

  public sealed class GreaterEqual : BinaryOperator { public GreaterEqual(Expression left, Expression right, ILocation location) : base(left, right, location, ">=") { } }

  public sealed class Addition : BinaryOperator { public Addition(Expression left, Expression right, ILocation location) : base(left, right, location, "+") { } }

  public sealed class Subtraction : BinaryOperator { public Subtraction(Expression left, Expression right, ILocation location) : base(left, right, location, "-") { } }

  public sealed class Multiplication : BinaryOperator { public Multiplication(Expression left, Expression right, ILocation location) : base(left, right, location, "*") { } }

  public sealed class Division : BinaryOperator { public Division(Expression left, Expression right, ILocation location) : base(left, right, location, "/") { } }

  public sealed class Modulo : BinaryOperator { public Modulo(Expression left, Expression right, ILocation location) : base(left, right, location, "%") { } }

  /// <summary>"Name: expression", as in y = Speed: Uniform(0, 2).</summary>
  public sealed class NamedExpression : Expression {
    public NamedExpression(string name, Expression expression, ILocation location) : base(location) {
      Name = name;
      Expression = expression;
    }

    public string Name { get; }
    public Expression Expression { get; }

    public override IEnumerable<Expression> Children { get { yield return Expression; } }

    protected override Expression WithChildren(Expression[] children) { return new NamedExpression(Name, children[0], Location); }
  }

  public sealed class ProbabilityDistributionSymbol {
    public static readonly ProbabilityDistributionSymbol Uniform = new ProbabilityDistributionSymbol("Uniform", 2);
    public static readonly ProbabilityDistributionSymbol Exponential = new ProbabilityDistributionSymbol("Exponential", 1);
    public static readonly ProbabilityDistributionSymbol Normal = new ProbabilityDistributionSymbol("Normal", 2);

    private ProbabilityDistributionSymbol(string name, int parameterCount) {
      Name = name;
      ParameterCount = parameterCount;
    }

    public string Name { get; }
    public int ParameterCount { get; }

    /// <summary>False for these continuous distributions, which have infinitely many outcomes.</summary>
    public bool IsFiniteSupport { get { return false; } }
  }

  /// <summary>One random variable: each sampling in a model is its own.</summary>
  public sealed class RandomVariableIdentity {
    public RandomVariableIdentity(ProbabilityDistributionSymbol distribution, Expression[] arguments) {
      Distribution = distribution;
      Arguments = arguments;
    }

    public ProbabilityDistributionSymbol Distribution { get; }
    public Expression[] Arguments { get; }
  }

  public sealed class SamplingExpression : Expression {
    public SamplingExpression(RandomVariableIdentity randomVariable, ILocation location) : base(location) { RandomVariable = randomVariable; }

    public RandomVariableIdentity RandomVariable { get; }

    public override IEnumerable<Expression> Children { get { return RandomVariable.Arguments; } }

    protected override Expression WithChildren(Expression[] children) {
      return new SamplingExpression(new RandomVariableIdentity(RandomVariable.Distribution, children), Location);
    }
  }

  /// <summary>Any value of Variable that satisfies Constraint.</summary>
  public sealed class Nondeterministic : Expression {
    public Nondeterministic(VariableReference variable, Expression constraint, ILocation location) : base(location) {
      Variable = variable;
      Constraint = constraint;
    }

    public VariableReference Variable { get; }
    public Expression Constraint { get; }

    public override IEnumerable<Expression> Children { get { yield return Variable; yield return Constraint; } }
  }

  // Kinds of expression that the .modest subset does not have; PhaverOutput names them.
  public sealed class ArrayAccess : Expression { private ArrayAccess() : base(null) { } }

  public sealed class ArrayValue : Expression { private ArrayValue() : base(null) { } }

  public sealed class IntegerCast : Expression { private IntegerCast() : base(null) { } }

  public sealed class Choice : Expression {
    private Choice() : base(null) { }

    public Expression Condition { get { return null; } }
  }

  public sealed class EmptyOption : Expression { private EmptyOption() : base(null) { } }

  public sealed class FunctionCall : Expression { private FunctionCall() : base(null) { } }

  public sealed class OptionAccess : Expression { private OptionAccess() : base(null) { } }

  public sealed class StructureAccess : Expression { private StructureAccess() : base(null) { } }

  public sealed class StructureValue : Expression { private StructureValue() : base(null) { } }

  public sealed class Property {
    public Property(string name, Expression expression) {
      Name = name;
      Expression = expression;
    }

    public string Name { get; }
    public Expression Expression { get; }
  }

  /// <summary>A time bound of a query, as in [T &lt;= TIME_BOUND].</summary>
  public sealed class PropertyBound {
    public PropertyBound(Expression boundValue) { BoundValue = boundValue; }

    public Expression BoundValue { get; }
  }

  public abstract class ReachabilityProperty : Expression {
    protected ReachabilityProperty(ILocation location) : base(location) { }
  }

  /// <summary>Pmax(&lt;&gt; [T &lt;= bound] goal): the maximal probability of reaching the goal within the bounds.</summary>
  public sealed class ReachabilityQuery : ReachabilityProperty {
    public ReachabilityQuery(Expression goal, PropertyBound[] bounds, ILocation location) : base(location) {
      Goal = goal;
      Bounds = bounds;
    }

    public Expression Goal { get; }
    public PropertyBound[] Bounds { get; }

    public override IEnumerable<Expression> Children { get { return new[] { Goal }.Concat(Bounds.Select(b => b.BoundValue)); } }

    protected override Expression WithChildren(Expression[] children) {
      return new ReachabilityQuery(children[0], children.Skip(1).Select(b => new PropertyBound(b)).ToArray(), Location);
    }
  }

  public static class ReachabilityPropertyClassification {
    /// <summary>Whether the property asks for a reachability probability; other properties are reported.</summary>
    public static bool IsReachabilityProperty(Property property, out ReachabilityProperty reachabilityProperty, ComponentErrorHandler errors) {
      reachabilityProperty = property.Expression as ReachabilityProperty;
      if (reachabilityProperty == null)
        errors(string.Empty, "Property \"" + property.Name + "\" is no reachability property and is left out.", Severity.Warning, property.Expression.Location);
      return reachabilityProperty != null;
    }
  }
}
