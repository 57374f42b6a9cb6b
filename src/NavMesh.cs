using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
    /// <summary>
    /// The square navigation grid of a floor, and A* path search over it. Agents step to the four
    /// neighbouring cells; a cell can be crossed when it is walkable and not blocked.
    /// </summary>
    public class NavMesh
    {
        NavMeshNode[,] _nodes;

        public NavMesh(int size)
        {
            _nodes = new NavMeshNode[size, size];
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    _nodes[x, y] = new NavMeshNode(x, y);
                }
            }
        }

        public NavMeshNode this[int x, int y]
        {
            get { return _nodes[x, y]; }
        }

        public int size
        {
            get { return _nodes.GetLength(0); }
        }

        bool IsInside(Vector2i p)
        {
            return p.x >= 0 && p.y >= 0 && p.x < size && p.y < size;
        }

        static bool IsPassable(NavMeshNode node)
        {
            return node.walkable && !node.blocked;
        }

        /// <summary>
        /// Shortest path from one cell to another, both ends included, or null when the goal can't
        /// be reached. The start cell itself may be blocked (the agent is already standing there).
        /// </summary>
        public LinkedList<NavMeshNode> Search(Vector2i from, Vector2i to)
        {
            if (!IsInside(from) || !IsInside(to))
            {
                return null;
            }

            NavMeshNode goal = _nodes[to.x, to.y];
            if (!from.Equals(to) && !IsPassable(goal))
            {
                return null;
            }

            int n = size;
            int[,] cost = new int[n, n];
            NavMeshNode[,] cameFrom = new NavMeshNode[n, n];
            bool[,] closed = new bool[n, n];
            for (int x = 0; x < n; x++)
            {
                for (int y = 0; y < n; y++)
                {
                    cost[x, y] = int.MaxValue;
                }
            }

            var open = new System.Collections.Generic.PriorityQueue<NavMeshNode, int>();
            NavMeshNode start = _nodes[from.x, from.y];
            cost[from.x, from.y] = 0;
            open.Enqueue(start, Heuristic(from, to));

            int[] dx = { 1, -1, 0, 0 };
            int[] dy = { 0, 0, 1, -1 };

            while (open.Count > 0)
            {
                NavMeshNode current = open.Dequeue();
                Vector2i p = current.isoPosition;
                if (closed[p.x, p.y])
                {
                    continue;
                }
                closed[p.x, p.y] = true;

                if (current == goal)
                {
                    var path = new LinkedList<NavMeshNode>();
                    for (NavMeshNode node = goal; node != null; node = cameFrom[node.isoPosition.x, node.isoPosition.y])
                    {
                        path.AddFirst(node);
                    }
                    return path;
                }

                for (int i = 0; i < 4; i++)
                {
                    var q = new Vector2i(p.x + dx[i], p.y + dy[i]);
                    if (!IsInside(q) || closed[q.x, q.y])
                    {
                        continue;
                    }
                    NavMeshNode next = _nodes[q.x, q.y];
                    if (!IsPassable(next))
                    {
                        continue;
                    }
                    int newCost = cost[p.x, p.y] + 1;
                    if (newCost < cost[q.x, q.y])
                    {
                        cost[q.x, q.y] = newCost;
                        cameFrom[q.x, q.y] = current;
                        open.Enqueue(next, newCost + Heuristic(q, to));
                    }
                }
            }

            return null;
        }

        static int Heuristic(Vector2i a, Vector2i b)
        {
            return Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);
        }

        /// <summary>
        /// Debug drawing of the grid; nothing is drawn here (there is no renderer).
        /// </summary>
        public void Draw(Transform root, FloorTile[,] tiles)
        {
        }
    }
}
