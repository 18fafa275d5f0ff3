// Stand-in for Accord.Math.Distances: the distance interfaces and the named distances Selvano.Utils picks by name.
namespace Accord.Math.Distances
{
    public interface IDistance<in T> : IDistance<T, T>
    {
    }

    public interface IDistance<in T, in U>
    {
        double Distance(T x, U y);
    }

    public sealed class Euclidean : IDistance<double[]>
    {
        public double Distance(double[] x, double[] y) => System.Math.Sqrt(new SquareEuclidean().Distance(x, y));
    }

    public sealed class SquareEuclidean : IDistance<double[]>
    {
        public double Distance(double[] x, double[] y)
        {
            double sum = 0;
            for (var i = 0; i < x.Length; i++)
            {
                var d = x[i] - y[i];
                sum += d * d;
            }
            return sum;
        }
    }

    public sealed class Manhattan : IDistance<double[]>, IDistance<int[]>
    {
        public double Distance(double[] x, double[] y)
        {
            double sum = 0;
            for (var i = 0; i < x.Length; i++) sum += System.Math.Abs(x[i] - y[i]);
            return sum;
        }

        public double Distance(int[] x, int[] y)
        {
            double sum = 0;
            for (var i = 0; i < x.Length; i++) sum += System.Math.Abs(x[i] - y[i]);
            return sum;
        }
    }

    /// <summary>1 - cosine similarity.</summary>
    public sealed class Cosine : IDistance<double[]>
    {
        public double Distance(double[] x, double[] y)
        {
            double dot = 0, nx = 0, ny = 0;
            for (var i = 0; i < x.Length; i++)
            {
                dot += x[i] * y[i];
                nx += x[i] * x[i];
                ny += y[i] * y[i];
            }
            var norm = System.Math.Sqrt(nx) * System.Math.Sqrt(ny);
            return norm == 0 ? 0 : 1 - dot / norm;
        }
    }

    /// <summary>Number of positions where the two vectors differ.</summary>
    public sealed class Hamming : IDistance<double[]>, IDistance<int[]>
    {
        public double Distance(double[] x, double[] y) => Count(x, y);
        public double Distance(int[] x, int[] y) => Count(x, y);

        private static double Count<T>(T[] x, T[] y)
        {
            var count = 0;
            for (var i = 0; i < x.Length; i++)
                if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(x[i], y[i])) count++;
            return count;
        }
    }

    /// <summary>Number of differing positions divided by the length.</summary>
    public sealed class Matching : IDistance<double[]>, IDistance<int[]>
    {
        public double Distance(double[] x, double[] y) => x.Length == 0 ? 0 : new Hamming().Distance(x, y) / x.Length;
        public double Distance(int[] x, int[] y) => x.Length == 0 ? 0 : new Hamming().Distance(x, y) / x.Length;
    }

    /// <summary>Jaccard distance of the non-zero positions: 1 - |both non-zero| / |either non-zero|.</summary>
    public sealed class Jaccard : IDistance<double[]>, IDistance<int[]>
    {
        public double Distance(double[] x, double[] y)
        {
            int inter = 0, union = 0;
            for (var i = 0; i < x.Length; i++)
            {
                bool a = x[i] != 0, b = y[i] != 0;
                if (a && b) inter++;
                if (a || b) union++;
            }
            return union == 0 ? 0 : 1 - (double)inter / union;
        }

        public double Distance(int[] x, int[] y) => Distance(System.Array.ConvertAll(x, v => (double)v), System.Array.ConvertAll(y, v => (double)v));
    }
}
