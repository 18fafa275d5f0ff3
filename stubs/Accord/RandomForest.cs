// Stand-in for Accord.MachineLearning.DecisionTrees.RandomForestLearning: bagged CART trees (Gini splits on random feature subsets), majority vote.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Accord.MachineLearning
{
    public abstract class ClassifierBase<TInput, TClasses>
    {
        public abstract TClasses Decide(TInput input);

        public TClasses[] Decide(TInput[] input) => input.Select(Decide).ToArray();
    }
}

namespace Accord.MachineLearning.DecisionTrees
{
    public class RandomForestLearning
    {
        public int NumberOfTrees { get; set; } = 100;
        /// <summary>Share of the rows drawn (with replacement) for each tree.</summary>
        public double SampleRatio { get; set; } = 0.632;

        public RandomForest Learn(double[][] x, int[] y)
        {
            var random = Math.Random.Generator.Random;
            var features = x.Length == 0 ? 0 : x[0].Length;
            var featuresPerSplit = System.Math.Max(1, (int)System.Math.Sqrt(features));
            var sampleSize = System.Math.Max(1, (int)(x.Length * SampleRatio));
            var trees = new List<Node>();
            for (var t = 0; t < NumberOfTrees; t++)
            {
                var sample = Enumerable.Range(0, sampleSize).Select(_ => random.Next(x.Length)).ToArray();
                trees.Add(Grow(x, y, sample, features, featuresPerSplit, random));
            }
            return new RandomForest(trees);
        }

        /// <summary>
        /// Each split minimises the weighted Gini impurity. Accord's random forest grows its trees
        /// with C4.5 learning, which ranks splits by information gain ratio, so the same data and
        /// seed can give other trees and votes.
        /// </summary>
        private static Node Grow(double[][] x, int[] y, int[] rows, int features, int featuresPerSplit, System.Random random)
        {
            var majority = rows.GroupBy(r => y[r]).OrderByDescending(g => g.Count()).First().Key;
            if (rows.Select(r => y[r]).Distinct().Count() == 1) return new Node { Class = majority };

            (int feature, double threshold, double gini) best = (-1, 0, Gini(y, rows));
            foreach (var f in Enumerable.Range(0, features).OrderBy(_ => random.Next()).Take(featuresPerSplit))
            {
                var values = rows.Select(r => x[r][f]).Distinct().OrderBy(v => v).ToArray();
                for (var i = 0; i + 1 < values.Length; i++)
                {
                    var threshold = (values[i] + values[i + 1]) / 2;
                    var left = rows.Where(r => x[r][f] <= threshold).ToArray();
                    var right = rows.Where(r => x[r][f] > threshold).ToArray();
                    var gini = (left.Length * Gini(y, left) + right.Length * Gini(y, right)) / rows.Length;
                    if (gini < best.gini) best = (f, threshold, gini);
                }
            }
            if (best.feature < 0) return new Node { Class = majority };
            return new Node
            {
                Feature = best.feature,
                Threshold = best.threshold,
                Class = majority,
                Left = Grow(x, y, rows.Where(r => x[r][best.feature] <= best.threshold).ToArray(), features, featuresPerSplit, random),
                Right = Grow(x, y, rows.Where(r => x[r][best.feature] > best.threshold).ToArray(), features, featuresPerSplit, random),
            };
        }

        private static double Gini(int[] y, int[] rows)
        {
            if (rows.Length == 0) return 0;
            return 1 - rows.GroupBy(r => y[r]).Sum(g => System.Math.Pow((double)g.Count() / rows.Length, 2));
        }
    }

    public class RandomForest : ClassifierBase<double[], int>
    {
        private readonly IList<Node> _trees;

        internal RandomForest(IList<Node> trees) => _trees = trees;

        public override int Decide(double[] input) =>
            _trees.Select(tree => tree.Decide(input)).GroupBy(c => c).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
    }

    internal sealed class Node
    {
        public int Feature = -1;
        public double Threshold;
        public int Class;
        public Node Left, Right;

        public int Decide(double[] input) =>
            Feature < 0 ? Class : (input[Feature] <= Threshold ? Left : Right).Decide(input);
    }
}
