using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Performs offline reverse geocoding of EXIF GPS coordinates into human-readable place names.
    /// </summary>
    public class LocationService
    {
        private readonly ILogger<LocationService> _logger;
        private readonly GeoSpatialService? _geoSpatial;
        private readonly ConcurrentDictionary<string, string> _sessionCache = new();

        /// <summary>Exposes the offline GeoSpatial engine to ViewModels so GPS-based lookups can be run from UI code.</summary>
        public GeoSpatialService? GeoSpatial => _geoSpatial;

        public LocationService(ILogger<LocationService> logger)
            : this(logger, null)
        {
        }

        public LocationService(ILogger<LocationService> logger, GeoSpatialService? geoSpatial)
        {
            _logger = logger;
            _geoSpatial = geoSpatial;
        }

        /// <summary>
        /// Reverse geocodes GPS coordinates into a human-readable location name.
        /// Uses a session cache keyed by rounded coordinates, then the offline places database
        /// with a fallback lookup.
        /// </summary>
        public virtual Task<string?> GetLocationNameAsync(double latitude, double longitude, System.Threading.CancellationToken token = default)
        {
            if (double.IsNaN(latitude) || double.IsNaN(longitude))
            {
                return Task.FromResult<string?>(null);
            }

            // Key geographic coordinates by rounding to 4 decimal places (~11 meters precision)
            double roundedLat = Math.Round(latitude, 4);
            double roundedLon = Math.Round(longitude, 4);
            // Invariant culture keeps the decimal point fixed, so keys do not change with the
            // user's locale.
            string cacheKey = $"{roundedLat.ToString(CultureInfo.InvariantCulture)},{roundedLon.ToString(CultureInfo.InvariantCulture)}";

            // 1. Fastest: session memory cache
            if (_sessionCache.TryGetValue(cacheKey, out var cached))
            {
                return Task.FromResult<string?>(cached);
            }

            // 2. Offline database lookup
            if (_geoSpatial != null)
            {
                // A 50.0 radius is tried first; the fallback runs only when no name comes back.
                var name = _geoSpatial.ResolveLocation(latitude, longitude, 50.0);
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = _geoSpatial.ResolveLocationWithFallback(latitude, longitude);
                }

                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Only non-empty names are cached, so failed lookups are retried on later
                    // calls.
                    _sessionCache[cacheKey] = name;
                    return Task.FromResult<string?>(name);
                }
            }

            return Task.FromResult<string?>(null);
        }

        /// <summary>
        /// Performs forward geocoding of a human-readable place name string into GPS coordinates
        /// (latitude, longitude) and a canonical display name. Returns null if no match is
        /// found. Resolves entirely against the offline database; no network calls.
        /// </summary>
        public virtual Task<(double Latitude, double Longitude, string DisplayName)?> ForwardGeocodeAsync(
            string locationQuery, System.Threading.CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(locationQuery))
            {
                return Task.FromResult<(double, double, string)?>(null);
            }

            if (_geoSpatial != null)
            {
                var place = _geoSpatial.FindPlace(locationQuery);
                if (place != null)
                {
                    var displayParts = new System.Collections.Generic.List<string>(3);
                    if (!string.IsNullOrWhiteSpace(place.Name))
                    {
                        displayParts.Add(place.Name);
                    }
                    // The admin area is skipped when it equals the place name, e.g. "Paris,
                    // France" rather than "Paris, Paris, France".
                    if (!string.IsNullOrWhiteSpace(place.Admin) && !string.Equals(place.Admin, place.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        displayParts.Add(place.Admin);
                    }
                    if (!string.IsNullOrWhiteSpace(place.Country))
                    {
                        displayParts.Add(place.Country);
                    }

                    var displayName = string.Join(", ", displayParts);
                    return Task.FromResult<(double, double, string)?>((place.Latitude, place.Longitude, displayName));
                }
            }

            return Task.FromResult<(double, double, string)?>(null);
        }

        /// <summary>
        /// Second-Line Validation (Section 6.2): Validates and corrects GPS-derived place names
        /// to ensure geographic consistency. If the current name does not match the coordinates,
        /// re-runs reverse geocoding at the same coordinates to get the correct name.
        /// </summary>
        public virtual async Task<(bool swapDetected, string correctedLocation)> ValidateAndCorrectLocationAsync(
            double latitude, double longitude, string? currentLocationName,
            System.Threading.CancellationToken token = default)
        {
            // With no offline engine, the current name is returned unchanged and no swap is
            // reported.
            if (_geoSpatial != null && !_geoSpatial.IsLocationConsistent(latitude, longitude, currentLocationName))
            {
                // A swap was detected: re-geocode at the same spot to get the true place
                var correctedName = await GetLocationNameAsync(latitude, longitude, token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(correctedName))
                {
                    correctedName = _geoSpatial.ResolveLocationWithFallback(latitude, longitude);
                }
                // A swap is reported even if no corrected name was found, in which case the name
                // is empty.
                return (true, correctedName ?? string.Empty);
            }

            return (false, currentLocationName ?? string.Empty);
        }
    }
}
