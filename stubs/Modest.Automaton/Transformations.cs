// Stand-in for the host framework's model transformations and restrictions, as prohver runs them.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using MathNet.Numerics.Distributions;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton {
  public static class AutomatonComponents {
    public static readonly Guid CompositionFlatteningConversion = new Guid("5B0D3C2E-8F7A-4E21-9C64-1D2A7B3E9F01");
    public static readonly Guid BoolToIntVariableConversion = new Guid("6C1E4D3F-907B-4F32-AD75-2E3B8C4FA012");
    public static readonly Guid NoRatesRestriction = new Guid("7D2F5E40-A18C-4043-BE86-3F4C9D50B123");
    public static readonly Guid NoInfiniteDistributionsRestriction = new Guid("8E306F51-B29D-4154-CF97-405DAE61C234");
    public static readonly Guid NoCompositeTypesRestriction = new Guid("9F417062-C3AE-4265-D0A8-516EBF72D345");
  }

  /// <summary>A component that maps a model to one or more models.</summary>
  public interface ITransformation : IComponent {
    IParameterObject GetDefaultParameters();

    /// <summary>The resulting models, or null after reporting why there are none.</summary>
    IModel[] Transform(IModel model, IParameterObject parameters, IErrorHandler errors);
  }

  /// <summary>Runs transformation components in order, each on every model the step before gave.</summary>
  public sealed class TransformationGraph {
    private readonly Guid[] ids;

    public TransformationGraph(params Guid[] ids) { this.ids = ids; }

    /// <summary>One parameter object per transformation, created once.</summary>
    public Func<Guid, IParameterObject> GetDefaultParameters() {
      var parameters = ids.Distinct().ToDictionary(id => id, id => ((ITransformation)Components.Instance.GetRequired(id)).GetDefaultParameters());
      return id => parameters[id];
    }

    public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors) {
      IModel[] models = { model };
      OperationState[] steps = operationState.Bind(ids.Length);
      for (int i = 0; i < ids.Length; i++) {
        var transformation = (ITransformation)Components.Instance.GetRequired(ids[i]);
        var results = new List<IModel>();
        foreach (IModel current in models) {
          IModel[] transformed = transformation.Transform(current, parameters(ids[i]), errors);
          if (transformed == null) return null;
          results.AddRange(transformed);
        }
        models = results.ToArray();
        steps[i].MarkCompleted();
      }
      return models;
    }
  }

  /// <summary>Settings of a transformation, set by name.</summary>
  public abstract class TransformationParameters : IParameterObject {
    public void SetValue(string name, object value) { GetType().GetProperty(name).SetValue(this, value, null); }
  }

  /// <summary>A transformation whose work the stand-in's models never need: it hands each model on.</summary>
  public abstract class HandOnTransformation : ITransformation {
    protected HandOnTransformation(Guid id, string name) {
      Id = id;
      Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }

    public IParameterObject GetDefaultParameters() { return null; }

    public IModel[] Transform(IModel model, IParameterObject parameters, IErrorHandler errors) { return new[] { model }; }
  }

  /// <summary>Hands the model on: the stand-in's networks hold one automaton, which is flat already.</summary>
  [Export(typeof(IComponent))]
  public sealed class CompositionFlatteningTransformation : HandOnTransformation {
    public CompositionFlatteningTransformation() : base(AutomatonComponents.CompositionFlatteningConversion, "composition flattening") { }
  }

  /// <summary>Hands the model on: a pass that the stand-in's models never need.</summary>
  [Export(typeof(IComponent))]
  public sealed class Pass420D1820 : HandOnTransformation {
    public Pass420D1820() : base(new Guid("420D1820-C184-4B9C-AD1C-FE9345479D28"), "pass 420D1820") { }
  }

  /// <summary>Hands the model on: a pass that the stand-in's models never need.</summary>
  [Export(typeof(IComponent))]
  public sealed class Pass938E85C2 : HandOnTransformation {
    public Pass938E85C2() : base(new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"), "pass 938E85C2") { }
  }

  /// <summary>Hands the model on: a pass that the stand-in's models never need.</summary>
  [Export(typeof(IComponent))]
  public sealed class Pass9DC5DBF0 : HandOnTransformation {
    public Pass9DC5DBF0() : base(new Guid("9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E"), "pass 9DC5DBF0") { }
  }

  /// <summary>Hands the model on: a pass that the stand-in's models never need.</summary>
  [Export(typeof(IComponent))]
  public sealed class Pass10D9051D : HandOnTransformation {
    public Pass10D9051D() : base(new Guid("10D9051D-FA26-468F-B138-60F26C729037"), "pass 10D9051D") { }
  }

  /// <summary>One model per experiment: each constant the experiment names set to its value, the experiment added to the tags.</summary>
  [Export(typeof(IComponent))]
  public sealed class ExperimentsTransformation : ITransformation {
    public sealed class Parameters : TransformationParameters {
      public IExperiment[] Experiments { get; set; }
    }

    public Guid Id { get { return new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278"); } }
    public string Name { get { return "experiments"; } }

    public IParameterObject GetDefaultParameters() { return new Parameters(); }

    public IModel[] Transform(IModel model, IParameterObject parameters, IErrorHandler errors) {
      var nshaModel = (NSHAModel)model;
      return ((Parameters)parameters).Experiments.Select(experiment => {
        var copier = new NetworkCopier();
        foreach (ConstantSymbol constant in nshaModel.AutomataNetwork.Constants.Where(c => experiment.Parameters.Contains(c.Name))) {
          object value = experiment[constant.Name].Value;
          copier.Symbols[constant] = new ConstantSymbol(constant.Name, constant.Type,
            new NumericValue(value is long ? new Number((long)value, 1) : new Number(Convert.ToDouble(value)), null));
        }
        return (IModel)nshaModel.Copy(copier, new object[] { experiment });
      }).ToArray();
    }
  }

  /// <summary>Bool variables become int variables: true and false become 1 and 0, a bool variable as a condition v == 1.</summary>
  [Export(typeof(IComponent))]
  public sealed class BoolToIntTransformation : ITransformation {
    public Guid Id { get { return AutomatonComponents.BoolToIntVariableConversion; } }
    public string Name { get { return "bool to int"; } }

    public IParameterObject GetDefaultParameters() { return null; }

    public IModel[] Transform(IModel model, IParameterObject parameters, IErrorHandler errors) {
      var nshaModel = (NSHAModel)model;
      var copier = new Copier();
      foreach (VariableSymbol variable in nshaModel.AutomataNetwork.GlobalVariables.Where(v => v.Type is BoolType))
        copier.Symbols[variable] = new VariableSymbol(variable.Name, IntType.Instance, variable.Tag);
      return new IModel[] { nshaModel.Copy(copier, new object[0]) };
    }

    private sealed class Copier : NetworkCopier {
      protected override Expression Replace(Expression expression) {
        if (expression is BooleanAnd || expression is BooleanOr) {
          var op = (BinaryOperator)expression;
          return expression is BooleanAnd ? (Expression)new BooleanAnd(Condition(op.Left), Condition(op.Right), op.Location)
            : new BooleanOr(Condition(op.Left), Condition(op.Right), op.Location);
        }
        if (expression is BooleanNot) return new BooleanNot(Condition(((BooleanNot)expression).Expression), expression.Location);
        return base.Replace(expression);
      }

      public override Expression Condition(Expression expression) {
        var variable = expression as VariableReference;
        if (variable == null || !(variable.Variable.Type is BoolType)) return Expression(expression);
        return new Equal(Expression(expression), new NumericValue(new Number(1, 1), expression.Location), expression.Location);
      }

      public override Expression Value(VariableSymbol variable, Expression expression) {
        var value = expression as BooleanValue;
        if (value == null || !(variable.Type is BoolType)) return Expression(expression);
        return new NumericValue(new Number(value.Value ? 1 : 0, 1), expression.Location);
      }
    }
  }

  /// <summary>
  /// Each assignment x = S of a sampling of infinite support becomes one destination per interval
  /// given for its name: probability p * mass, and x = any value in the interval.
  /// </summary>
  [Export(typeof(IComponent))]
  public sealed class IntervalAbstractionTransformation : ITransformation {
    public sealed class Parameters : TransformationParameters {
      public bool UseIntervals { get; set; }
      public IDictionary<string, Interval<double>[]> Intervals { get; set; }
    }

    public Guid Id { get { return new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4"); } }
    public string Name { get { return "interval abstraction"; } }

    public IParameterObject GetDefaultParameters() { return new Parameters(); }

    public IModel[] Transform(IModel model, IParameterObject parameters, IErrorHandler errors) {
      var typed = (Parameters)parameters;
      if (!typed.UseIntervals) return new[] { model };
      var copier = new Copier(typed.Intervals ?? new Dictionary<string, Interval<double>[]>(), errors);
      IModel result = ((NSHAModel)model).Copy(copier, new object[0]);
      return copier.Failed ? null : new[] { result };
    }

    private sealed class Copier : NetworkCopier {
      private readonly IDictionary<string, Interval<double>[]> intervals;
      private readonly IErrorHandler errors;

      public Copier(IDictionary<string, Interval<double>[]> intervals, IErrorHandler errors) {
        this.intervals = intervals;
        this.errors = errors;
      }

      public bool Failed { get; private set; }

      public override IEnumerable<Destination> Destinations(Destination destination, Location target) {
        var results = new List<Tuple<Expression, Assignment[]>> { Tuple.Create(Expression(destination.Probability), new Assignment[0]) };
        foreach (Assignment assignment in destination.Assignments) {
          var named = assignment.Right as NamedExpression;
          var sampling = (named != null ? named.Expression : assignment.Right) as SamplingExpression;
          if (sampling == null || sampling.RandomVariable.Distribution.IsFiniteSupport) {
            results = results.Select(r => Tuple.Create(r.Item1, r.Item2.Concat(new[] { Assignment(assignment) }).ToArray())).ToList();
            continue;
          }
          string name = named != null ? named.Name : sampling.RandomVariable.Distribution.Name;
          Interval<double>[] parts;
          if (!intervals.TryGetValue(name, out parts)) {
            errors.Add(new Error("Interval abstraction", "No intervals are given for the sampling expression \"" + name + "\".", Severity.Error, sampling.Location, Guid.Empty));
            Failed = true;
            continue;
          }
          var left = (VariableReference)Expression(assignment.Left);
          double[] arguments = sampling.RandomVariable.Arguments.Select(a => Evaluate(Expression(a))).ToArray();
          results = results.SelectMany(r => parts.Select(part => {
            var bound = new VariableReference(new VariableSymbol(name, RealType.Instance, VariableSymbolTag.Discrete), sampling.Location);
            Expression value = new Nondeterministic(bound, Bounds(bound, part), sampling.Location);
            if (named != null) value = new NamedExpression(name, value, named.Location);
            double mass = Mass(sampling.RandomVariable.Distribution, arguments, part);
            Expression probability = r.Item1 is NumericValue ? new NumericValue(new Number(((NumericValue)r.Item1).Value.Value * mass), r.Item1.Location)
              : (Expression)new Multiplication(r.Item1, new NumericValue(new Number(mass), null), r.Item1.Location);
            return Tuple.Create(probability, r.Item2.Concat(new[] { new Assignment(left, value) }).ToArray());
          })).ToList();
        }
        return results.Select(r => new Destination(r.Item1, r.Item2, target));
      }

      private static Expression Bounds(VariableReference v, Interval<double> part) {
        Expression lower = double.IsNegativeInfinity(part.Lower) ? null : part.LowerClosed
          ? (Expression)new GreaterEqual(v, new NumericValue(new Number(part.Lower), null), null) : new GreaterThan(v, new NumericValue(new Number(part.Lower), null), null);
        Expression upper = double.IsPositiveInfinity(part.Upper) ? null : part.UpperClosed
          ? (Expression)new LessEqual(v, new NumericValue(new Number(part.Upper), null), null) : new LessThan(v, new NumericValue(new Number(part.Upper), null), null);
        if (lower != null && upper != null) return new BooleanAnd(lower, upper, null);
        return lower ?? upper ?? new BooleanValue(true, null);
      }

      private static double Mass(ProbabilityDistributionSymbol distribution, double[] arguments, Interval<double> part) {
        Func<double, double> cdf;
        if (distribution == ProbabilityDistributionSymbol.Uniform) cdf = new ContinuousUniform(arguments[0], arguments[1]).CumulativeDistribution;
        else if (distribution == ProbabilityDistributionSymbol.Exponential) cdf = new Exponential(arguments[0]).CumulativeDistribution;
        else cdf = new Normal(arguments[0], arguments[1]).CumulativeDistribution;
        return cdf(part.Upper) - cdf(part.Lower);
      }

      /// <summary>The value of a distribution's argument: numbers and constants with their operators.</summary>
      private static double Evaluate(Expression expression) {
        if (expression is NumericValue) return ((NumericValue)expression).Value.Value;
        if (expression is ConstantReference) return Evaluate(((ConstantReference)expression).Constant.Value);
        if (expression is UnaryMinus) return -Evaluate(((UnaryMinus)expression).Expression);
        var op = (BinaryOperator)expression;
        double left = Evaluate(op.Left), right = Evaluate(op.Right);
        if (op is Addition) return left + right;
        if (op is Subtraction) return left - right;
        if (op is Multiplication) return left * right;
        return left / right;
      }
    }
  }

  /// <summary>A restriction that the stand-in's models always keep: they have neither rates nor composite types.</summary>
  public abstract class KeptRestriction : IRestriction {
    protected KeptRestriction(Guid id, string name) {
      Id = id;
      Name = name;
    }

    public Guid Id { get; }
    public string Name { get; }

    public bool Check(IModel model, IErrorHandler errors) { return true; }
  }

  [Export(typeof(IComponent))]
  public sealed class NoRatesRestriction : KeptRestriction {
    public NoRatesRestriction() : base(AutomatonComponents.NoRatesRestriction, "no rates") { }
  }

  [Export(typeof(IComponent))]
  public sealed class NoCompositeTypesRestriction : KeptRestriction {
    public NoCompositeTypesRestriction() : base(AutomatonComponents.NoCompositeTypesRestriction, "no composite types") { }
  }

  /// <summary>No sampling of infinite support may be left in the model.</summary>
  [Export(typeof(IComponent))]
  public sealed class NoInfiniteDistributionsRestriction : AutomatonVisitor<NoInfiniteDistributionsRestriction.State>, IRestriction {
    public sealed class State : AutomatonVisitorState {
      public IErrorHandler Errors { get; set; }
      public bool Ok { get; set; }
    }

    public Guid Id { get { return AutomatonComponents.NoInfiniteDistributionsRestriction; } }
    public string Name { get { return "no infinite distributions"; } }

    public bool Check(IModel model, IErrorHandler errors) {
      var state = new State { Errors = errors, Ok = true };
      VisitNetwork(((NSHAModel)model).AutomataNetwork, state);
      return state.Ok;
    }

    protected override void VisitAssignment(Assignment assignment, State state) {
      foreach (SamplingExpression sampling in assignment.Right.Descendants.OfType<SamplingExpression>().Where(s => !s.RandomVariable.Distribution.IsFiniteSupport)) {
        state.Errors.Add(new Error("Unsupported", "Sampling from the distribution " + sampling.RandomVariable.Distribution.Name + " of infinite support is not supported.", Severity.Error, sampling.Location, Id));
        state.Ok = false;
      }
    }
  }
}
