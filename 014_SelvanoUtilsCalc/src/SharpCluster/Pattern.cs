/*
 * Holds a pattern's Id and a growing list of numeric attributes.
 */
using System.Collections.Generic;
using System.Linq;

namespace SharpCluster
{
    public class Pattern
    {
        private int _id;
        private List<double> _attributeCollection;

        public Pattern()
        {
            _attributeCollection = new List<double>();
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public void AddAttributes(double[] attributes)
        {
            // Appends rather than replaces, so repeated calls accumulate attributes in call order.
            _attributeCollection.AddRange(attributes);
        }

        public double[] GetAttributes()
        {
            // ToArray returns a new array, so changing it does not alter the pattern.
            return _attributeCollection.ToArray();
        }
    }
}
