// Stand-in for Accord.MachineLearning k-means, balanced k-means and k-modes: Lloyd-style clustering seeded from Accord.Math.Random.Generator.
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math.Distances;

namespace Accord.MachineLearning
{
    public class KMeans
    {
        public int K { get; }
        public IDistance<double[]> Distance { get; }
        public bool ComputeCovariances { get; set; }
        public int MaxIterations { get; set; } = 100;
        /// <summary>Mean distance of the points to their cluster centroid after the last learning.</summary>
        public double Error { get; protected set; }
        public int Iterations { get; protected set; }

        public KMeans(int k) : this(k, new SquareEuclidean()) { }

        public KMeans(int k, IDistance<double[]> distance)
        {
            if (k <= 0) throw new ArgumentOutOfRangeException(nameof(k));
            K = k;
            Distance = distance;
        }

        public KMeansClusterCollection Learn(double[][] x)
        {
            var random = Math.Random.Generator.Random;
            // Seeds the centroids with up to K distinct rows taken in random order, whereas
            // Accord's KMeans seeds with k-means++ by default, so the starting centroids, and
            // often the final clusters, differ for the same seed.
            var centroids = x.Distinct(new RowComparer<double>()).OrderBy(_ => random.Next()).Take(K).Select(r => (double[])r.Clone()).ToArray();
            var labels = new int[x.Length];
            Iterations = 0;
            while (true)
            {
                Iterations++;
                var newLabels = Assign(x, centroids);
                // This stub stops once no label changes or MaxIterations is reached and has no
                // Tolerance, while Accord stops when the centroids move less than its Tolerance.
                var changed = !newLabels.SequenceEqual(labels) || Iterations == 1;
                labels = newLabels;
                for (var c = 0; c < centroids.Length; c++)
                {
                    var members = x.Where((_, i) => labels[i] == c).ToArray();
                    if (members.Length > 0)
                        centroids[c] = Enumerable.Range(0, x[0].Length).Select(j => members.Average(m => m[j])).ToArray();
                }
                if (!changed || (MaxIterations > 0 && Iterations >= MaxIterations)) break;
            }
            Error = x.Length == 0 ? 0 : x.Select((row, i) => Distance.Distance(row, centroids[labels[i]])).Average();
            var covariances = ComputeCovariances
                ? centroids.Select((centroid, c) => Covariance(x.Where((_, i) => labels[i] == c).ToArray(), centroid)).ToArray()
                : null;
            return new KMeansClusterCollection(centroids, Assign, covariances);
        }

        /// <summary>Index of the nearest centroid for each row.</summary>
        protected virtual int[] Assign(double[][] x, double[][] centroids) => x.Select(row => Nearest(row, centroids, Distance)).ToArray();

        internal static int Nearest(double[] row, double[][] centroids, IDistance<double[]> distance)
        {
            var best = 0;
            var bestDistance = double.MaxValue;
            for (var c = 0; c < centroids.Length; c++)
            {
                var d = distance.Distance(row, centroids[c]);
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            return best;
        }

        private static double[][] Covariance(double[][] members, double[] mean)
        {
            var n = mean.Length;
            var result = new double[n][];
            for (var a = 0; a < n; a++)
            {
                result[a] = new double[n];
                for (var b = 0; b < n; b++)
                    result[a][b] = members.Length < 2 ? 0 : members.Sum(m => (m[a] - mean[a]) * (m[b] - mean[b])) / (members.Length - 1);
            }
            return result;
        }
    }

    /// <summary>k-means whose clusters hold an equal number of points (they differ by at most one).</summary>
    public class BalancedKMeans : KMeans
    {
        public BalancedKMeans(int k) : base(k) { }
        public BalancedKMeans(int k, IDistance<double[]> distance) : base(k, distance) { }

        /// <summary>
        /// Accord's BalancedKMeans solves this assignment with the Munkres (Hungarian) algorithm,
        /// which minimises the total distance, while the greedy pass here can end with a larger
        /// total.
        /// </summary>
        protected override int[] Assign(double[][] x, double[][] centroids)
        {
            // Greedy: the closest (point, centroid) pairs are taken first, while the centroid has room:
            // each cluster takes size points, and the first x.Length % k clusters to fill take one more.
            var size = x.Length / centroids.Length;
            var larger = x.Length % centroids.Length;
            var counts = new int[centroids.Length];
            var labels = Enumerable.Repeat(-1, x.Length).ToArray();
            var pairs = x.SelectMany((row, i) => centroids.Select((c, j) => (i, j, d: Distance.Distance(row, c)))).OrderBy(p => p.d);
            foreach (var (i, j, _) in pairs)
            {
                if (labels[i] >= 0 || counts[j] > size || (counts[j] == size && larger == 0)) continue;
                if (counts[j] == size) larger--;
                labels[i] = j;
                counts[j]++;
            }
            return labels;
        }
    }

    public class KMeansClusterCollection
    {
        public double[][] Centroids { get; }
        /// <summary>Covariance matrix of each cluster, when the learner computed them.</summary>
        public double[][][] Covariances { get; }
        private readonly Func<double[][], double[][], int[]> _assign;

        /// <param name="assign">the learner's assignment of rows to centroids (nearest, or balanced)</param>
        public KMeansClusterCollection(double[][] centroids, Func<double[][], double[][], int[]> assign, double[][][] covariances)
        {
            Centroids = centroids;
            _assign = assign;
            Covariances = covariances;
        }

        /// <summary>The cluster of each row, assigned as the learner assigns them.</summary>
        public int[] Decide(double[][] x) => _assign(x, Centroids);
    }

    public class KModes<T>
    {
        public int K { get; }
        public IDistance<T[]> Distance { get; }
        public int MaxIterations { get; set; } = 100;
        /// <summary>Mean distance of the points to their cluster mode after the last learning.</summary>
        public double Error { get; private set; }
        public int Iterations { get; private set; }

        public KModes(int k, IDistance<T[]> distance)
        {
            if (k <= 0) throw new ArgumentOutOfRangeException(nameof(k));
            K = k;
            Distance = distance;
        }

        public KModesClusterCollection<T> Learn(T[][] x)
        {
            var random = Math.Random.Generator.Random;
            var modes = x.Distinct(new RowComparer<T>()).OrderBy(_ => random.Next()).Take(K).Select(r => (T[])r.Clone()).ToArray();
            var clusters = new KModesClusterCollection<T>(modes, Distance);
            var labels = new int[x.Length];
            Iterations = 0;
            while (true)
            {
                Iterations++;
                var newLabels = clusters.Decide(x);
                var changed = !newLabels.SequenceEqual(labels) || Iterations == 1;
                labels = newLabels;
                for (var c = 0; c < modes.Length; c++)
                {
                    var members = x.Where((_, i) => labels[i] == c).ToArray();
                    if (members.Length > 0)
                        modes[c] = Enumerable.Range(0, x[0].Length)
                            .Select(j => members.GroupBy(m => m[j]).OrderByDescending(g => g.Count()).First().Key).ToArray();
                }
                if (!changed || (MaxIterations > 0 && Iterations >= MaxIterations)) break;
            }
            Error = x.Length == 0 ? 0 : x.Select((row, i) => Distance.Distance(row, modes[labels[i]])).Average();
            return clusters;
        }
    }

    /// <summary>k-modes over integer rows with the Hamming distance.</summary>
    public class KModes : KModes<int>
    {
        public KModes(int k) : base(k, new Hamming()) { }
    }

    public class KModesClusterCollection<T>
    {
        public T[][] Modes { get; }
        private readonly IDistance<T[]> _distance;

        public KModesClusterCollection(T[][] modes, IDistance<T[]> distance)
        {
            Modes = modes;
            _distance = distance;
        }

        public int[] Decide(T[][] x) => x.Select(row =>
        {
            var best = 0;
            var bestDistance = double.MaxValue;
            for (var c = 0; c < Modes.Length; c++)
            {
                var d = _distance.Distance(row, Modes[c]);
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            return best;
        }).ToArray();
    }

    internal sealed class RowComparer<T> : IEqualityComparer<T[]>
    {
        public bool Equals(T[] x, T[] y) => x.SequenceEqual(y);
        public int GetHashCode(T[] row) => row.Aggregate(17, (h, v) => h * 31 + (v?.GetHashCode() ?? 0));
    }
}
