// Stand-in for SharpCluster's agglomerative clustering (AGNES) with the linkage strategies Selvano.Utils offers.
using System.Collections.Generic;
using System.Linq;
using Accord.Math.Distances;

namespace SharpCluster
{
    public static class ClusterDistance
    {
        public enum Strategy
        {
            SingleLinkage,
            CompleteLinkage,
            AverageLinkageWPGMA,
            AverageLinkageUPGMA,
        }
    }

    public class Cluster
    {
        private readonly List<Pattern> _patterns = new List<Pattern>();

        public Cluster(int id) => Id = id;

        public int Id { get; }

        public void AddPattern(Pattern pattern) => _patterns.Add(pattern);

        public void AddPatterns(IEnumerable<Pattern> patterns) => _patterns.AddRange(patterns);

        public IEnumerable<Pattern> GetAllPatterns() => _patterns;

        public int QuantityOfPatterns => _patterns.Count;
    }

    public class Clusters
    {
        private readonly List<Cluster> _clusters;

        public Clusters(IEnumerable<Cluster> clusters) => _clusters = clusters.ToList();

        public Cluster[] GetClusters() => _clusters.ToArray();
    }

    /// <summary>
    /// Agglomerative nesting: starts from one cluster per pattern (or per initial group) and merges
    /// the two closest clusters until the requested number remains.
    /// </summary>
    public class Agnes
    {
        private readonly PatternMatrix _patterns = new PatternMatrix();
        private readonly IDistance<double[], double[]> _distance;

        public Agnes(double[][] dataSet, IDistance<double[], double[]> distance)
        {
            _distance = distance ?? new SquareEuclidean();
            for (var i = 0; i < dataSet.Length; i++)
            {
                var pattern = new Pattern { Id = i };
                pattern.AddAttributes(dataSet[i]);
                _patterns.AddPattern(pattern);
            }
        }

        /// <param name="initialClusters">Optional cluster index per pattern: patterns sharing an index start in one cluster.</param>
        public Clusters ExecuteClustering(ClusterDistance.Strategy strategy, int k, int[] initialClusters = null)
        {
            var patterns = _patterns.GetPatterns().ToList();
            var clusters = new List<Cluster>();
            foreach (var group in patterns.GroupBy(p => initialClusters == null ? p.Id : initialClusters[p.Id]))
            {
                var cluster = new Cluster(clusters.Count);
                cluster.AddPatterns(group);
                clusters.Add(cluster);
            }

            var distances = new Dictionary<ClusterPair, double>(new ClusterPair.EqualityComparer());
            for (var a = 0; a < clusters.Count; a++)
                for (var b = a + 1; b < clusters.Count; b++)
                    distances[new ClusterPair(clusters[a], clusters[b])] = Linkage(strategy, clusters[a], clusters[b]);

            var nextId = clusters.Count;
            while (clusters.Count > System.Math.Max(k, 1))
            {
                var closest = distances.OrderBy(d => d.Value).First().Key;
                var merged = new Cluster(nextId++);
                merged.AddPatterns(closest.Cluster1.GetAllPatterns());
                merged.AddPatterns(closest.Cluster2.GetAllPatterns());
                clusters.Remove(closest.Cluster1);
                clusters.Remove(closest.Cluster2);
                foreach (var other in clusters)
                {
                    // Lance-Williams update of the distance from the merged cluster to each other cluster.
                    double d1 = Get(distances, closest.Cluster1, other), d2 = Get(distances, closest.Cluster2, other);
                    double n1 = closest.Cluster1.QuantityOfPatterns, n2 = closest.Cluster2.QuantityOfPatterns;
                    distances[new ClusterPair(other, merged)] = strategy switch
                    {
                        ClusterDistance.Strategy.SingleLinkage => System.Math.Min(d1, d2),
                        ClusterDistance.Strategy.CompleteLinkage => System.Math.Max(d1, d2),
                        ClusterDistance.Strategy.AverageLinkageWPGMA => (d1 + d2) / 2,
                        _ => (n1 * d1 + n2 * d2) / (n1 + n2),
                    };
                }
                foreach (var key in distances.Keys.Where(p => p.Cluster1 == closest.Cluster1 || p.Cluster2 == closest.Cluster1
                                                           || p.Cluster1 == closest.Cluster2 || p.Cluster2 == closest.Cluster2).ToList())
                    distances.Remove(key);
                clusters.Add(merged);
            }
            return new Clusters(clusters);
        }

        private static double Get(Dictionary<ClusterPair, double> distances, Cluster a, Cluster b) =>
            distances.TryGetValue(new ClusterPair(a, b), out var d) ? d : distances[new ClusterPair(b, a)];

        private double Linkage(ClusterDistance.Strategy strategy, Cluster a, Cluster b)
        {
            var pairs = a.GetAllPatterns().SelectMany(p => b.GetAllPatterns().Select(q => _distance.Distance(p.GetAttributes(), q.GetAttributes()))).ToList();
            return strategy switch
            {
                ClusterDistance.Strategy.SingleLinkage => pairs.Min(),
                ClusterDistance.Strategy.CompleteLinkage => pairs.Max(),
                _ => pairs.Average(),
            };
        }
    }
}
