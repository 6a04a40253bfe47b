/*
 * Keeps an in-memory approximate nearest-neighbour graph over fixed-length float vectors, each
 * stored as a normalized copy and compared by cosine distance. Every node sits on a randomly drawn
 * number of layers. Add descends greedily from the entry point to the new node's top layer, then
 * beam-searches each lower layer, links to the closest hits and links them back, pruning their
 * lists to the per-layer cap. SearchKnn descends the same way to layer 0 and beam-searches there.
 * Add and Clear hold the write lock, SearchKnn the read lock, and neighbour lists are also locked
 * on their own when copied, appended to or pruned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Pure C# implementation of Hierarchical Navigable Small World (HNSW) graphs.
    /// Provides approximate K-NN searching for visual search.
    /// </summary>
    public class HnswVectorIndex
    {
        private readonly int _dim;
        /// <summary>
        /// Neighbour cap on layers above 0; layer 0 allows _m0, twice as many.
        /// </summary>
        private readonly int _m;
        private readonly int _m0;
        /// <summary>
        /// Beam width during insertion, never below _m, so each layer can offer a full neighbour
        /// set.
        /// </summary>
        private readonly int _efConstruction;
        /// <summary>
        /// Level multiplier 1/ln(m); with m = 16 it is about 0.361.
        /// </summary>
        private readonly double _mL;
        /// <summary>
        /// Fixed seed, so the same insertion order produces the same layer draws; shared across
        /// threads, hence the lock in GetRandomLevel.
        /// </summary>
        private readonly Random _random = new Random(42);

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// One node per id; which node owns an id is settled under the write lock in Add, while
        /// Count reads the concurrent dictionary without locking.
        /// </summary>
        private readonly ConcurrentDictionary<int, HnswNode> _nodes = new ConcurrentDictionary<int, HnswNode>();

        // Entry point and top level management
        private int _entryPointId = -1;
        /// <summary>
        /// Both fields at -1 mean an empty graph; otherwise _maxLevel is the top layer of the entry
        /// node, and descents start there.
        /// </summary>
        private int _maxLevel = -1;

        public int Count => _nodes.Count;
        public int Dimension => _dim;

        /// <summary>
        /// One graph vertex: its normalized vector and one neighbour-id list per layer from 0 up to
        /// Level; other nodes' lists are changed while holding a lock on the list itself.
        /// </summary>
        private sealed class HnswNode
        {
            public readonly int Id;
            public readonly float[] Vector; // Normalized L2 vector
            public readonly int Level;
            public readonly List<int>[] Neighbors;

            public HnswNode(int id, float[] vector, int level)
            {
                Id = id;
                Vector = vector;
                Level = level;
                Neighbors = new List<int>[level + 1];
                for (int l = 0; l <= level; l++)
                {
                    Neighbors[l] = new List<int>();
                }
            }
        }

        public HnswVectorIndex(int dimension = 512, int m = 16, int efConstruction = 64)
        {
            _dim = dimension;
            _m = m;
            _m0 = 2 * m;
            _efConstruction = Math.Max(efConstruction, m);
            _mL = 1.0 / Math.Log(m);
        }

        /// <summary>
        /// Draws a layer as floor(-ln r * _mL) for r in [0, 1). With m = 16 a node reaches layer 1
        /// or higher only when r is at most 1/16, so about one node in 16 does, about one in 256
        /// reaches layer 2, and so on.
        /// </summary>
        private int GetRandomLevel()
        {
            double r;
            // Random is not safe for concurrent use, so draws are serialized on the instance
            // itself.
            lock (_random)
            {
                r = _random.NextDouble();
            }
            // A draw of exactly 0 would make the logarithm negative infinity; 1e-7 instead caps
            // the level, at 5 for m = 16.
            if (r == 0.0) r = 1e-7;
            return (int)(-Math.Log(r) * _mL);
        }

        /// <summary>
        /// Adds an image vector with a specific ID into the HNSW graph.
        /// </summary>
        public void Add(int id, ReadOnlySpan<float> vector)
        {
            // Rejected before any state changes, so a wrong length leaves the graph untouched.
            if (vector.Length != _dim)
            {
                throw new ArgumentException($"Vector dimension must be {_dim}, got {vector.Length}");
            }

            // Normalize vector to unit length in-place to compute cosine distance (dot product) efficiently
            float[] qVec = new float[_dim];
            // The caller's span is copied, so the stored vector never aliases caller memory and
            // the caller's data is not normalized.
            vector.CopyTo(qVec.AsSpan());
            NormalizeVectorInPlace(qVec);

            int insertLevel = GetRandomLevel();
            var newNode = new HnswNode(id, qVec, insertLevel);

            _lock.EnterWriteLock();
            try
            {
                // Bypass lingering duplicates by overwriting the older node
                if (!_nodes.TryAdd(id, newNode))
                {
                    // Nodes that linked to the old node now reach the new one through the same id,
                    // while the old node's own outgoing links go away with it.
                    var oldNode = _nodes[id];
                    _nodes[id] = newNode;
                    if (_entryPointId == id)
                    {
                        // The replaced node was the entry point, so the entry point moves to one
                        // of its old neighbors, taken from the highest level that has any.
                        _entryPointId = -1;
                        _maxLevel = -1;
                        // Takes the first surviving id in list order, not the closest; if none
                        // survives on any layer, both fields stay -1 and the new node becomes a
                        // lone entry point below.
                        for (int l = oldNode.Level; l >= 0 && _entryPointId == -1; l--)
                        {
                            foreach (int nId in oldNode.Neighbors[l])
                            {
                                if (nId != id && _nodes.TryGetValue(nId, out var nNode))
                                {
                                    _entryPointId = nId;
                                    _maxLevel = nNode.Level;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Also the first insertion: an empty graph takes the node as entry point with no
                // links, and no search runs.
                if (_entryPointId == -1)
                {
                    _entryPointId = id;
                    _maxLevel = insertLevel;
                    return;
                }

                int currObj = _entryPointId;
                // The distance must be computed against the stored node. The entry point was moved
                // above if it was the replaced node.
                float currDist = ComputeCosineDistance(qVec, _nodes[currObj].Vector);

                // 1. Greedy descent from top level down to insertLevel + 1
                for (int level = _maxLevel; level > insertLevel; level--)
                {
                    // Hill-climb on this layer: move to any closer neighbour and rescan until none
                    // improves, then drop one layer from the node reached.
                    bool changed = true;
                    while (changed)
                    {
                        changed = false;
                        var neighbors = GetNeighborsSnapshot(currObj, level);
                        foreach (int neighborId in neighbors)
                        {
                            // Links left to a replaced id lead to the new, still unlinked node,
                            // which is no way down.
                            if (neighborId != id && _nodes.TryGetValue(neighborId, out var neighborNode))
                            {
                                float d = ComputeCosineDistance(qVec, neighborNode.Vector);
                                if (d < currDist)
                                {
                                    currDist = d;
                                    currObj = neighborId;
                                    changed = true;
                                }
                            }
                        }
                    }
                }

                // 2. Search layers from insertLevel down to 0, link new node
                for (int level = Math.Min(insertLevel, _maxLevel); level >= 0; level--)
                {
                    // Returns up to _efConstruction hits sorted by ascending distance, so the
                    // first entries are the closest.
                    var candidates = SearchLayer(qVec, currObj, _efConstruction, level);
                    // A replaced id can be reached through its old links; the node is not its own
                    // neighbor.
                    candidates.RemoveAll(c => c.Id == id);
                    // Layer 0 carries the denser cap: with m = 16, up to 32 links there and 16 on
                    // higher layers.
                    int maxM = (level == 0) ? _m0 : _m;
                    // Keeps the first maxM candidates as they come, which are the closest, with no
                    // further filtering.
                    var selected = SelectNeighbors(candidates, maxM);

                    foreach (var neighbor in selected)
                    {
                        int neighborId = neighbor.Id;
                        newNode.Neighbors[level].Add(neighborId);

                        if (_nodes.TryGetValue(neighborId, out var neighborNode))
                        {
                            // Back-links are added only on layers the neighbour actually has.
                            if (level <= neighborNode.Level)
                            {
                                lock (neighborNode.Neighbors[level])
                                {
                                    neighborNode.Neighbors[level].Add(id);
                                    // Going one over the cap rebuilds the neighbour's list with
                                    // its maxM closest, which can drop the new node again while
                                    // its own forward link stays.
                                    if (neighborNode.Neighbors[level].Count > maxM)
                                    {
                                        ShrinkNeighbors(neighborNode, level, maxM);
                                    }
                                }
                            }
                        }
                    }

                    if (candidates.Count > 0)
                    {
                        // The closest hit on this layer seeds the search one layer down.
                        currObj = candidates[0].Id;
                    }
                }

                // A node drawn above the current top becomes the entry point; its layers above the
                // old _maxLevel have no links yet.
                if (insertLevel > _maxLevel)
                {
                    _maxLevel = insertLevel;
                    _entryPointId = id;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Performs approximate K-NN searching.
        /// </summary>
        public List<(int Id, float Distance)> SearchKnn(ReadOnlySpan<float> queryVector, int k, int ef = 64)
        {
            // Quick exit before copying: an empty index or a non-positive k yields an empty list.
            // The entry point is checked again under the lock below, since Add or Clear may run in
            // between.
            if (_entryPointId == -1 || _nodes.IsEmpty || k <= 0)
            {
                return new List<(int, float)>();
            }

            // The query is normalized like stored vectors so distances compare the same way.
            float[] qVec = new float[_dim];
            queryVector.CopyTo(qVec);
            NormalizeVectorInPlace(qVec);

            _lock.EnterReadLock();
            try
            {
                // Null check under read lock to satisfy thread safety nullable compiler warnings
                if (_entryPointId == -1 || !_nodes.TryGetValue(_entryPointId, out var epNode))
                {
                    return new List<(int, float)>();
                }

                int currObj = _entryPointId;
                float currDist = ComputeCosineDistance(qVec, epNode.Vector);

                // 1. Greedy descent from top level down to level 1
                for (int level = _maxLevel; level > 0; level--)
                {
                    // Same greedy hill-climb as in Add, stopping at layer 1 because layer 0 gets
                    // the full beam search.
                    bool changed = true;
                    while (changed)
                    {
                        changed = false;
                        var neighbors = GetNeighborsSnapshot(currObj, level);
                        foreach (int neighborId in neighbors)
                        {
                            if (_nodes.TryGetValue(neighborId, out var neighborNode))
                            {
                                float d = ComputeCosineDistance(qVec, neighborNode.Vector);
                                if (d < currDist)
                                {
                                    currDist = d;
                                    currObj = neighborId;
                                    changed = true;
                                }
                            }
                        }
                    }
                }

                // 2. Beam search at level 0
                var searchResults = SearchLayer(qVec, currObj, Math.Max(ef, k), 0);
                // The beam is at least k wide, and SearchLayer's list is sorted ascending, so
                // Take(k) keeps the k closest; fewer come back when the reachable graph is
                // smaller.
                return searchResults.Take(k)
                    .Select(r => (r.Item1, r.Item2))
                    .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Beam search for a specific graph layer.
        /// </summary>
        private List<(int Id, float Distance)> SearchLayer(float[] qVec, int entryPoint, int ef, int level)
        {
            // Precondition: entryPoint must be in _nodes, since the indexer below throws
            // otherwise. Marking it visited up front keeps it from being scored twice.
            var visited = new HashSet<int> { entryPoint };
            
            // Candidates queue: min-heap by distance (closest first)
            var candidates = new PriorityQueue<int, float>();
            
            // Results set: max-heap by distance (furthest first)
            var results = new PriorityQueue<int, float>();

            float entryDist = ComputeCosineDistance(qVec, _nodes[entryPoint].Vector);
            candidates.Enqueue(entryPoint, entryDist);
            results.Enqueue(entryPoint, -entryDist); // Negate distance to implement max-heap using min-heap

            while (candidates.Count > 0)
            {
                // Cannot fail, because the loop runs only while candidates is non-empty.
                candidates.TryDequeue(out int currId, out float distToCurr);

                // Termination condition: if closest candidate is further than the furthest result,
                // and results has at least 'ef' items, stop searching.
                results.TryPeek(out int furthestId, out float negFurthestDist);
                // results always holds at least one item, since trimming happens only above ef and
                // callers pass ef of at least 1. Example with ef = 2 and results at 0.1 and 0.4: a
                // candidate at 0.5 ends the search, one at 0.3 is still expanded.
                if (distToCurr > -negFurthestDist && results.Count >= ef)
                {
                    break;
                }

                var neighbors = GetNeighborsSnapshot(currId, level);
                foreach (int neighborId in neighbors)
                {
                    // Add returns false for ids already seen, including ones scored and rejected,
                    // so each node is scored at most once per search.
                    if (visited.Add(neighborId))
                    {
                        if (_nodes.TryGetValue(neighborId, out var neighborNode))
                        {
                            float dist = ComputeCosineDistance(qVec, neighborNode.Vector);
                            
                            results.TryPeek(out _, out float neg);
                            // Admitted when closer than the current furthest result or while fewer
                            // than ef results exist; each admitted node is also queued for
                            // expansion.
                            if (dist < -neg || results.Count < ef)
                            {
                                candidates.Enqueue(neighborId, dist);
                                results.Enqueue(neighborId, -dist);

                                if (results.Count > ef)
                                {
                                    // With negated priorities the minimum is the largest distance,
                                    // so this drops the furthest result.
                                    results.Dequeue(); // Drop furthest
                                }
                            }
                        }
                    }
                }
            }

            // Extract results from max-heap and sort ascending (closest first)
            var list = new List<(int Id, float Distance)>(results.Count);
            // Dequeuing the negated heap yields furthest first; restoring the sign and sorting
            // gives ascending distance.
            while (results.TryDequeue(out int id, out float neg))
            {
                list.Add((id, -neg));
            }
            list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return list;
        }

        /// <summary>
        /// Copies the list under its lock so the caller can iterate while Add appends to or prunes
        /// it; an unknown id or a layer above the node's top gives an empty list.
        /// </summary>
        private List<int> GetNeighborsSnapshot(int nodeId, int level)
        {
            if (_nodes.TryGetValue(nodeId, out var node) && level <= node.Level)
            {
                lock (node.Neighbors[level])
                {
                    return node.Neighbors[level].ToList();
                }
            }
            return new List<int>();
        }

        /// <summary>
        /// Candidates arrive sorted ascending, so the first maxM are the closest.
        /// </summary>
        private static List<(int Id, float Distance)> SelectNeighbors(List<(int Id, float Distance)> candidates, int maxM)
        {
            return candidates.Take(maxM).ToList();
        }

        /// <summary>
        /// Called while holding the lock on node.Neighbors[level]. Rescores each linked id against
        /// this node, drops ids no longer in the dictionary, and keeps the maxM closest; with maxM
        /// 16 and a 17th link, the furthest of the 17 goes.
        /// </summary>
        private void ShrinkNeighbors(HnswNode node, int level, int maxM)
        {
            var weightedList = new List<(int Id, float Distance)>(node.Neighbors[level].Count);
            foreach (int nId in node.Neighbors[level])
            {
                if (_nodes.TryGetValue(nId, out var n))
                {
                    weightedList.Add((nId, ComputeCosineDistance(node.Vector, n.Vector)));
                }
            }

            weightedList.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            node.Neighbors[level].Clear();
            node.Neighbors[level].AddRange(weightedList.Take(maxM).Select(p => p.Id));
        }

        /// <summary>
        /// Clears all nodes from the index and resets entry point.
        /// </summary>
        public void Clear()
        {
            // The write lock waits for running searches and inserts, so none of them sees a
            // half-cleared graph.
            _lock.EnterWriteLock();
            try
            {
                _nodes.Clear();
                _entryPointId = -1;
                _maxLevel = -1;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        #region Helpers

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static void NormalizeVectorInPlace(float[] vec)
        {
            // Squares are summed in double; an all-zero vector has norm 0 and stays zero, giving
            // distance 1 to any other vector.
            double norm = 0.0;
            for (int i = 0; i < vec.Length; i++)
            {
                norm += vec[i] * vec[i];
            }
            if (norm > 0)
            {
                float invNorm = (float)(1.0 / Math.Sqrt(norm));
                for (int i = 0; i < vec.Length; i++)
                {
                    vec[i] *= invNorm;
                }
            }
        }

        /// <summary>
        /// Computes Cosine Distance between two normalized vectors using System.Numerics.Vector&lt;float&gt; SIMD.
        /// Since vectors are L2 normalized, Cosine Distance = 1.0 - DotProduct.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static float ComputeCosineDistance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
        {
            // Lane count depends on the hardware, for example 8 floats with 256-bit registers,
            // where 512 dimensions take 64 wide steps and leave no scalar tail. b must be at least
            // as long as a, since its slices are cut at a's offsets.
            int vectorSize = Vector<float>.Count;
            var vSum = Vector<float>.Zero;

            int i = 0;
            for (; i <= a.Length - vectorSize; i += vectorSize)
            {
                var va = new Vector<float>(a.Slice(i, vectorSize));
                var vb = new Vector<float>(b.Slice(i, vectorSize));
                vSum += va * vb;
            }

            // Dot with an all-ones vector sums the lanes of the accumulated products.
            float dot = Vector.Dot(vSum, Vector<float>.One);

            for (; i < a.Length; i++)
            {
                dot += a[i] * b[i];
            }

            // Unit vectors give 0 when identical, 1 when orthogonal and 2 when opposite; the clamp
            // removes small float overshoot past those bounds.
            return Math.Clamp(1.0f - dot, 0.0f, 2.0f);
        }

        #endregion
    }
}
