/*
 * Binary heap of PriorityNode objects stored in a List: the children of index i sit at 2i+1 and
 * 2i+2, and its parent at (i-1)/2. Enqueue adds at the end and sifts up. Dequeue moves the last
 * node to the root and sifts down. Bulk operations rebuild the whole heap with Heapify.
 * GetHigherPriority decides which of two nodes ranks higher. Enqueue, Dequeue, Peek and the bulk
 * operations all take dataMutex.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace ZALVEBEX.Utils
{
    public partial class PriorityQueue<K, V> where K : IComparable<K>
    {
        private List<PriorityNode<K, V>> heap = new List<PriorityNode<K, V>> ();
        private object dataMutex = new object ();

        /// <summary>
        /// Set once by the constructor; AdjustPosition also uses it to choose the sift direction.
        /// </summary>
        public bool DescendingKeyOrder { get; private set; }

        public int Count {
            get {
                return heap.Count;
            }
            private set {
            }
        }


        public PriorityQueue (bool descending = true)
        {
            DescendingKeyOrder = descending;
        }

        public void Enqueue (K k, V v)
        {
            lock(dataMutex) {
                PriorityNode<K, V> node = new PriorityNode<K, V> (k, v);
                heap.Add (node);

                SiftUp (heap, heap.Count - 1);
            }
        }

        /// <summary>
        /// Stores the caller's node object itself, so the same reference can later be passed to
        /// ChangePriority.
        /// </summary>
        public void Enqueue (PriorityNode<K, V> node)
        {
            lock(dataMutex) {
                heap.Add (node);
                SiftUp (heap, heap.Count - 1);
            }
        }

        /// <summary>
        /// Returns null on an empty queue instead of throwing.
        /// </summary>
        public PriorityNode<K, V> Dequeue ()
        {
            lock(dataMutex) {
                if (heap.Count == 0) {
                    return null;
                }
                
                PriorityNode<K, V> result = heap [0];
                HeapRemove ();
                
                return result;
            }
        }

        public PriorityNode<K, V> Peek ()
        {
            lock(dataMutex) {
                if (heap.Count == 0) {
                    return null;
                }

                return heap [0];
            }
        }

        /// <summary>
        /// Finds the node by reference in a linear scan, so the cost grows with Count. Returns
        /// false when the node is not in this heap.
        /// </summary>
        public bool ChangePriority (PriorityNode<K, V> node, K newPriority)
        {
            lock(dataMutex) {
                for (int i = 0; i < heap.Count; i++) {
                    PriorityNode<K, V> cur = heap [i];
                    if (cur == node) {
                        K oldKey = cur.Key;
                        cur.Key = newPriority;
                        AdjustPosition (i, oldKey);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With DescendingKeyOrder true, raising a key gives comparison &gt; 0, so false ^ true is
        /// true and the node sifts up; lowering a key sifts it down. With false the directions
        /// swap, so a smaller key sifts up. An unchanged key leaves the heap as it is.
        /// </summary>
        private void AdjustPosition (int index, K oldPriority)
        {
            int comparison = heap [index].Key.CompareTo (oldPriority);

            if (comparison == 0) {
                return;
            }

            // The relational < binds tighter than ^, so this reads (comparison < 0) ^
            // DescendingKeyOrder.
            if (comparison < 0 ^ DescendingKeyOrder) {
                SiftUp (heap, index);
            } else {
                SiftDown (heap, index);
            }
        }

        /// <summary>
        /// The delegate may change any key, so the whole heap is rebuilt afterwards rather than
        /// fixing single nodes.
        /// </summary>
        public void ProcessQueue (ProcessNodeDelegate del)
        {
            lock(dataMutex) {
                foreach (PriorityNode<K, V> node in heap) {
                    del (node);
                }
                Heapify (heap);
            }
        }

        /// <summary>
        /// Builds a fresh list of the nodes the predicate keeps and heapifies it before swapping it
        /// in. Returns how many nodes were dropped.
        /// </summary>
        public int RemoveNodes (DeleteNodeDelegate pred)
        {
            int result = 0;
            List<PriorityNode<K, V>> newHeap = new List<PriorityNode<K, V>> ();

            lock(dataMutex) {

                foreach (PriorityNode<K, V> node in heap) {
                    if (pred (node)) {
                        result++;
                    } else {
                        newHeap.Add (node);
                    }
                }

                Heapify (newHeap);
                heap = newHeap;
            }

            return result;
        }

        /// <summary>
        /// Runs the delegate under dataMutex and then rebuilds, so any key changes it makes are
        /// reordered before another locked call sees the heap.
        /// </summary>
        public void ProcessQueue (RebuildQueueDelegate del)
        {
            lock(dataMutex) {
                del ();
                Heapify (heap);
            }
        }

        public void RebuildQueue ()
        {
            lock(dataMutex) {
                Heapify (heap);
            }
        }

        public void Clear ()
        {
            lock(dataMutex) {
                heap.Clear ();
            }
        }

        public override string ToString ()
        {
            StringBuilder result = new StringBuilder ();
            lock(dataMutex) {
                result.AppendLine ("PriorityQueue Count = " + heap.Count + ", " + "DescendingKeyOrder = " + DescendingKeyOrder);
                result.AppendLine ("Contents:");
                for (int i = 0; i < heap.Count; i++) {
                    // For node 0 this gives (0-1)/2 = 0, because integer division rounds toward
                    // zero, so the root is listed as its own parent.
                    int parent = (i - 1) / 2;

                    result.AppendLine (string.Format ("node {0}  " + "parent={1}  " + "Key={2}  " + "Value={3}", i, parent, heap [i].Key, heap [i].Value));
                }
            }
            return result.ToString ();
        }

        private void Heapify (List<PriorityNode<K, V>> pHeap)
        {
            // Starts at the parent of the last node and sifts each internal node down, moving
            // toward the root. Example: Count 10 gives (10-2)/2 = 4, the parent of index 9. Count
            // 1 gives 0, a leaf that does not move. Count 0 gives -1, so the loop does not run.
            int siftFrom = (pHeap.Count - 2) / 2;
            for (int i = siftFrom; i >= 0; i--) {
                SiftDown (pHeap, i);
            }
        }

        /// <summary>
        /// Requires a non-empty heap. With one node, that node is copied onto itself and removed,
        /// and the sift-down on the now-empty list stops at once.
        /// </summary>
        private void HeapRemove ()
        {
            int lastIndex = heap.Count - 1;
            heap [0] = heap [lastIndex];
            heap.RemoveAt (lastIndex);
            SiftDown (heap, 0);
        }

        /// <summary>
        /// Climbs while GetHigherPriority picks the child over its parent, swapping the two at each
        /// step. It stops at the root or at the first parent that is not beaten.
        /// </summary>
        private void SiftUp (List<PriorityNode<K, V>> pHeap, int index)
        {
            int child = index;
            int parent = (index - 1) / 2;
            while (child > 0) {
                if (GetHigherPriority (pHeap, parent, child) != child) {
                    break;
                }

                Swap (pHeap, parent, child);
                child = parent;
                parent = (child - 1) / 2;
            }
        }

        /// <summary>
        /// Pushes the node toward the leaves. When the only child is the last element, it is
        /// compared once and the loop ends, because that child has no children.
        /// </summary>
        private void SiftDown (List<PriorityNode<K, V>> pHeap, int index)
        {
            int parent = index;
            int lChild = (parent * 2) + 1;
            int rChild = lChild + 1;
            int lastIndex = pHeap.Count - 1;


            while (lChild <= lastIndex) {
                if (lChild == lastIndex) {
                    if (GetHigherPriority (pHeap, parent, lChild) == lChild) {
                        Swap (pHeap, parent, lChild);
                    }
                    break;
                }
                
                // Moves only when either child beats the parent, and then swaps with the child
                // that GetHigherPriority picks between the two.
                if (GetHigherPriority (pHeap, parent, lChild) == lChild || GetHigherPriority (pHeap, parent, rChild) == rChild) {
                    int swapChild = GetHigherPriority (pHeap, lChild, rChild);

                    Swap (pHeap, parent, swapChild);
                    parent = swapChild;
                    lChild = (parent * 2) + 1;
                    rChild = lChild + 1;
                } else {
                    break;
                }
            }
        }

        private void Swap (List<PriorityNode<K, V>> pHeap, int x, int y)
        {
            PriorityNode<K, V> temp = pHeap [x];
            pHeap [x] = pHeap [y];
            pHeap [y] = temp;
        }

        public delegate bool DeleteNodeDelegate (PriorityNode<K, V> node);

        public delegate void ProcessNodeDelegate (PriorityNode<K, V> node);

        public delegate void RebuildQueueDelegate ();
    }

    /// <summary>
    /// Key and Value are public fields. Changing Key directly does not reorder the heap, so
    /// ChangePriority or a rebuild is needed afterwards.
    /// </summary>
    public class PriorityNode<K, V> where K : IComparable<K>
    {
        public K Key;
        public V Value;

        public PriorityNode (K k, V v)
        {
            this.Key = k;
            this.Value = v;
        }
    }
}
