/*
 * A plain record of one contact from an external provider, holding name, work and contact fields,
 * optional photo and face-embedding bytes, and an optional matched identity.
 */
using System;

namespace PhotoOrganizerAI.Models;

public class ContactInfo
{
    public int Id { get; set; }
    public int ProfileId { get; set; } = 1;
    public string Provider { get; set; } = string.Empty;
    public string ProviderContactId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string PhotoUrl { get; set; } = string.Empty;
    public byte[]? PhotoBytes { get; set; }
    public byte[]? FaceEmbedding { get; set; }
    /// <summary>
    /// Null means no identity match has been recorded.
    /// </summary>
    public int? MatchedIdentityId { get; set; }
    /// <summary>
    /// Defaults to the object's construction time, in UTC.
    /// </summary>
    public DateTime LastSyncedUtc { get; set; } = DateTime.UtcNow;
}
