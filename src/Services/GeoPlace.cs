/*
 * Holds a place's name, Admin, country and coordinates as an immutable record compared by value.
 */
namespace PhotoOrganizerAI.Services;

public record GeoPlace(
    string Name,
    string Admin,
    string Country,
    double Latitude,
    double Longitude
);
