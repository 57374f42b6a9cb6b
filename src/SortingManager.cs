/*
 * Computes the isometric draw order each frame as a topological sort over a graph of which nodes
 * are drawn behind which. Static nodes are sortable non-AI objects without a forced order, and
 * their mutual edges are computed only in UpdateStaticSorting and cached on each node. Update
 * gathers the dynamic nodes, adds edges among them and between them and the static nodes, and
 * appends the cached static edges. It then runs a depth-first visit that gives each node an
 * isoDepth after every node behind it, and IsoSorting turns that depth into z.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class SortingManager : MonoBehaviour
    {
        private int _sortDepth;

        private readonly List<IsoSorting> _staticNodes = new List<IsoSorting>();

        private List<IsoSorting> _childsToSort = new List<IsoSorting>();

        public void OnEnable()
        {
            Bootstrap.RegisterSingleObject(Bootstrap.ObjectCacheType.SortingManager, this);
        }

        public void OnDisable()
        {
            Bootstrap.UnRegisterObject(Bootstrap.ObjectCacheType.SortingManager, this);
        }


        void Update()
        {
            // In the editor outside play mode, every sortable child is collected directly. In play
            // mode, only registered sortable AI objects are dynamic nodes.
            if (Application.isEditor && Application.isPlaying == false)
            {
                _childsToSort.AddRange(GetComponentsInChildren<IsoSorting>().Where(x => x.CanSort).ToList());
            }
            else
            {
                var objects = Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting);
                foreach (var s in objects)
                {
                    if (s.CanSort && s.IsAi())
                    {
                        _childsToSort.Add(s);
                    }
                }
            }

            FindNodesBehind(_childsToSort, _childsToSort, true);


            // This clears each static node's edges and adds the dynamic nodes behind it. The next
            // call appends without clearing, so each dynamic node keeps the edges found by the
            // first call.
            FindNodesBehind(_staticNodes, _childsToSort, true);
            FindNodesBehind(_childsToSort, _staticNodes, false);

            foreach (var s in _staticNodes)
            {
                // Restores the cached static-to-static edges that were cleared above.
                s._nodesBehind.AddRange(s._staticNodesBehind);
            }

            _childsToSort.AddRange(_staticNodes);

            // Post-order numbering means a node gets its depth only after everything behind it, so
            // the nodes behind a node have smaller isoDepth.
            _sortDepth = 0;
            for (int i = 0; i < _childsToSort.Count; i++)
                VisitNode(_childsToSort[i]);

            // Emptied so that the next frame starts from fresh dynamic nodes.
            _childsToSort.Clear();
        }

        /// <summary>
        /// Adds to each node in nodesA every node in nodesB that lies behind it, then resets that
        /// node's visited flag for the next traversal.
        /// </summary>
        private void FindNodesBehind(List<IsoSorting> nodesA, List<IsoSorting> nodesB, bool clear)
        {
            for (int i = 0; i < nodesA.Count; i++)
            {
                var a = nodesA[i];
                if (clear)
                {
                    a._nodesBehind.Clear();
                }

                for (int j = 0; j < nodesB.Count; j++)
                {
                    var b = nodesB[j];
                    if (a == b)
                        continue;

                    // For two points, b is behind a if b is higher in world y.
                    if (a.isSinglePoint)
                    {
                        if (b.isSinglePoint)
                        {
                            if (b.transform.position.y > a.transform.position.y)
                            {
                                a._nodesBehind.Add(b);
                            }
                            continue;
                        }

                        // A point strictly inside a box, on both axes, puts the box behind the
                        // point.
                        if (
                            (a.max.x > b.min.x && a.max.x < b.max.x)
                            &&
                            (a.max.y > b.min.y && a.max.y < b.max.y)
                            )
                        {
                            a._nodesBehind.Add(b);
                            continue;
                        }
                    }

                    // Box test: b is behind a if b starts at or beyond a's far x edge while b's
                    // far y edge reaches a's near y edge, or the same with the axes swapped. For
                    // example, a from (0,0) to (2,2) and b from (2,1) to (3,3) gives 2 >= 2 and 3
                    // >= 0, so b is behind a.
                    if (b.min.x >= a.max.x && b.max.y >= a.min.y)
                    {
                        a._nodesBehind.Add(b);
                    }
                    else if (b.min.y >= a.max.y && b.max.x >= a.min.x)
                    {
                        a._nodesBehind.Add(b);
                    }
                }

                a.visited = false;
            }
        }


        /// <summary>
        /// IsoSorting.UpdateBounds calls this whenever a module or placement footprint changes.
        /// </summary>
        public void UpdateStaticSorting()
        {
            _staticNodes.Clear();
            var objects = Bootstrap.instance.GetObjects(Bootstrap.ObjectCacheType.ActiveIsoSorting);
            foreach (var s in objects)
            {
                if (s.CanSort && s.ForceSortingOrder == 0 && !s.IsAi())
                {
                    _staticNodes.Add(s);
                }
            }

            FindNodesBehind(_staticNodes, _staticNodes, true);
            foreach (var s in _staticNodes)
            {
                // Copies the fresh result into the cache, because Update clears _nodesBehind every
                // frame.
                s._staticNodesBehind.Clear();
                s._staticNodesBehind.AddRange(s._nodesBehind);
            }
        }


        void VisitNode(IsoSorting n)
        {
            // Marking the node before recursing stops a cycle from looping; the cycle is broken
            // wherever the search first enters it.
            if (!n.visited)
            {
                n.visited = true;

                int count = n._nodesBehind.Count;
                for (int i = 0; i < count; i++)
                {
                    VisitNode(n._nodesBehind[i]);
                }

                n.isoDepth = _sortDepth++;
            }
        }

    }
}
