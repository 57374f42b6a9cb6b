using System;
using System.Collections.Generic;

namespace Bellanor
{
  /// <summary>
  /// Binary heap in a list. The element the comparer ranks lowest sits at index 0. Each element's
  /// Index tracks its list position so that Update can find it.
  /// </summary>
  class PriorityQueue<T> where T : IIndexedObject
  {
      /// <summary>
      /// Stores all elements in an array representation of a heap; that is, a 
      /// tree where every child has equal or lower priority than its parent.
      /// </summary>
      protected List<T> InnerList = new List<T>();
      protected IComparer<T> mComparer;

      /// <summary>
      /// Initializes a new instance of the PriorityQueue class.
      /// </summary>
      public PriorityQueue()
      {
          mComparer = Comparer<T>.Default;
      }

      /// <summary>
      /// Initializes a new instance of the PriorityQueue class.
      /// </summary>
      /// <param name="comparer">
      /// The IComparer implementation used for comparing item priority.
      /// </param>
      public PriorityQueue(IComparer<T> comparer)
      {
          mComparer = comparer;
      }

      /// <summary>
      /// Initializes a new instance of the PriorityQueue class.
      /// </summary>
      /// <param name="comparer">
      /// The IComparer implementation used for comparing item priority.
      /// </param>
      /// <param name="capacity">
      /// The initial capacity of the queue.
      /// </param>
      public PriorityQueue(IComparer<T> comparer, int capacity)
      {
          mComparer = comparer;
          InnerList.Capacity = capacity;
      }

      /// <summary>
      /// Switch the values stored at two indices in the binary heap.
      /// </summary>
      /// <param name="i">Index of first element to switch.</param>
      /// <param name="j">index of second element to switch.</param>
      protected void SwitchElements(int i, int j)
      {
          // Both Index values are rewritten after the swap to keep Index equal to list position.
          T h = InnerList[i];
          InnerList[i] = InnerList[j];
          InnerList[j] = h;

          T swichedValue = InnerList[i];
          swichedValue.Index = i;

          swichedValue = InnerList[j];
          swichedValue.Index = j;
      }

      /// <summary>
      /// Compares the elements stored at two indices.
      /// </summary>
      /// <param name="i">Index of the first element.</param>
      /// <param name="j">Index of the second element.</param>
      /// <returns>The comparer's result for the two elements.</returns>
      protected virtual int OnCompare(int i, int j)
      {
          return mComparer.Compare(InnerList[i], InnerList[j]);
      }

      /// <summary>
      /// Push an element onto the PriorityQueue.
      /// </summary>
      /// <param name="item">
      /// The element to push onto the PriorityQueue.
      /// </param>
      /// <returns>
      /// The index in the list where the element is inserted.
      /// </returns>
      public int Push(T item)
      {
          // The new item starts at the end and moves up while it compares lower than its parent.
          int p = InnerList.Count, p2;

          item.Index = InnerList.Count;

          InnerList.Add(item); // E[p] = value

          do
          {
              if (p == 0)
              {
                  break;
              }
              
              // Parent of index p, e.g. p=5 and p=6 both give 2.
              p2 = (p - 1) / 2;
              if (OnCompare(p, p2) < 0)
              {
                  SwitchElements(p, p2);
                  p = p2;
              }
              else
              {
                  break;
              }

          } while (true);

          // Final index of the item after it has moved up.
          return p;
      }

      /// <summary>
      /// Pop the highest priority item.
      /// </summary>
      public T Pop()
      {
          // Precondition: the queue is not empty, because InnerList[0] throws on an empty list.
          // With one element, it is removed and the loop ends at once.
          T result = InnerList[0];
          int p = 0, p1, p2, pn;

          // relocate last to first and fix ordering
          InnerList[0] = InnerList[InnerList.Count - 1]; 

          T firstPos = InnerList[0];
          firstPos.Index = 0;

          InnerList.RemoveAt(InnerList.Count - 1);

          // The popped item is marked as no longer in the heap.
          result.Index = -1;

          do
          {
              pn = p;
              // Children of p, e.g. p=1 gives 3 and 4.
              p1 = 2 * p + 1;
              p2 = 2 * p + 2;
              
              if (InnerList.Count > p1 && OnCompare(p, p1) > 0) // links kleiner
              {
                  p = p1;
              }

              // Because p may already be p1 here, the right child is taken only if it is lower
              // than both the parent and the left child.
              if (InnerList.Count > p2 && OnCompare(p, p2) > 0) // rechts noch kleiner
              {
                  p = p2;
              }

              if (p == pn)
              {
                  break;
              }

              SwitchElements(p, pn);
          }
          while (true);

          return result;
      }

      /// <summary>
      /// Restores heap order after item's priority changed. It moves up while lower than its
      /// parent, then down while a child is lower. Requires item.Index to be its current position.
      /// </summary>
      public void Update(T item)
      {
          int count = InnerList.Count;

          while (item.Index > 0 && OnCompare((item.Index - 1) / 2, item.Index) > 0)
          {
              SwitchElements((item.Index - 1) / 2, item.Index);
          }

          while (true)
          {
              int p = item.Index, c = p;
              if (2 * p + 1 < count && OnCompare(c, 2 * p + 1) > 0)
              {
                  c = 2 * p + 1;
              }
              if (2 * p + 2 < count && OnCompare(c, 2 * p + 2) > 0)
              {
                  c = 2 * p + 2;
              }
              if (c == p)
              {
                  break;
              }
              SwitchElements(c, p);
          }
      }

      /// <summary>
      /// Get the smallest item from the queue without altering the queue.
      /// </summary>
      /// <returns>The smallest item or default(T) if the queue is empty.</returns>
      public T Peek()
      {
          if (InnerList.Count > 0)
          {
              return InnerList[0];
          }

          return default(T);
      }

      /// <summary>
      /// Clear all elements from the queue.
      /// </summary>
      public void Clear()
      {
          InnerList.Clear();
      }

      /// <summary>
      /// Gets the number of elements contained in this PriorityQueue.
      /// </summary>
      public int Count
      {
          get { return InnerList.Count; }
      }
  }
}
