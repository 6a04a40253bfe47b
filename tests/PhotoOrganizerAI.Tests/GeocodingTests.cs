using PhotoOrganizerAI.Services;
using Xunit;

namespace PhotoOrganizerAI.Tests;

public class GeocodingTests
{
    [Fact]
    public void ResolvesCoordinatesToNearestPlaceAndRejectsFarOnes()
    {
        var geo = new GeoSpatialService();

        Assert.Equal("Paris, Ile-de-France, France", geo.ResolveLocation(48.85, 2.35));
        // Mid-Atlantic: nothing within the 50 km limit, but the fallback still names the nearest place.
        Assert.Null(geo.ResolveLocation(0.0, -30.0));
        Assert.NotNull(geo.ResolveLocationWithFallback(0.0, -30.0));
        Assert.True(geo.IsLocationConsistent(48.85, 2.35, "Paris, France"));
        Assert.False(geo.IsLocationConsistent(48.85, 2.35, "Rome, Italy"));
    }
}
