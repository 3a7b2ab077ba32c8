// Stand-in for HALCON's HalconDotNet.HImage and HRegion (the native library is not available
// here): "real" images with a domain and pixel regions, computing in managed code. A pixel
// (row, column) covers the unit square around that point.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
    [Serializable]
    public class HRegion
    {
        internal HashSet<long> P = new HashSet<long>();

        public HRegion() { }
        internal HRegion(IEnumerable<long> pixels) { P = new HashSet<long>(pixels); }

        internal static long Key(int row, int column) => ((long)row << 16) + column;
        internal static int Row(long key) => (int)((key + 32768) >> 16);
        internal static int Col(long key) => (int)(key - ((long)Row(key) << 16));

        public HRegion Difference(HRegion region) => new HRegion(P.Where(k => !region.P.Contains(k)));
        public HRegion Union2(HRegion region) => new HRegion(P.Concat(region.P));
        internal HRegion Intersection(HRegion region) => new HRegion(P.Where(region.P.Contains));

        /// <summary>A rectangle of half lengths length1 (along phi, counter-clockwise from the
        /// column axis, rows pointing down) and length2 around (row, column).</summary>
        public void GenRectangle2(double row, double column, double phi, double length1, double length2)
        {
            P.Clear();
            double s = Math.Sin(phi), c = Math.Cos(phi), e = Math.Sqrt(length1 * length1 + length2 * length2);
            for (int r = (int)Math.Floor(row - e); r <= row + e; r++)
                for (int k = (int)Math.Floor(column - e); k <= column + e; k++)
                {
                    double dr = r - row, dc = k - column;
                    if (Math.Abs(dc * c - dr * s) <= length1 + 1e-9 && Math.Abs(dc * s + dr * c) <= length2 + 1e-9)
                        P.Add(Key(r, k));
                }
        }

        public void GetRegionPoints(out HTuple rows, out HTuple columns)
        {
            var keys = P.OrderBy(k => k).ToList();
            rows = new HTuple(keys.Select(k => (object)(long)Row(k)));
            columns = new HTuple(keys.Select(k => (object)(long)Col(k)));
        }

        public int AreaCenter(out HTuple row, out HTuple column)
        {
            Center(out double r, out double c);
            row = r;
            column = c;
            return P.Count;
        }

        private void Center(out double row, out double column)
        {
            row = P.Count == 0 ? 0 : P.Average(k => (double)Row(k));
            column = P.Count == 0 ? 0 : P.Average(k => (double)Col(k));
        }

        /// <summary>The angle of the major axis, from the second moments.</summary>
        public double OrientationRegion()
        {
            Center(out double r0, out double c0);
            double rr = 0, cc = 0, rc = 0;
            foreach (long k in P)
            {
                double dr = Row(k) - r0, dc = Col(k) - c0;
                rr += dr * dr;
                cc += dc * dc;
                rc += dr * dc;
            }
            return 0.5 * Math.Atan2(-2 * rc, cc - rr);
        }
    }

    [Serializable]
    public class HImage
    {
        internal int W, H;
        internal double[] G = new double[0];
        internal HRegion Domain = new HRegion();

        public HImage() { }

        private HImage With(Func<double, double> f, HRegion domain) =>
            new HImage { W = W, H = H, G = G.Select(f).ToArray(), Domain = domain };

        internal bool Inside(long k) => Row(k) >= 0 && Row(k) < H && Col(k) >= 0 && Col(k) < W;
        internal double At(long k) => G[Row(k) * W + Col(k)];
        private static int Row(long k) => HRegion.Row(k);
        private static int Col(long k) => HRegion.Col(k);
        private IEnumerable<double> Values(HRegion region) => region.P.Where(Inside).Select(At);

        /// <summary>A width x height image of zeros, its domain the full image.</summary>
        public void GenImageConst(string type, int width, int height)
        {
            // The type argument is ignored and every pixel is a double, whereas HALCON creates an
            // image of the named pixel type, such as byte. GenImageSurfaceFirstOrder inherits
            // this.
            W = width;
            H = height;
            G = new double[width * height];
            Domain = new HRegion(Enumerable.Range(0, W * H).Select(i => HRegion.Key(i / W, i % W)));
        }

        public void GenImageSurfaceFirstOrder(string type, double alpha, double beta, double gamma,
            double row, double column, int width, int height)
        {
            GenImageConst(type, width, height);
            for (int i = 0; i < G.Length; i++)
                G[i] = alpha * (i / W - row) + beta * (i % W - column) + gamma;
        }

        public void SetGrayval(HTuple row, HTuple column, HTuple grayval)
        {
            for (int i = 0; i < row.Length; i++)
                G[row[i].I * W + column[i].I] = grayval[grayval.Length == 1 ? 0 : i].D;
        }

        public void GetImageSize(out int width, out int height)
        {
            width = W;
            height = H;
        }

        public HRegion GetDomain() => new HRegion(Domain.P);
        public HImage Clone() => With(g => g, Domain);
        public HImage ReduceDomain(HRegion region) => With(g => g, Domain.Intersection(region));
        public HImage ScaleImage(HTuple mult, HTuple add) => With(g => g * mult.D + add.D, Domain);
        public HImage InvertImage() => With(g => -g, Domain);
        public HRegion Threshold(HTuple minGray, HTuple maxGray) =>
            new HRegion(Domain.P.Where(k => At(k) >= minGray.D && At(k) <= maxGray.D));

        public void MinMaxGray(HRegion regions, HTuple percent, out double min, out double max, out double range)
        {
            // The percent argument is ignored, so min and max are always the extreme values.
            // HALCON, with a percent above 0, first leaves out that share of the lowest and
            // highest values.
            var g = Values(regions).ToList();
            min = g.Count == 0 ? 0 : g.Min();
            max = g.Count == 0 ? 0 : g.Max();
            range = max - min;
        }

        /// <summary>Mean and standard deviation over the region; the domain is not used.</summary>
        public double Intensity(HRegion regions, out double deviation)
        {
            var g = Values(regions).ToList();
            double mean = g.Count == 0 ? 0 : g.Average();
            deviation = g.Count == 0 ? 0 : Math.Sqrt(g.Sum(x => (x - mean) * (x - mean)) / g.Count);
            return mean;
        }

        /// <summary>Bilinear interpolation; pixels past the border repeat the border.</summary>
        public HTuple GetGrayvalInterpolated(HTuple row, HTuple column, string interpolation)
        {
            // The interpolation argument is ignored and bilinear is always used, whereas HALCON
            // also accepts nearest_neighbor and bicubic.
            double Px(int r, int c) => G[Math.Min(Math.Max(r, 0), H - 1) * W + Math.Min(Math.Max(c, 0), W - 1)];
            var result = new List<object>();
            for (int i = 0; i < row.Length; i++)
            {
                double r = row[i].D, c = column[i].D, fr = r - Math.Floor(r), fc = c - Math.Floor(c);
                int r0 = (int)Math.Floor(r), c0 = (int)Math.Floor(c);
                result.Add((1 - fr) * ((1 - fc) * Px(r0, c0) + fc * Px(r0, c0 + 1))
                    + fr * ((1 - fc) * Px(r0 + 1, c0) + fc * Px(r0 + 1, c0 + 1)));
            }
            return new HTuple(result);
        }
    }
}
