/*
 * Turns GPS coordinates into "place, region, country" labels offline by searching a
 * two-dimensional KD-tree of known places. The constructor builds the tree from a built-in seed
 * list, then starts a background task that looks for a SQLite city database and, if one is found,
 * rebuilds the tree from its rows through LoadFromSqliteAsync and LoadPlaces. ResolveLocation,
 * ResolveLocationWithFallback and IsLocationConsistent all run the same nearest-place search over
 * the shared _root, then check the match with a great-circle distance. FindPlace scans the flat
 * _allPlaces list by text instead, so the tree and the list are replaced together whenever a new
 * place set is loaded.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Offline spatial database for resolving GPS coordinates into place names.
    /// Supports world cities/coordinates. Uses a 2D KD-tree for nearest-place lookups.
    /// </summary>
    public class GeoSpatialService
    {
        /// <summary>
        /// Optional; every log call goes through ?. so the service works without a logger.
        /// </summary>
        private readonly ILogger<GeoSpatialService>? _logger;
        /// <summary>
        /// Root of the KD-tree that every coordinate lookup walks. It stays null until a build
        /// succeeds; then the resolve methods return null and IsLocationConsistent falls back to
        /// true after its name checks.
        /// </summary>
        private KdNode? _root;
        /// <summary>
        /// Number of places in the current tree, exposed as PlaceCount and replaced together with
        /// _root.
        /// </summary>
        private int _placeCount;
        /// <summary>
        /// Holds the same places as the tree, unsorted and in their load order, for FindPlace,
        /// whose first-match scans depend on that order.
        /// </summary>
        private List<GeoPlace> _allPlaces = new();

        public GeoSpatialService(ILogger<GeoSpatialService>? logger = null)
        {
            _logger = logger;
            // The seed build runs synchronously here, so lookups work as soon as the object
            // exists; the larger database may replace the tree later.
            InitializeDatabase();
        }

        /// <summary>
        /// Finds the nearest place with the approximate KD-tree search, then accepts it only if the
        /// haversine distance is within maxDistanceKm (50 km by default). A match that is too far,
        /// NaN input or an empty tree gives null.
        /// </summary>
        public string? ResolveLocation(double latitude, double longitude, double maxDistanceKm = 50.0)
        {
            if (_root == null || double.IsNaN(latitude) || double.IsNaN(longitude)) return null;

            // Degrees of longitude shrink toward the poles, and scaling them by cos(latitude)
            // makes SearchNearest's squared-degree distance roughly proportional to ground
            // distance. At latitude 60 the cosine is 0.5, so one degree east counts as half a
            // degree north.
            var cosLat = Math.Cos(latitude * (Math.PI / 180.0));
            var bestDistSq = double.MaxValue;
            GeoPlace? bestPlace = null;

            SearchNearest(_root, latitude, longitude, cosLat, ref bestDistSq, ref bestPlace);

            if (bestPlace == null) return null;

            // The search's squared-degree figure is not in kilometres, so the real distance is
            // recomputed for the cut-off.
            var distKm = HaversineDistanceKm(latitude, longitude, bestPlace.Latitude, bestPlace.Longitude);
            if (distKm > maxDistanceKm) return null;

            // Builds "Name, Admin, Country", skipping blank parts and an Admin equal to the Name.
            // Berlin/Berlin/Germany becomes "Berlin, Germany", while Los Angeles gives "Los
            // Angeles, California, United States".
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(bestPlace.Name)) parts.Add(bestPlace.Name);
            if (!string.IsNullOrWhiteSpace(bestPlace.Admin) && !string.Equals(bestPlace.Admin, bestPlace.Name, StringComparison.OrdinalIgnoreCase))
                parts.Add(bestPlace.Admin);
            if (!string.IsNullOrWhiteSpace(bestPlace.Country)) parts.Add(bestPlace.Country);

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Uses the same search and label format as ResolveLocation but has no distance cut-off, so
        /// it returns the nearest place however far away it is. It returns null only for NaN input
        /// or an empty tree.
        /// </summary>
        public string? ResolveLocationWithFallback(double latitude, double longitude)
        {
            if (_root == null || double.IsNaN(latitude) || double.IsNaN(longitude))
                return null;

            var cosLat = Math.Cos(latitude * (Math.PI / 180.0));
            var bestDistSq = double.MaxValue;
            GeoPlace? bestPlace = null;

            SearchNearest(_root, latitude, longitude, cosLat, ref bestDistSq, ref bestPlace);

            if (bestPlace == null)
                return null;

            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(bestPlace.Name))
                parts.Add(bestPlace.Name);
            if (!string.IsNullOrWhiteSpace(bestPlace.Admin) && !string.Equals(bestPlace.Admin, bestPlace.Name, StringComparison.OrdinalIgnoreCase))
                parts.Add(bestPlace.Admin);
            if (!string.IsNullOrWhiteSpace(bestPlace.Country))
                parts.Add(bestPlace.Country);

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Checks whether a location label plausibly matches the coordinates. Blank labels and a
        /// fixed set of placeholder labels are rejected, while missing coordinates or a missing
        /// tree let the label pass.
        /// </summary>
        public bool IsLocationConsistent(double latitude, double longitude, string locationName)
        {
            if (string.IsNullOrWhiteSpace(locationName)) return false;
            // NaN coordinates leave nothing to contradict, so any non-blank label passes.
            if (double.IsNaN(latitude) || double.IsNaN(longitude)) return true;

            var trimmedName = locationName.Trim();
            // These generic labels are compared case-insensitively after trimming. They name no
            // place, so they are reported as inconsistent whenever coordinates are present.
            if (string.Equals(trimmedName, "Unknown", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedName, "Unresolved", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedName, "Scenic Spot", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedName, "Office", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedName, "Event Hall", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedName, "Seaside", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Without a tree there is no reference point, so the label is accepted.
            if (_root == null) return true;

            var cosLat = Math.Cos(latitude * (Math.PI / 180.0));
            var bestDistSq = double.MaxValue;
            GeoPlace? bestPlace = null;

            SearchNearest(_root, latitude, longitude, cosLat, ref bestDistSq, ref bestPlace);

            if (bestPlace != null)
            {
                var distKm = HaversineDistanceKm(latitude, longitude, bestPlace.Latitude, bestPlace.Longitude);
                // Within 75 km the nearest place is trusted. A label mentioning its name, region
                // or country passes, and a label mentioning none of them fails when a country is
                // known. Near Paris, "Lyon, France" passes on the country match while "Tokyo,
                // Japan" fails.
                if (distKm <= 75.0)
                {
                    if (trimmedName.Contains(bestPlace.Name, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(bestPlace.Admin) && trimmedName.Contains(bestPlace.Admin, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(bestPlace.Country) && trimmedName.Contains(bestPlace.Country, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }

                    // This is reached only when none of the three matched. With a blank Country
                    // the check falls through and the label is accepted.
                    if (!string.IsNullOrWhiteSpace(bestPlace.Country) && !trimmedName.Contains(bestPlace.Country, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                else if (distKm > 150.0 && trimmedName.Contains(bestPlace.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // When even the nearest place is over 150 km away, a label naming that place
                    // is contradicted by the distance. Between 75 and 150 km nothing is decided,
                    // and the method returns true.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Recursive nearest-neighbour search. Each visited place is compared by squared distance
        /// in degrees, with longitude scaled by cosLat, and bestDistSq and bestPlace carry the
        /// running best across calls. The child on the query's side of the split is searched first
        /// so the best shrinks early. The other child is searched only when the squared gap to the
        /// splitting line is below the current best, because nothing beyond that line could be
        /// closer.
        /// </summary>
        private static void SearchNearest(KdNode? node, double lat, double lon, double cosLat, ref double bestDistSq, ref GeoPlace? bestPlace)
        {
            if (node == null) return;

            // The distance stays squared because only comparisons are made, so no square root is
            // needed.
            var dLat = lat - node.Place.Latitude;
            var dLon = (lon - node.Place.Longitude) * cosLat;
            var distSq = dLat * dLat + dLon * dLon;

            // Strict less-than keeps the first-found place when two are equally distant.
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                bestPlace = node.Place;
            }

            var axisDiff = node.Axis == 0 ? (lat - node.Place.Latitude) : (lon - node.Place.Longitude);
            // Latitude splits use the raw degree gap and longitude splits the cosLat-scaled gap,
            // matching the units of distSq so the pruning test compares like with like.
            var axisDiffDist = node.Axis == 0 ? axisDiff : axisDiff * cosLat;

            // A negative difference puts the query below the split value, the side BuildKdTree
            // sends to Left. Equal values search the right side first.
            var first = axisDiff < 0 ? node.Left : node.Right;
            var second = axisDiff < 0 ? node.Right : node.Left;

            SearchNearest(first, lat, lon, cosLat, ref bestDistSq, ref bestPlace);

            // Example: if the best so far is 0.04 (0.2 degrees away) and the query is 0.3 degrees
            // from the split, 0.09 is not below 0.04, so the far subtree is skipped.
            if (axisDiffDist * axisDiffDist < bestDistSq)
            {
                SearchNearest(second, lat, lon, cosLat, ref bestDistSq, ref bestPlace);
            }
        }

        /// <summary>
        /// Great-circle distance on a sphere of radius 6371 km, taking inputs in degrees. One
        /// degree of latitude along a meridian comes out at about 111.2 km.
        /// </summary>
        private static double HaversineDistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371.0; // Earth radius in km
            var dLat = (lat2 - lat1) * (Math.PI / 180.0);
            var dLon = (lon2 - lon1) * (Math.PI / 180.0);

            var a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
                    Math.Cos(lat1 * (Math.PI / 180.0)) * Math.Cos(lat2 * (Math.PI / 180.0)) *
                    Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);

            // Atan2 of sqrt(a) and sqrt(1-a) gives the central angle in radians, and multiplying
            // by R turns it into kilometres.
            var c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));
            return R * c;
        }

        // --- Real World Cities Database Integration ---

        public int PlaceCount => _placeCount;
        /// <summary>
        /// Becomes true after the first LoadPlaces call with a non-empty list, whether the list
        /// comes from the SQLite load or from a caller. No shown code sets it back to false.
        /// </summary>
        public bool IsWorldDatabaseLoaded { get; private set; }

        /// <summary>
        /// Loads world cities into the KD-tree spatial database dynamically.
        /// </summary>
        public void LoadPlaces(List<GeoPlace> places)
        {
            // A null or empty list is ignored, and the current tree, count and list stay as they
            // were.
            if (places == null || places.Count == 0) return;
            // The copy is taken before BuildKdTree sorts the given list in place. So _allPlaces
            // keeps the input order while the caller's list ends up sorted by latitude.
            _allPlaces = new List<GeoPlace>(places);
            _placeCount = places.Count;
            // The new tree is fully built before it is assigned, so _root moves from the old tree
            // straight to the complete new one.
            _root = BuildKdTree(places, 0);
            IsWorldDatabaseLoaded = true;
        }

        /// <summary>
        /// Typeahead location lookup by query string matching place names, states, or countries.
        /// </summary>
        public GeoPlace? FindPlace(string query)
        {
            // Blank queries or an empty list give null. Otherwise three case-insensitive passes
            // over _allPlaces each return their first hit in list order: exact name, then name
            // prefix, then a substring of name, region or country. With only the seed list, "san"
            // has no exact match, and the prefix pass returns San Antonio, the first "San" entry.
            if (string.IsNullOrWhiteSpace(query) || _allPlaces.Count == 0) return null;
            var q = query.Trim();

            var exact = _allPlaces.FirstOrDefault(p => string.Equals(p.Name, q, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            var startsWith = _allPlaces.FirstOrDefault(p => p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase));
            if (startsWith != null) return startsWith;

            // Admin and Country get a blank check here but Name does not. A query naming only a
            // country, such as "Japan", returns the first place listed in that country.
            var contains = _allPlaces.FirstOrDefault(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                                         (!string.IsNullOrWhiteSpace(p.Admin) && p.Admin.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                                                         (!string.IsNullOrWhiteSpace(p.Country) && p.Country.Contains(q, StringComparison.OrdinalIgnoreCase)));
            return contains;
        }

        /// <summary>
        /// Asynchronously parses the provided SQLite database of world cities directly into the KD-Tree.
        /// </summary>
        public async Task<bool> LoadFromSqliteAsync(string sqlitePath)
        {
            // Returns false for a missing file, a query that yields no rows, or any exception, and
            // the current tree stays in place in each of these cases.
            if (!File.Exists(sqlitePath)) return false;

            try
            {
                var sw = Stopwatch.StartNew();
                // Capacity is set ahead of time to cut list growth for a large city table.
                var places = new List<GeoPlace>(160000);

                // Opening and reading run on a thread-pool thread so the synchronous SQLite I/O
                // does not block the caller's thread.
                await Task.Run(() =>
                {
                    // Read-only connection, since the file is only queried.
                    using var connection = new SqliteConnection($"Data Source={sqlitePath};Mode=ReadOnly;Cache=Shared;");
                    connection.Open();
                    using var command = connection.CreateCommand();
                    // IFNULL turns missing state or country joins into empty strings so GetString
                    // does not meet NULL, and CAST AS REAL lets GetDouble read coordinates stored
                    // as text. Rows without coordinates are filtered out, and the column order
                    // here is the order the reader indexes below.
                    command.CommandText = @"
                        SELECT c.name, IFNULL(s.name, ''), IFNULL(co.name, ''), CAST(c.latitude AS REAL), CAST(c.longitude AS REAL)
                        FROM cities c
                        LEFT JOIN states s ON c.state_id = s.id
                        LEFT JOIN countries co ON c.country_id = co.id
                        WHERE c.latitude IS NOT NULL AND c.longitude IS NOT NULL;
                    ";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        var name = reader.GetString(0);
                        var admin = reader.GetString(1);
                        var country = reader.GetString(2);
                        var lat = reader.GetDouble(3);
                        var lon = reader.GetDouble(4);
                        places.Add(new GeoPlace(name, admin, country, lat, lon));
                    }
                }).ConfigureAwait(false);

                // Places reach LoadPlaces only after the whole read succeeds, so a failure partway
                // through leaves the existing tree untouched.
                if (places.Count > 0)
                {
                    LoadPlaces(places);
                    // The elapsed time includes the KD-tree build done inside LoadPlaces.
                    _logger?.LogInformation("GeoSpatialService successfully loaded {Count:N0} world cities from {Path} in {Ms} ms.", places.Count, sqlitePath, sw.ElapsedMilliseconds);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to load world cities database from {Path}", sqlitePath);
            }
            return false;
        }

        /// <summary>
        /// Probes the candidate paths in order and returns the full path of the first file that
        /// exists, or null when none do.
        /// </summary>
        private static string? FindWorldSqlitePath()
        {
            // Each candidate is an Assets folder under the application base directory, the current
            // directory or its parent, plus one absolute path.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "world.sqlite3"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "world.sqlite3"),
                Path.Combine(Directory.GetCurrentDirectory(), "Assets", "world.sqlite3"),
                Path.Combine(Directory.GetCurrentDirectory(), "..", "Assets", "world.sqlite3"),
                @"D:\Code\PhotoOrganizerAI\Assets\world.sqlite3"
            };
            foreach (var c in candidates)
            {
                // A path error on one candidate is swallowed so the next candidate is still tried.
                try
                {
                    if (File.Exists(c))
                    {
                        return Path.GetFullPath(c);
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Startup has two stages: the seed list gives a working tree at once, then a
        /// fire-and-forget task tries to replace it with the full city database.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                var defaultPlaces = LoadDefaultPlaces();
                // The copy is made before BuildKdTree sorts defaultPlaces in place, so the seed
                // order is kept for FindPlace.
                _allPlaces = new List<GeoPlace>(defaultPlaces);
                _placeCount = defaultPlaces.Count;
                _root = BuildKdTree(defaultPlaces, 0);
                _logger?.LogInformation("GeoSpatialService initialized with {Count:N0} global seed places.", _placeCount);

                // Load the full world city list in the background
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var sql = FindWorldSqlitePath();
                        if (!string.IsNullOrEmpty(sql))
                        {
                            await LoadFromSqliteAsync(sql).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches anything escaping the path probe or the load and logs it only at
                        // debug level.
                        _logger?.LogDebug(ex, "Background world.sqlite3 load failed.");
                    }
                });
            }
            catch (Exception ex)
            {
                // If the seed build fails, _root stays null and the lookup methods fall back to
                // their empty-tree results.
                _logger?.LogWarning(ex, "Failed to build GeoSpatialService KD-Tree.");
            }
        }

        /// <summary>
        /// Builds a balanced KD-tree by median split, alternating latitude at even depths and
        /// longitude at odd depths. Each call sorts its list in place on the current axis, takes
        /// the middle element as the node and recurses on copies of the two halves, which leaves
        /// the top-level list sorted by latitude.
        /// </summary>
        private static KdNode? BuildKdTree(List<GeoPlace> places, int depth)
        {
            if (places.Count == 0) return null;

            var axis = depth % 2;
            if (axis == 0)
            {
                places.Sort((a, b) => a.Latitude.CompareTo(b.Latitude));
            }
            else
            {
                places.Sort((a, b) => a.Longitude.CompareTo(b.Longitude));
            }

            // Example: five places give mid 2, with two places on each side; two places give mid
            // 1, with one on the left and none on the right. Places equal to the median on the
            // axis can land on either side.
            var mid = places.Count / 2;
            var node = new KdNode(places[mid], axis);

            var leftList = places.GetRange(0, mid);
            // The median at index mid is left out of both halves because it is stored in the node
            // itself.
            var rightList = places.GetRange(mid + 1, places.Count - (mid + 1));

            node.Left = BuildKdTree(leftList, depth + 1);
            node.Right = BuildKdTree(rightList, depth + 1);

            return node;
        }

        /// <summary>
        /// Tree node holding one place and the axis it splits on, where 0 compares latitude and 1
        /// longitude. Left and Right stay mutable because BuildKdTree fills them after the node is
        /// constructed.
        /// </summary>
        private sealed class KdNode
        {
            public GeoPlace Place;
            public KdNode? Left;
            public KdNode? Right;
            public int Axis;

            public KdNode(GeoPlace place, int axis)
            {
                Place = place;
                Axis = axis;
            }
        }

        /// <summary>
        /// Returns a new hard-coded seed list of major cities and landmarks on every call, so
        /// callers may sort it freely. Each entry gives name, region, country, then latitude and
        /// longitude in decimal degrees, with south and west negative.
        /// </summary>
        private static List<GeoPlace> LoadDefaultPlaces()
        {
            return new List<GeoPlace>
            {
                // United States
                new GeoPlace("New York", "New York", "United States", 40.7128, -74.0060),
                new GeoPlace("Los Angeles", "California", "United States", 34.0522, -118.2437),
                new GeoPlace("Chicago", "Illinois", "United States", 41.8781, -87.6298),
                new GeoPlace("Houston", "Texas", "United States", 29.7604, -95.3698),
                new GeoPlace("Phoenix", "Arizona", "United States", 33.4484, -112.0740),
                new GeoPlace("Philadelphia", "Pennsylvania", "United States", 39.9526, -75.1652),
                new GeoPlace("San Antonio", "Texas", "United States", 29.4241, -98.4936),
                new GeoPlace("San Diego", "California", "United States", 32.7157, -117.1611),
                new GeoPlace("Dallas", "Texas", "United States", 32.7767, -96.7970),
                new GeoPlace("San Jose", "California", "United States", 37.3382, -121.8863),
                new GeoPlace("Austin", "Texas", "United States", 30.2672, -97.7431),
                new GeoPlace("Jacksonville", "Florida", "United States", 30.3322, -81.6557),
                new GeoPlace("San Francisco", "California", "United States", 37.7749, -122.4194),
                new GeoPlace("Seattle", "Washington", "United States", 47.6062, -122.3321),
                new GeoPlace("Denver", "Colorado", "United States", 39.7392, -104.9903),
                new GeoPlace("Washington", "District of Columbia", "United States", 38.9072, -77.0369),
                new GeoPlace("Boston", "Massachusetts", "United States", 42.3601, -71.0589),
                new GeoPlace("Miami", "Florida", "United States", 25.7617, -80.1918),
                new GeoPlace("Atlanta", "Georgia", "United States", 33.7490, -84.3880),
                new GeoPlace("Las Vegas", "Nevada", "United States", 36.1699, -115.1398),
                new GeoPlace("Portland", "Oregon", "United States", 45.5152, -122.6784),
                new GeoPlace("Honolulu", "Hawaii", "United States", 21.3069, -157.8583),
                new GeoPlace("Anchorage", "Alaska", "United States", 61.2181, -149.9003),
                new GeoPlace("Orlando", "Florida", "United States", 28.5383, -81.3792),
                new GeoPlace("New Orleans", "Louisiana", "United States", 29.9511, -90.0715),
                new GeoPlace("Grand Canyon", "Arizona", "United States", 36.0544, -112.1401),
                new GeoPlace("Yosemite Valley", "California", "United States", 37.7456, -119.5936),
                new GeoPlace("Yellowstone", "Wyoming", "United States", 44.4280, -110.5885),

                // Canada
                new GeoPlace("Toronto", "Ontario", "Canada", 43.6532, -79.3832),
                new GeoPlace("Montreal", "Quebec", "Canada", 45.5017, -73.5673),
                new GeoPlace("Vancouver", "British Columbia", "Canada", 49.2827, -123.1207),
                new GeoPlace("Calgary", "Alberta", "Canada", 51.0447, -114.0719),
                new GeoPlace("Ottawa", "Ontario", "Canada", 45.4215, -75.6972),
                new GeoPlace("Banff", "Alberta", "Canada", 51.1784, -115.5708),

                // Mexico
                new GeoPlace("Mexico City", "CDMX", "Mexico", 19.4326, -99.1332),
                new GeoPlace("Cancun", "Quintana Roo", "Mexico", 21.1619, -86.8515),
                new GeoPlace("Guadalajara", "Jalisco", "Mexico", 20.6597, -103.3496),
                new GeoPlace("Monterrey", "Nuevo Leon", "Mexico", 25.6866, -100.3161),

                // United Kingdom / Ireland
                new GeoPlace("London", "England", "United Kingdom", 51.5074, -0.1278),
                new GeoPlace("Edinburgh", "Scotland", "United Kingdom", 55.9533, -3.1883),
                new GeoPlace("Manchester", "England", "United Kingdom", 53.4808, -2.2426),
                new GeoPlace("Dublin", "Leinster", "Ireland", 53.3498, -6.2603),

                // France
                new GeoPlace("Paris", "Ile-de-France", "France", 48.8566, 2.3522),
                new GeoPlace("Nice", "Provence-Alpes-Cote d'Azur", "France", 43.7102, 7.2620),
                new GeoPlace("Lyon", "Auvergne-Rhone-Alpes", "France", 45.7640, 4.8357),
                new GeoPlace("Marseille", "Provence-Alpes-Cote d'Azur", "France", 43.2965, 5.3698),

                // Germany
                new GeoPlace("Berlin", "Berlin", "Germany", 52.5200, 13.4050),
                new GeoPlace("Munich", "Bavaria", "Germany", 48.1351, 11.5820),
                new GeoPlace("Frankfurt", "Hesse", "Germany", 50.1109, 8.6821),
                new GeoPlace("Hamburg", "Hamburg", "Germany", 53.5511, 9.9937),

                // Netherlands / Belgium
                new GeoPlace("Amsterdam", "North Holland", "Netherlands", 52.3676, 4.9041),
                new GeoPlace("Rotterdam", "South Holland", "Netherlands", 51.9244, 4.4777),
                new GeoPlace("Brussels", "Brussels-Capital", "Belgium", 50.8503, 4.3517),

                // Switzerland / Austria
                new GeoPlace("Zurich", "Zurich", "Switzerland", 47.3769, 8.5417),
                new GeoPlace("Geneva", "Geneva", "Switzerland", 46.2044, 6.1432),
                new GeoPlace("Vienna", "Vienna", "Austria", 48.2082, 16.3738),
                new GeoPlace("Salzburg", "Salzburg", "Austria", 47.8095, 13.0550),

                // Italy
                new GeoPlace("Rome", "Lazio", "Italy", 41.9028, 12.4964),
                new GeoPlace("Milan", "Lombardy", "Italy", 45.4642, 9.1900),
                new GeoPlace("Venice", "Veneto", "Italy", 45.4408, 12.3155),
                new GeoPlace("Florence", "Tuscany", "Italy", 43.7696, 11.2558),
                new GeoPlace("Naples", "Campania", "Italy", 40.8518, 14.2681),

                // Spain / Portugal
                new GeoPlace("Madrid", "Community of Madrid", "Spain", 40.4168, -3.7038),
                new GeoPlace("Barcelona", "Catalonia", "Spain", 41.3851, 2.1734),
                new GeoPlace("Seville", "Andalusia", "Spain", 37.3891, -5.9845),
                new GeoPlace("Valencia", "Valencian Community", "Spain", 39.4699, -0.3763),
                new GeoPlace("Lisbon", "Lisbon", "Portugal", 38.7223, -9.1393),
                new GeoPlace("Porto", "Porto", "Portugal", 41.1579, -8.6291),

                // Greece
                new GeoPlace("Athens", "Attica", "Greece", 37.9838, 23.7275),
                new GeoPlace("Santorini", "South Aegean", "Greece", 36.3932, 25.4615),

                // Nordics / Eastern Europe / Turkey
                new GeoPlace("Stockholm", "Stockholm", "Sweden", 59.3293, 18.0686),
                new GeoPlace("Oslo", "Oslo", "Norway", 59.9139, 10.7522),
                new GeoPlace("Copenhagen", "Capital Region", "Denmark", 55.6761, 12.5683),
                new GeoPlace("Helsinki", "Uusimaa", "Finland", 60.1699, 24.9384),
                new GeoPlace("Reykjavik", "Capital Region", "Iceland", 64.1466, -21.9426),
                new GeoPlace("Prague", "Prague", "Czech Republic", 50.0755, 14.4378),
                new GeoPlace("Warsaw", "Masovian", "Poland", 52.2297, 21.0122),
                new GeoPlace("Krakow", "Lesser Poland", "Poland", 50.0647, 19.9450),
                new GeoPlace("Budapest", "Central Hungary", "Hungary", 47.4979, 19.0402),
                new GeoPlace("Bucharest", "Bucharest", "Romania", 44.4268, 26.1025),
                new GeoPlace("Istanbul", "Istanbul", "Turkey", 41.0082, 28.9784),

                // East Asia
                new GeoPlace("Tokyo", "Tokyo", "Japan", 35.6762, 139.6503),
                new GeoPlace("Osaka", "Osaka", "Japan", 34.6937, 135.5023),
                new GeoPlace("Kyoto", "Kyoto", "Japan", 35.0116, 135.7681),
                new GeoPlace("Seoul", "Seoul", "South Korea", 37.5665, 126.9780),
                new GeoPlace("Busan", "Busan", "South Korea", 35.1796, 129.0756),
                new GeoPlace("Beijing", "Beijing", "China", 39.9042, 116.4074),
                new GeoPlace("Shanghai", "Shanghai", "China", 31.2304, 121.4737),
                new GeoPlace("Hong Kong", "Hong Kong", "Hong Kong", 22.3193, 114.1694),
                new GeoPlace("Taipei", "Taipei", "Taiwan", 25.0330, 121.5654),

                // Southeast Asia
                new GeoPlace("Singapore", "Singapore", "Singapore", 1.3521, 103.8198),
                new GeoPlace("Bangkok", "Bangkok", "Thailand", 13.7563, 100.5018),
                new GeoPlace("Phuket", "Phuket", "Thailand", 7.8804, 98.3923),
                new GeoPlace("Kuala Lumpur", "Federal Territory", "Malaysia", 3.1390, 101.6869),
                new GeoPlace("Jakarta", "Jakarta", "Indonesia", -6.2088, 106.8456),
                new GeoPlace("Bali", "Bali", "Indonesia", -8.4095, 115.1889),
                new GeoPlace("Manila", "Metro Manila", "Philippines", 14.5995, 120.9842),
                new GeoPlace("Hanoi", "Hanoi", "Vietnam", 21.0285, 105.8542),
                new GeoPlace("Ho Chi Minh City", "Ho Chi Minh", "Vietnam", 10.8231, 106.6297),

                // South Asia
                new GeoPlace("Mumbai", "Maharashtra", "India", 19.0760, 72.8777),
                new GeoPlace("Delhi", "Delhi", "India", 28.7041, 77.1025),
                new GeoPlace("Bengaluru", "Karnataka", "India", 12.9716, 77.5946),
                new GeoPlace("Hyderabad", "Telangana", "India", 17.3850, 78.4867),
                new GeoPlace("Chennai", "Tamil Nadu", "India", 13.0827, 80.2707),
                new GeoPlace("Kolkata", "West Bengal", "India", 22.5726, 88.3639),
                new GeoPlace("Agra", "Uttar Pradesh", "India", 27.1767, 78.0081),

                // Middle East
                new GeoPlace("Dubai", "Dubai", "United Arab Emirates", 25.2048, 55.2708),
                new GeoPlace("Abu Dhabi", "Abu Dhabi", "United Arab Emirates", 24.4539, 54.3773),
                new GeoPlace("Doha", "Doha", "Qatar", 25.2854, 51.5310),
                new GeoPlace("Riyadh", "Riyadh", "Saudi Arabia", 24.7136, 46.6753),
                new GeoPlace("Tel Aviv", "Tel Aviv", "Israel", 32.0853, 34.7818),
                new GeoPlace("Jerusalem", "Jerusalem", "Israel", 31.7683, 35.2137),

                // Oceania
                new GeoPlace("Sydney", "New South Wales", "Australia", -33.8688, 151.2093),
                new GeoPlace("Melbourne", "Victoria", "Australia", -37.8136, 144.9631),
                new GeoPlace("Brisbane", "Queensland", "Australia", -27.4698, 153.0251),
                new GeoPlace("Perth", "Western Australia", "Australia", -31.9505, 115.8605),
                new GeoPlace("Adelaide", "South Australia", "Australia", -34.9285, 138.6007),
                new GeoPlace("Cairns", "Queensland", "Australia", -16.9186, 145.7781),
                new GeoPlace("Auckland", "Auckland", "New Zealand", -36.8485, 174.7633),
                new GeoPlace("Wellington", "Wellington", "New Zealand", -41.2865, 174.7762),
                new GeoPlace("Queenstown", "Otago", "New Zealand", -45.0312, 168.6626),

                // South America
                new GeoPlace("Sao Paulo", "Sao Paulo", "Brazil", -23.5505, -46.6333),
                new GeoPlace("Rio de Janeiro", "Rio de Janeiro", "Brazil", -22.9068, -43.1729),
                new GeoPlace("Buenos Aires", "Buenos Aires", "Argentina", -34.6037, -58.3816),
                new GeoPlace("Santiago", "Santiago Metropolitan", "Chile", -33.4489, -70.6693),
                new GeoPlace("Bogota", "Bogota", "Colombia", 4.7110, -74.0721),
                new GeoPlace("Lima", "Lima", "Peru", -12.0464, -77.0428),
                new GeoPlace("Cusco", "Cusco", "Peru", -13.5319, -71.9675),

                // Africa
                new GeoPlace("Cairo", "Cairo", "Egypt", 30.0444, 31.2357),
                new GeoPlace("Giza", "Giza", "Egypt", 30.0131, 31.2089),
                new GeoPlace("Cape Town", "Western Cape", "South Africa", -33.9249, 18.4241),
                new GeoPlace("Johannesburg", "Gauteng", "South Africa", -26.2041, 28.0473),
                new GeoPlace("Nairobi", "Nairobi", "Kenya", -1.2921, 36.8219),
                new GeoPlace("Marrakech", "Marrakech-Safi", "Morocco", 31.6295, -7.9811),
                new GeoPlace("Casablanca", "Casablanca-Settat", "Morocco", 33.5731, -7.5898)
            };
        }
    }
}
