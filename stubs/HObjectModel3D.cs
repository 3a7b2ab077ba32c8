// Stand-in for HALCON's HalconDotNet.HObjectModel3D, HPose and HCamPar (the native library is
// not available here): 3D points that remember their pixel, a robust plane fit and rigid poses,
// computing in managed code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace HalconDotNet
{
    [Serializable]
    public class HObjectModel3D
    {
        // x, y, z, and the row and column of the pixel each point came from.
        private List<double[]> points = new List<double[]>();
        private int width, height;
        private HTuple pose = new HTuple(), plane = new HTuple();

        private HObjectModel3D With(IEnumerable<double[]> p) =>
            new HObjectModel3D { points = p.ToList(), width = width, height = height };

        /// <summary>Releases the points.</summary>
        public void Dispose() => points.Clear();

        /// <summary>A point for each pixel in all three domains.</summary>
        public void XyzToObjectModel3d(HImage x, HImage y, HImage z)
        {
            width = x.W;
            height = x.H;
            points = x.Domain.Intersection(y.Domain).Intersection(z.Domain).P.OrderBy(k => k)
                .Select(k => new[] { x.At(k), y.At(k), z.At(k), HRegion.Row(k), HRegion.Col(k) }).ToList();
        }

        public HObjectModel3D SelectPointsObjectModel3d(HTuple attrib, HTuple minValue, HTuple maxValue) =>
            With(points.Where(p => p[2] >= minValue.D && p[2] <= maxValue.D));

        /// <summary>Fits a plane by least squares, reweighting the points with Tukey's biweight.</summary>
        public HObjectModel3D FitPrimitivesObjectModel3d(HTuple genParamName, HTuple genParamValue)
        {
            var fit = With(new double[0][]);
            int count = points.Count;
            if (count < 3)
                return fit;
            double[] w = Enumerable.Repeat(1.0, count).ToArray(), n = { 0, 0, 1 }, m = new double[3];
            for (int pass = 0; pass < 10; pass++)
            {
                double sw = w.Sum();
                for (int a = 0; a < 3; a++)
                    m[a] = Enumerable.Range(0, count).Sum(i => w[i] * points[i][a]) / sw;
                var cov = new double[3, 3];
                for (int i = 0; i < count; i++)
                    for (int a = 0; a < 3; a++)
                        for (int b = 0; b < 3; b++)
                            cov[a, b] += w[i] * (points[i][a] - m[a]) * (points[i][b] - m[b]);
                // The normal is the eigenvector of the smallest eigenvalue, found as the largest of
                // trace - cov by power iteration.
                double trace = cov[0, 0] + cov[1, 1] + cov[2, 2];
                for (int it = 0; it < 500; it++)
                {
                    var q = new double[3];
                    for (int a = 0; a < 3; a++)
                        q[a] = trace * n[a] - (cov[a, 0] * n[0] + cov[a, 1] * n[1] + cov[a, 2] * n[2]);
                    double len = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2]);
                    n = q.Select(x => x / len).ToArray();
                }
                var res = points.Select(p => (p[0] - m[0]) * n[0] + (p[1] - m[1]) * n[1] + (p[2] - m[2]) * n[2]).ToArray();
                var abs = res.Select(Math.Abs).OrderBy(x => x).ToArray();
                double c = 4.685 * abs[count / 2] / 0.6745;
                if (c == 0)
                    break;
                w = res.Select(r => Math.Abs(r) < c ? Math.Pow(1 - r * r / (c * c), 2) : 0).ToArray();
            }
            double d = n[0] * m[0] + n[1] * m[1] + n[2] * m[2];
            if (d > 0)
            {
                n = n.Select(x => -x).ToArray();
                d = -d;
            }
            fit.plane = new HTuple(new object[] { n[0], n[1], n[2], d });
            // The plane's frame: origin at the centre of the points, z along the normal.
            double alpha = Math.Atan2(-n[1], n[2]) * 180 / Math.PI, beta = Math.Asin(n[0]) * 180 / Math.PI;
            fit.pose = new HTuple(new object[] { m[0], m[1], m[2], alpha, beta, 0.0, 0L });
            return fit;
        }

        public HTuple GetObjectModel3dParams(HTuple genParamName) =>
            (genParamName.S == "primitive_pose" ? pose : plane).Clone();

        public HObjectModel3D RigidTransObjectModel3d(HPose pose) =>
            With(points.Select(p => pose.Apply(p).Concat(p.Skip(3)).ToArray()));

        /// <summary>Images of the original size holding x, y and z at the points' pixels.</summary>
        public HImage ObjectModel3dToXyz(out HImage y, out HImage z, HTuple type, HCamPar camParam, HPose pose)
        {
            HImage Image(int a)
            {
                var image = new HImage();
                image.GenImageConst("real", width, height);
                foreach (var p in points)
                    image.G[(int)p[3] * width + (int)p[4]] = p[a];
                image.Domain = new HRegion(points.Select(p => HRegion.Key((int)p[3], (int)p[4])));
                return image;
            }
            y = Image(1);
            z = Image(2);
            return Image(0);
        }
    }

    /// <summary>Translation, rotation angles in degrees (R = Rx(a) Ry(b) Rz(c)) and type 0.</summary>
    [Serializable]
    public class HPose
    {
        private double[] v = new double[7];

        public HPose() { }
        public HPose(HTuple pose) { pose.DArr.CopyTo(v, 0); }

        public static implicit operator HTuple(HPose pose) => new HTuple(pose.v.Select(x => (object)x));

        private double[,] Rotation()
        {
            double[] s = v.Skip(3).Take(3).Select(a => Math.Sin(a * Math.PI / 180)).ToArray();
            double[] c = v.Skip(3).Take(3).Select(a => Math.Cos(a * Math.PI / 180)).ToArray();
            return new[,]
            {
                { c[1] * c[2], -c[1] * s[2], s[1] },
                { c[0] * s[2] + s[0] * s[1] * c[2], c[0] * c[2] - s[0] * s[1] * s[2], -s[0] * c[1] },
                { s[0] * s[2] - c[0] * s[1] * c[2], s[0] * c[2] + c[0] * s[1] * s[2], c[0] * c[1] },
            };
        }

        internal double[] Apply(double[] p)
        {
            var r = Rotation();
            return Enumerable.Range(0, 3).Select(a => r[a, 0] * p[0] + r[a, 1] * p[1] + r[a, 2] * p[2] + v[a]).ToArray();
        }

        public HPose PoseInvert()
        {
            var r = Rotation();
            // The inverse rotation is the transpose, and the translation -R^T t.
            double T(int a, int b) => r[b, a];
            var inverse = new HPose();
            for (int a = 0; a < 3; a++)
                inverse.v[a] = -(T(a, 0) * v[0] + T(a, 1) * v[1] + T(a, 2) * v[2]);
            inverse.v[3] = Math.Atan2(-T(1, 2), T(2, 2)) * 180 / Math.PI;
            inverse.v[4] = Math.Asin(Math.Max(-1, Math.Min(1, T(0, 2)))) * 180 / Math.PI;
            inverse.v[5] = Math.Atan2(-T(0, 1), T(0, 0)) * 180 / Math.PI;
            inverse.v[6] = v[6];
            return inverse;
        }
    }

    /// <summary>Camera parameters; "from_xyz_map" does not use them.</summary>
    [Serializable]
    public class HCamPar
    {
    }
}
