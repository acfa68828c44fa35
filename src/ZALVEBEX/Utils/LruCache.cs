/*
 * Bounded least-recently-used cache. The dictionary gives direct access to each linked-list node,
 * and the list orders nodes from most to least recently used. Add inserts at the front and evicts
 * from the back once the count passes the limit. Indexer reads, indexer writes and Bump move a
 * node to the front. Values that implement IDisposable are disposed when they leave through
 * PopLast, RemoveItem or Purge.
 */
using System.Collections.Generic;

namespace ZALVEBEX.Utils
{
   public class LruCache<K,V>

   {
      private readonly int m_iMaxItems;
      private readonly Dictionary<K,LinkedListNode<LruCacheNode<K,V>>> m_oMainDict;
      private readonly LinkedList<LruCacheNode<K,V>> m_oMainList;

      /// <summary>
      /// Example: with iSize 2, adding A, B and C leaves C, B in the list and evicts and disposes
      /// A. With 0, each Add evicts the item it has just added.
      /// </summary>
      public LruCache (int iSize)
      {
         m_iMaxItems = iSize;
         
         m_oMainDict = new Dictionary<K,LinkedListNode<LruCacheNode<K,V>>>();
         m_oMainList = new LinkedList<LruCacheNode<K,V>>();
      }

      /// <summary>
      /// A missing key throws KeyNotFoundException from the dictionary. The setter only replaces
      /// existing values and never adds a key.
      /// </summary>
      public V this[K key]
      {
         get
         {    
            return BumpToFront(key).Value;
         }
         set
         {    
           BumpToFront(key).Value = value;
         }
      }

      /// <summary>
      /// If the key is already present, Dictionary.Add throws before the list is touched.
      /// </summary>
      public void Add(K key, V value)
      {
         LinkedListNode<LruCacheNode<K,V>> node = new LinkedListNode<LruCacheNode<K,V>>(new LruCacheNode<K,V>(key, value));
         m_oMainDict.Add(key,node);
         m_oMainList.AddFirst(node);

         if(m_oMainList.Count > m_iMaxItems)
         {
            PopLast();
         }
      }

      private LruCacheNode<K,V> BumpToFront (K key)
      {
         LinkedListNode<LruCacheNode<K,V>> node = m_oMainDict[key];

         if(m_oMainList.First != node)
         {
            m_oMainList.Remove(node);
            m_oMainList.AddFirst(node);
         }
         
         return node.Value;
      }

      public bool Contains(K key)
      {
         return m_oMainDict.ContainsKey(key);
      }

      public void Purge()
      {
         while(m_oMainList.Count > 0)
         {
            if(m_oMainList.First.Value.Value is System.IDisposable)
            {
                ((System.IDisposable)m_oMainList.First.Value.Value).Dispose();
            }
            m_oMainList.RemoveFirst();
         }
         m_oMainDict.Clear();
      }

      public void Bump(K key)
      {
         BumpToFront(key);
      }

      /// <summary>
      /// Moves the node to the tail so that PopLast removes it with the same dictionary removal and
      /// disposal as an eviction.
      /// </summary>
      public void RemoveItem(K key)
      {
         if(Contains(key))
         {
            LinkedListNode<LruCacheNode<K, V>> node = m_oMainDict[key];
            if( node != null )
            {
               if(m_oMainList.Last != node)
               {
                  m_oMainList.Remove(node);
                  m_oMainList.AddLast(node);
               }
               PopLast();
            }
         }
      }

      /// <summary>
      /// Expects a non-empty list; on an empty one Last is null and this throws.
      /// </summary>
      public void PopLast()
      {
         m_oMainDict.Remove(m_oMainList.Last.Value.Key);
         if(m_oMainList.Last.Value.Value is System.IDisposable)
         {
            ((System.IDisposable)m_oMainList.Last.Value.Value).Dispose();
         }
         m_oMainList.RemoveLast();
      }

      public int Size()
      {
         return m_oMainList.Count;
      }

      /// <summary>
      /// Reads without changing recency order; a missing key gives default(V).
      /// </summary>
      public V Peek(K key)
      {
        try {
            return(m_oMainDict[key].Value.Value);
        }
        catch {
            return default(V);
        }
      }
   }

   /// <summary>
   /// Stores the key beside the value so that a node taken from the list tail can also be removed
   /// from the dictionary.
   /// </summary>
   internal sealed class LruCacheNode<K,V>
   {
      private readonly K m_Key;
      private V m_Value;

      public LruCacheNode(K key, V value)
      {
         m_Key = key;
         m_Value = value;
      }

      public K Key
      {
         get
         {
            return m_Key;
         }
      }

      public V Value
      {
         get
         {
            return m_Value;
         }
         set
         {
            m_Value = value;
         }
      }
   }
}
