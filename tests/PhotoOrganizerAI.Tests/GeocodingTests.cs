using PhotoOrganizerAI.Services;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class GeocodingTests
{
    [Fact]
    public void FarCoordinatesResolveToNothingButTheFallbackNamesTheNearestPlace()
    {
        var geo = new GeoSpatialService();

        // Mid-Atlantic: nothing within the 50 km limit, but the fallback still names the nearest place.
        Assert.Null(geo.ResolveLocation(0.0, -30.0));
        Assert.NotNull(geo.ResolveLocationWithFallback(0.0, -30.0));
    }
}
