/*
 * Observable user profile in which each [ObservableProperty] field becomes a generated property
 * that raises change notifications, holding OAuth identity, display details, encrypted tokens and
 * activity state, with FullName derived from the name fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PhotoOrganizerAI.Models;

public partial class Profile : ObservableObject
{
    [ObservableProperty]
    private int id;

    // OAuth data
    [ObservableProperty]
    private string provider = string.Empty;
    [ObservableProperty]
    private string providerAccountId = string.Empty;
    [ObservableProperty]
    private string email = string.Empty;
    
    // Profile details
    [ObservableProperty]
    private string displayName = string.Empty;
    [ObservableProperty]
    private string firstName = string.Empty;
    [ObservableProperty]
    private string lastName = string.Empty;
    [ObservableProperty]
    private string profilePictureUrl = string.Empty;
    [ObservableProperty]
    private byte[]? profilePictureBytes;

    // Sensitive OAuth tokens (Encrypted for security)
    [ObservableProperty]
    private byte[]? encryptedToken;
    [ObservableProperty]
    private byte[]? encryptedRefreshToken;
    [ObservableProperty]
    private DateTime? tokenExpiry;

    // App specific
    [ObservableProperty]
    private DateTime lastActive;
    [ObservableProperty]
    private bool isActive;

    /// <summary>
    /// Computed on each read; nothing shown here raises a change notification for FullName when the
    /// name fields change.
    /// </summary>
    public string FullName
    {
        get
        {
            // A blank FirstName uses DisplayName, otherwise first and last names are joined and
            // trimmed, so "Ann" with an empty LastName gives "Ann" with no trailing space.
            var name = string.IsNullOrWhiteSpace(FirstName) ? DisplayName : $"{FirstName} {LastName}".Trim();
            return string.IsNullOrWhiteSpace(name) ? Email : name;
        }
    }
}
