/*
 * Keeps patterns in insertion order and exposes them by index, as a sequence, and through
 * non-generic enumeration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SharpCluster
{
    public class PatternMatrix : IEnumerable
    {
        private List<Pattern> _patternCollection;

        public PatternMatrix()
        {
            _patternCollection = new List<Pattern>();
        }

        /// <summary>
        /// No null or duplicate check; the pattern is stored as given.
        /// </summary>
        public void AddPattern(Pattern pattern)
        {
            _patternCollection.Add(pattern);
        }

        public IEnumerable<Pattern> GetPatterns()
        {
            // Returns the internal list itself rather than a copy, so later AddPattern calls show
            // through to the caller.
            return _patternCollection;
        }

        public Pattern GetPattern(int index)
        {
            // On a List, ElementAt indexes directly; an index outside 0 to Size()-1 throws
            // ArgumentOutOfRangeException.
            return _patternCollection.ElementAt(index);
        }

        public IEnumerator GetEnumerator()
        {
            return _patternCollection.GetEnumerator();
        }

        public int Size()
        {
            return _patternCollection.Count;
        }
    }
}
