// Stand-in for the host framework's automaton model: networks of one automaton, their copies and a visitor.
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Automaton.Composition;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton.Composition {
  public sealed class AutomataComposition {
    public AutomataComposition(Automaton[] elements) { Elements = elements; }

    public Automaton[] Elements { get; }
  }
}

namespace Modest.Automaton {
  public sealed class Location {
    public Location(string name) { Name = name; }

    public string Name { get; }
    public Expression Invariant { get; set; }
    public Edge[] Edges { get; set; }

    public override string ToString() { return Name; }
  }

  public sealed class Edge {
    public Edge(Expression guard, string label, Destination[] targets) {
      Guard = guard;
      Label = label;
      Targets = targets;
    }

    public Expression Guard { get; }
    /// <summary>The action; "tau" when the edge names none.</summary>
    public string Label { get; }
    public Destination[] Targets { get; }
  }

  public sealed class Destination {
    public Destination(Expression probability, Assignment[] assignments, Location targetNode) {
      Probability = probability;
      Assignments = assignments;
      TargetNode = targetNode;
    }

    public Expression Probability { get; }
    public Assignment[] Assignments { get; }
    public Location TargetNode { get; }
  }

  public sealed class Assignment {
    public Assignment(Expression left, Expression right) {
      Left = left;
      Right = right;
    }

    public Expression Left { get; }
    public Expression Right { get; }
  }

  public sealed class Automaton {
    public Automaton(string name, Location[] locations, Location initialLocation) {
      Name = name;
      Locations = locations;
      InitialLocation = initialLocation;
    }

    public string Name { get; }
    public Location[] Locations { get; }
    public Location InitialLocation { get; }
    /// <summary>Local variables: none, the network holds every variable as a global.</summary>
    public VariableSymbol[] Variables { get { return new VariableSymbol[0]; } }
    public Expression[] InitialValues { get { return new Expression[0]; } }
  }

  public sealed class AutomataNetwork {
    public AutomataNetwork(ConstantSymbol[] constants, VariableSymbol[] globalVariables, Expression[] initialValues, AutomataComposition automataComposition, ILocation location) {
      Constants = constants;
      GlobalVariables = globalVariables;
      InitialValues = initialValues;
      AutomataComposition = automataComposition;
      Location = location;
    }

    public ConstantSymbol[] Constants { get; }
    public VariableSymbol[] GlobalVariables { get; }
    public Expression[] InitialValues { get; }
    public AutomataComposition AutomataComposition { get; }
    public ILocation Location { get; }

    /// <summary>A copy made by the copier: every constant is copied, and references to replaced symbols are rewritten.</summary>
    public AutomataNetwork Copy(NetworkCopier copier) {
      foreach (ConstantSymbol constant in Constants.Where(c => !copier.Symbols.ContainsKey(c)))
        copier.Symbols[constant] = new ConstantSymbol(constant.Name, constant.Type, null);
      var constants = Constants.Select(c => (ConstantSymbol)copier.Symbols[c]).ToArray();
      for (int i = 0; i < constants.Length; i++) {
        if (constants[i].Value == null) constants[i].Value = copier.Expression(Constants[i].Value);
      }
      object symbol;
      var variables = GlobalVariables.Select(v => copier.Symbols.TryGetValue(v, out symbol) ? (VariableSymbol)symbol : v).ToArray();
      var initialValues = GlobalVariables.Select((v, i) => copier.Value(v, InitialValues[i])).ToArray();
      var automata = AutomataComposition.Elements.Select(automaton => {
        var locations = automaton.Locations.ToDictionary(l => l, l => new Location(l.Name));
        foreach (Location location in automaton.Locations) {
          locations[location].Invariant = copier.Condition(location.Invariant);
          locations[location].Edges = location.Edges.Select(e => new Edge(copier.Condition(e.Guard), e.Label,
            e.Targets.SelectMany(d => copier.Destinations(d, locations[d.TargetNode])).ToArray())).ToArray();
        }
        return new Automaton(automaton.Name, automaton.Locations.Select(l => locations[l]).ToArray(), locations[automaton.InitialLocation]);
      }).ToArray();
      return new AutomataNetwork(constants, variables, initialValues, new AutomataComposition(automata), Location);
    }
  }

  /// <summary>
  /// Says how a network is copied: Symbols maps replaced symbols to their replacements, and the
  /// virtual members map each kind of expression of the network.
  /// </summary>
  public class NetworkCopier {
    public Dictionary<object, object> Symbols { get; } = new Dictionary<object, object>();

    public Expression Expression(Expression expression) {
      return expression == null ? null : expression.Rewrite(Replace);
    }

    /// <summary>The replacement of an expression, or null to rewrite below it.</summary>
    protected virtual Expression Replace(Expression expression) {
      object symbol;
      var variable = expression as VariableReference;
      if (variable != null && Symbols.TryGetValue(variable.Variable, out symbol)) return new VariableReference((VariableSymbol)symbol, expression.Location);
      var constant = expression as ConstantReference;
      if (constant != null && Symbols.TryGetValue(constant.Constant, out symbol)) return new ConstantReference((ConstantSymbol)symbol, expression.Location);
      return null;
    }

    /// <summary>A guard, an invariant or a property's goal.</summary>
    public virtual Expression Condition(Expression expression) { return Expression(expression); }

    /// <summary>A value that the (original) variable takes: initially or by an assignment.</summary>
    public virtual Expression Value(VariableSymbol variable, Expression expression) { return Expression(expression); }

    public virtual IEnumerable<Destination> Destinations(Destination destination, Location target) {
      yield return new Destination(Expression(destination.Probability), destination.Assignments.Select(Assignment).ToArray(), target);
    }

    protected Assignment Assignment(Assignment assignment) {
      return new Assignment(Expression(assignment.Left), Value(((VariableReference)assignment.Left).Variable, assignment.Right));
    }

    public Property Property(Property property) {
      var query = property.Expression as ReachabilityQuery;
      if (query == null) return new Property(property.Name, Expression(property.Expression));
      return new Property(property.Name, new ReachabilityQuery(Condition(query.Goal),
        query.Bounds.Select(b => new PropertyBound(Expression(b.BoundValue))).ToArray(), query.Location));
    }
  }

  /// <summary>A stochastic hybrid automaton model: the network, its properties and its tags.</summary>
  public sealed class NSHAModel : IModel {
    public NSHAModel(string originalDocument, AutomataNetwork automataNetwork, Property[] properties, IEnumerable<object> tags) {
      OriginalDocument = originalDocument;
      AutomataNetwork = automataNetwork;
      Properties = properties;
      Tags = tags.ToArray();
    }

    public string OriginalDocument { get; }
    public AutomataNetwork AutomataNetwork { get; }
    public Property[] Properties { get; }
    public IEnumerable<object> Tags { get; }

    /// <summary>The open constants, as required experiment parameters.</summary>
    public IExperimentParameter[] Parameters {
      get {
        return AutomataNetwork.Constants.Where(c => c.Value == null)
          .Select(c => new ExperimentParameter(c.Name, c.Type is IntType ? TypeInfo.LongInteger : TypeInfo.Double, null, true)).ToArray();
      }
    }

    public NSHAModel Copy(NetworkCopier copier, IEnumerable<object> newTags) {
      return new NSHAModel(OriginalDocument, AutomataNetwork.Copy(copier), Properties.Select(copier.Property).ToArray(), Tags.Concat(newTags));
    }

    /// <summary>Whether each experiment gives every open constant a value; reports each one left out.</summary>
    public bool CheckExperiments(IEnumerable<IExperiment> experiments, LocationErrorHandler errors) {
      bool ok = true;
      foreach (IExperiment experiment in experiments) {
        foreach (IExperimentParameter parameter in Parameters.Where(p => !experiment.Parameters.Contains(p.Name))) {
          errors("Invalid experiment", "No value given for the parameter \"" + parameter.Name + "\".", Severity.Error);
          ok = false;
        }
      }
      return ok;
    }
  }

  public class AutomatonVisitorState { }

  /// <summary>Walks a network; VisitAssignment is called for every assignment of every edge.</summary>
  public abstract class AutomatonVisitor<TState> where TState : AutomatonVisitorState {
    protected void VisitNetwork(AutomataNetwork network, TState state) {
      foreach (Automaton automaton in network.AutomataComposition.Elements)
        foreach (Location location in automaton.Locations)
          foreach (Edge edge in location.Edges)
            foreach (Destination destination in edge.Targets)
              foreach (Assignment assignment in destination.Assignments) VisitAssignment(assignment, state);
    }

    protected virtual void VisitAssignment(Assignment assignment, TState state) { }
  }
}
