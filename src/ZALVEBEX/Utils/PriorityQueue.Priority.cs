using System;
using System.Collections.Generic;

namespace ZALVEBEX.Utils
{
    public partial class PriorityQueue<K, V> where K : IComparable<K>
    {
        /// <summary>
        /// Returns the index whose key ranks higher: the larger key when DescendingKeyOrder is set,
        /// else the smaller. On a tie it returns a, so equal keys are never swapped.
        /// </summary>
        private int GetHigherPriority (List<PriorityNode<K, V>> pHeap, int a, int b)
        {
            int comparison = pHeap [a].Key.CompareTo (pHeap [b].Key);

            if (comparison == 0) {
                return a;
            }

            return (comparison > 0) == DescendingKeyOrder ? a : b;
        }
    }
}
