/*
 * Flattens a tree, given a selector that returns each node's children, into one lazily expanded
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaVio {
  public static class Extensions {

    public static IEnumerable<T> FlattenTree<T>(this IEnumerable<T> devices, Func<T, IEnumerable<T>> selector) {
      T[] _devices = devices.ToArray();
      // Yields the given nodes first, then each node's subtree in turn. For example, roots A and
      // B, A's children A1 and A2, and A1's child X give A, B, A1, A2, X.
      return _devices.Concat(_devices.SelectMany(d => selector(d).FlattenTree(selector)));
    }

    public static IEnumerable<T> FlattenTree<T>(this T device, Func<T, IEnumerable<T>> selector) {
      T[] _devices = { device };
      return _devices.Concat(_devices.SelectMany(d => selector(d).FlattenTree(selector)));
    }
  }
}
