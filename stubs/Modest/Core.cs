// Stand-in for the host framework: components, pairs and the collection helpers that prohver calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Modest {
  /// <summary>
  /// A part of the program that is found by its identifier (see Modest.Modularity.Components).
  /// </summary>
  public interface IComponent {
    Guid Id { get; }
    string Name { get; }
  }

  public sealed class Pair<T1, T2> {
    public Pair(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
    public T1 Item1 { get; }
    public T2 Item2 { get; }
  }

  public static class Pair {
    public static Pair<T1, T2> Create<T1, T2>(T1 item1, T2 item2) { return new Pair<T1, T2>(item1, item2); }
  }

  public static class CollectionExtensions {
    public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> items) {
      foreach (var item in items) collection.Add(item);
    }

    public static TResult[] SelectArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) {
      return items.Select(selector).ToArray();
    }

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class {
      return items.Where(item => item != null);
    }
  }
}
