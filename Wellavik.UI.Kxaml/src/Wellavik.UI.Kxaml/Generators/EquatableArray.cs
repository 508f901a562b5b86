/*
 * Wraps an array so that two instances compare and hash by their element values instead of by
 * reference, and treats a null array as empty in the count, indexer, equality, hashing and
 * enumeration.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Wellavik.UI.Kxaml;

/// <summary>Ein Feld, das nach seinen Werten verglichen wird; ein fehlendes Feld gilt als leer.</summary>
internal readonly struct EquatableArray<T> : IEquatable<EquatableArray<T>>, IEnumerable<T> where T : IEquatable<T>
{
  /// <summary>
  /// This is null in a default-constructed struct, so every member substitutes an empty array
  /// before using it.
  /// </summary>
  private readonly T[] _werte;

  public EquatableArray(T[] werte) { _werte = werte; }

  public static EquatableArray<T> Leer => new EquatableArray<T>(Array.Empty<T>());

  public int Count => _werte?.Length ?? 0;

  public T this[int index] => (_werte ?? Array.Empty<T>())[index];

  public bool Equals(EquatableArray<T> other)
  {
    var a = _werte ?? Array.Empty<T>();
    var b = other._werte ?? Array.Empty<T>();
    // The lengths are checked first so the loop can index both arrays safely.
    if (a.Length != b.Length) return false;
    for (var i = 0; i < a.Length; i++)
      if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) return false;
    return true;
  }

  public override bool Equals(object obj) => obj is EquatableArray<T> a && Equals(a);

  public override int GetHashCode()
  {
    var h = 17;
    // The hash depends on element order and null elements add 0; for hashes 1 and 2 the result is
    // (17*31+1)*31+2 = 16370.
    foreach (var w in _werte ?? Array.Empty<T>()) h = h * 31 + (w != null ? w.GetHashCode() : 0);
    return h;
  }

  public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_werte ?? Array.Empty<T>())).GetEnumerator();

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

  public static bool operator ==(EquatableArray<T> a, EquatableArray<T> b) => a.Equals(b);

  public static bool operator !=(EquatableArray<T> a, EquatableArray<T> b) => !a.Equals(b);
}
