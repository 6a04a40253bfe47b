/*
 * Declares source-generated JSON metadata for string dictionaries and string lists, a record of a
 * geocode mismatch, and disjoint-set helpers where Union merges two sets by linking the roots Find
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PhotoOrganizerAI.Models;

namespace PhotoOrganizerAI.Services
{
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(List<string>))]
    internal partial class CacheServiceJsonContext : JsonSerializerContext
    {
    }

    public record GeocodeMismatchRecord(
        string FilePath,
        double Latitude,
        double Longitude,
        string StoredLocation,
        string ResolvedLocation,
        DateTime DetectedAt);

    public partial class CacheService : IDisposable
    {
        /// <summary>
        /// Returns the root of i's set, compressing the path on the way back.
        /// </summary>
        private static int Find(int i, ref UnionFind uf)
        {
            if (uf.parent[i] == i) return i;
            // Writing the root back into parent[i] flattens the chain, so a later Find from i
            // takes one step.
            return uf.parent[i] = Find(uf.parent[i], ref uf);
        }

        /// <summary>
        /// The roots Find returns decide the merge.
        /// </summary>
        private static void Union(int i, int j, ref UnionFind uf)
        {
            int rootI = Find(i, ref uf);
            int rootJ = Find(j, ref uf);
            if (rootI != rootJ)
            {
                // No rank is kept, so the first root always goes under the second: Union(0,1) then
                // Union(1,2) yields 0→1→2.
                uf.parent[rootI] = rootJ;
            }
        }

        private struct UnionFind
        {
            /// <summary>
            /// An element whose entry equals its own index is a root.
            /// </summary>
            public int[] parent;
        }
    }
}
