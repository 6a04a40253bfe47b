/*
 * Writes location metadata into an image file through the Windows storage APIs: coordinates as a
 * native geotag, and a place name as title, subject and keywords. The coordinate-only method
 * forwards to the general one with no name. Each of the two writes is tried on its own, and a
 * failure in either is only logged at debug level. The result is false only when the path is
 * missing or an error escapes outside those two steps, such as when the storage file cannot be
 * opened.
 */
using Microsoft.Extensions.Logging;

namespace PhotoOrganizerAI.Services;

public class ExifWriterService
{
    private readonly ILogger<ExifWriterService>? _logger;

    public ExifWriterService(ILogger<ExifWriterService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// A null name means only the geotag step can run.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage)> WriteLocationExifAsync(string filePath, double latitude, double longitude)
    {
        return await WriteLocationMetadataAsync(filePath, latitude, longitude, null);
    }

    public async Task<(bool Success, string ErrorMessage)> WriteLocationMetadataAsync(string filePath, double? latitude, double? longitude, string? locationName)
    {
        // A blank or missing path returns early without calling the storage APIs.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return (false, "File does not exist.");
        }

        try
        {
            // The storage lookup needs an absolute path, so a relative one is first expanded
            // against the current directory.
            var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(filePath));
            
            // 1. Write native GPS Geotag (if coordinates are present)
            if (latitude.HasValue && longitude.HasValue && !double.IsNaN(latitude.Value) && !double.IsNaN(longitude.Value))
            {
                // This step is skipped if either coordinate is null or NaN, so a half-known
                // position is never written.
                try
                {
                    var geopoint = new Windows.Devices.Geolocation.Geopoint(new Windows.Devices.Geolocation.BasicGeoposition
                    {
                        Latitude = latitude.Value,
                        Longitude = longitude.Value
                    });

                    await Windows.Storage.FileProperties.GeotagHelper.SetGeotagAsync(storageFile, geopoint);
                }
                catch (Exception ex)
                {
                    // A geotag failure is swallowed: the name step still runs and the call still
                    // reports success.
                    _logger?.LogDebug(ex, "GeotagHelper failed for {Path}", filePath);
                }
            }

            // 2. Write Windows Property Keywords & Title (Location Name)
            if (!string.IsNullOrWhiteSpace(locationName) && locationName != "Unknown" && locationName != "Unresolved")
            {
                // Names equal to "Unknown" or "Unresolved" are treated as placeholders and not
                // written.
                try
                {
                    var properties = new Dictionary<string, object>
                    {
                        { "System.Title", locationName },
                        { "System.Subject", locationName },
                        { "System.Keywords", new[] { locationName } }
                    };
                    await storageFile.Properties.SavePropertiesAsync(properties);
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "SavePropertiesAsync failed for {Path}", filePath);
                }
            }

            // Success only means the file was opened; either write may have failed and been
            // logged.
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to write location metadata to photo file {FilePath}", filePath);
            return (false, ex.Message);
        }
    }
}
