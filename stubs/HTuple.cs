// Stand-in for HALCON's HalconDotNet.HTuple and HDevDisposeHelper (the native library is not
// available here): a tuple of numbers and strings, computing in managed code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
    [Serializable]
    public class HTuple : IDisposable
    {
        // Each value is a long, a double or a string.
        private List<object> v = new List<object>();

        public HTuple() { }
        public HTuple(int value) { v.Add((long)value); }
        public HTuple(long value) { v.Add(value); }
        public HTuple(double value) { v.Add(value); }
        public HTuple(string value) { v.Add(value); }
        internal HTuple(IEnumerable<object> values) { v.AddRange(values); }

        public static implicit operator HTuple(int value) => new HTuple(value);
        public static implicit operator HTuple(long value) => new HTuple(value);
        public static implicit operator HTuple(double value) => new HTuple(value);
        public static implicit operator HTuple(string value) => new HTuple(value);
        public static implicit operator double(HTuple t) => t.D;
        public static implicit operator int(HTuple t) => t.I;

        public int Length => v.Count;
        public int I => Convert.ToInt32(v[0]);
        public double D => Convert.ToDouble(v[0]);
        public string S => (string)v[0];
        public long[] LArr => v.Select(Convert.ToInt64).ToArray();
        public double[] DArr => v.Select(Convert.ToDouble).ToArray();

        /// <summary>One element; setting past the end extends the tuple with zeros.</summary>
        public HTuple this[long index]
        {
            get => new HTuple(new[] { v[(int)index] });
            set
            {
                while (v.Count <= index) v.Add(0L);
                v[(int)index] = value.v[0];
            }
        }

        public HTuple Clone() => new HTuple(v);
        public void Append(HTuple tuple) => v.AddRange(tuple.v);
        public HTuple TupleConcat(HTuple tuple) => new HTuple(v.Concat(tuple.v));
        public HTuple TupleSort() => new HTuple(v.OrderBy(Convert.ToDouble));
        /// <summary>The positions of the values in ascending order of value.</summary>
        public HTuple TupleSortIndex() =>
            new HTuple(Enumerable.Range(0, v.Count).OrderBy(i => Convert.ToDouble(v[i])).Select(i => (object)(long)i));
        public HTuple TupleMean() => DArr.Average();
        public HTuple TupleSin() => Map(Math.Sin);
        public HTuple TupleCos() => Map(Math.Cos);
        public HTuple TupleSqrt() => Map(Math.Sqrt);
        public void Dispose() { }
        public override string ToString() => "[" + string.Join(",", v) + "]";

        private HTuple Map(Func<double, double> f) => new HTuple(v.Select(x => (object)f(Convert.ToDouble(x))));

        // Element-wise; a one-element side applies to every element of the other. Integers stay
        // integers, as in HALCON (so integer division truncates).
        private static HTuple Op(HTuple a, HTuple b, Func<double, double, double> f, Func<long, long, long> g)
        {
            if (a.Length != 1 && b.Length != 1 && a.Length != b.Length)
                throw new ArgumentException("tuples of different lengths");
            int n = a.Length == 1 ? b.Length : a.Length;
            var r = new HTuple();
            for (int i = 0; i < n; i++)
            {
                object x = a.v[a.Length == 1 ? 0 : i], y = b.v[b.Length == 1 ? 0 : i];
                r.v.Add(x is long p && y is long q ? g(p, q) : (object)f(Convert.ToDouble(x), Convert.ToDouble(y)));
            }
            return r;
        }

        public static HTuple operator +(HTuple a, HTuple b) => Op(a, b, (x, y) => x + y, (x, y) => x + y);
        public static HTuple operator -(HTuple a, HTuple b) => Op(a, b, (x, y) => x - y, (x, y) => x - y);
        public static HTuple operator *(HTuple a, HTuple b) => Op(a, b, (x, y) => x * y, (x, y) => x * y);
        public static HTuple operator /(HTuple a, HTuple b) => Op(a, b, (x, y) => x / y, (x, y) => x / y);
    }

    public class HDevDisposeHelper : IDisposable
    {
        /// <summary>
        /// Empty in this stub, so leaving a using block releases nothing; HALCON's helper disposes
        /// the objects created within its scope.
        /// </summary>
        public void Dispose() { }
    }
}
