using Accord.Math.Distances;
using System;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Distance that counts the positions at which two inputs differ.
    /// </summary>
    public class EqualityDistance<T> : IDistance<T[], T[]>, IDistance<T[]>
    {
        /// <summary>
        /// If all elements are the same returns 0, otherwise anything but zero.
        /// </summary>
        public double Distance(T[] origX, T[] origY)
        {
            // Each element is viewed as IComparable, which works for value and reference types; elements
            // are compared with CompareTo, not Equals.
            IComparable[] x = Array.ConvertAll(origX, e => (IComparable)(object)e);
            IComparable[] y = Array.ConvertAll(origY, e => (IComparable)(object)e);

            int sum = 0;
            // Length comes from x only, so y must hold at least as many elements.
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i].CompareTo(y[i]) != 0)
                {
                    sum++;
                }
            }
            // For example, {a,b,c} against {a,d,e} gives 2.
            return sum;
        }
    }
}
