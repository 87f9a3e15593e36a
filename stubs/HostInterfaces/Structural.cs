// Stand-in for the host program's contract assemblies, not the host itself: the equality and
// stable-hash helpers shared by the record types of AddOn.Interfaces.V1, Addon.Interfaces.V2-V4
// and IReaverAdapter.V1-V3.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace HostInterfaces
{
    /// <summary>
    /// Equality and hashing helpers for the record-shaped classes. The string hash is FNV-1a over
    /// the UTF-16 code units, so it is the same in every process (string.GetHashCode is not).
    /// </summary>
    internal static class Structural
    {
        internal const int Seed = unchecked((int)2166136261);

        internal static int Add(int hash, int value)
        {
            return unchecked((hash ^ value) * 16777619);
        }

        internal static int Combine(params int[] hashes)
        {
            int hash = Seed;
            foreach (int value in hashes) {
                hash = Add(hash, value);
            }
            return hash;
        }

        internal static int Of(string text)
        {
            if (text == null) {
                return 0;
            }
            int hash = Seed;
            foreach (char c in text) {
                hash = Add(hash, c);
            }
            return hash;
        }

        internal static int Of<T>(IEnumerable<T> items, Func<T, int> itemHash)
        {
            if (items == null) {
                return 0;
            }
            int hash = Seed;
            foreach (T item in items) {
                hash = Add(hash, item == null ? 0 : itemHash(item));
            }
            return hash;
        }

        internal static int Of(IEqualityComparer comp, object value)
        {
            return value == null ? 0 : comp.GetHashCode(value);
        }

        internal static bool SameItems<T>(IEnumerable<T> a, IEnumerable<T> b)
        {
            return ReferenceEquals(a, b) || (a != null && b != null && a.SequenceEqual(b));
        }
    }
}
