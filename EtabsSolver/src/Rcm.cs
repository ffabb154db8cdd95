// Reverse Cuthill-McKee equation reordering (George & Liu pseudo-peripheral
// start).

using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    public static class Rcm
    {
        /// <summary>
        /// Returns a permutation in which entry p is the original equation placed at position p.
        /// Each pass of the outer loop numbers one connected component by breadth-first search from
        /// a near-peripheral node. The finished list is reversed at the end, which is what makes it
        /// reverse Cuthill-McKee. An empty adjacency list gives an empty array.
        /// </summary>
        public static int[] Order(List<HashSet<int>> adj)
        {
            int n = adj.Count;
            var order = new List<int>(n);
            var seen = new bool[n];
            while (order.Count < n)
            {
                // start each component from a low-degree unvisited node
                int s = -1;
                // The comparison is strict, so among nodes of equal lowest degree the lowest index
                // is chosen.
                for (int i = 0; i < n; i++) if (!seen[i] && (s < 0 || adj[i].Count < adj[s].Count)) s = i;
                s = Farthest(adj, s, seen);   // pseudo-peripheral: BFS twice
                var q = new Queue<int>(); q.Enqueue(s); seen[s] = true;
                while (q.Count > 0)
                {
                    int u = q.Dequeue();
                    order.Add(u);
                    // A neighbour is marked seen when it is queued, so each node is added once.
                    // The degree used for sorting counts all neighbours, including ones already
                    // placed.
                    foreach (int w in adj[u].Where(w => !seen[w]).OrderBy(w => adj[w].Count))
                    { seen[w] = true; q.Enqueue(w); }
                }
            }
            order.Reverse();
            return order.ToArray();
        }
        /// <summary>
        /// Each pass restarts from the last node dequeued, which lies on the deepest level reached
        /// from the previous start. Nodes in seenGlobal are excluded, so the search stays inside
        /// the current unplaced component. This method marks nothing; Order does the marking.
        /// </summary>
        static int Farthest(List<HashSet<int>> adj, int s, bool[] seenGlobal)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                var dist = new Dictionary<int, int> { { s, 0 } };
                var q = new Queue<int>(); q.Enqueue(s);
                int far = s;
                while (q.Count > 0)
                {
                    int u = q.Dequeue(); far = u;
                    foreach (int w in adj[u]) if (!seenGlobal[w] && !dist.ContainsKey(w)) { dist[w] = dist[u] + 1; q.Enqueue(w); }
                }
                s = far;
            }
            return s;
        }
    }
}
