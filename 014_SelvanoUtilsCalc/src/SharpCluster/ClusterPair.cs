/*
 * Holds two clusters as an ordered pair, with a comparer that matches pairs by the Ids of their
 * clusters so pairs can serve as keys in hashed collections.
 */
using System;
using System.Collections.Generic;

namespace SharpCluster
{
    public class ClusterPair
    {
        #region Private Members

        private Cluster _cluster1;
        private Cluster _cluster2;

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves both clusters null until the properties are set; the comparer reads their Ids, so
        /// set both before comparing.
        /// </summary>
        public ClusterPair() {}

        public ClusterPair(Cluster cluster1, Cluster cluster2)
        {
            if (cluster1 == null)
            {
                throw new ArgumentNullException("cluster1");
            }

            if (cluster2 == null)
            {
                throw new ArgumentNullException("cluster2");
            }

            Cluster1 = cluster1;
            Cluster2 = cluster2;
        }

        #endregion

        #region Public Members

        public Cluster Cluster1
        {
            get { return _cluster1; }
            set { _cluster1 = value; }
        }

        public Cluster Cluster2
        {
            get { return _cluster2; }
            set { _cluster2 = value; }
        }
        #endregion

        /// <summary>
        /// Provides functionality for comparing Cluster Pairs and determining
        /// if they have the same members.
        /// </summary>
        public class EqualityComparer : IEqualityComparer<ClusterPair>
        {
            public bool Equals(ClusterPair x, ClusterPair y)
            {
                // Position matters: a pair of clusters A and B is not equal to the pair B and A.
                return x._cluster1.Id == y._cluster1.Id 
                    && x._cluster2.Id == y._cluster2.Id;
            }

            public int GetHashCode(ClusterPair x)
            {
                // XOR makes swapped pairs hash alike, e.g. Ids 3 and 5 give 6 either way, leaving
                // Equals to tell them apart; two equal Ids always give 0.
                return x._cluster1.Id ^ x._cluster2.Id;
            }
        }
    }
}
