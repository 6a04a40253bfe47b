/*
 * Outcome of a contact fetch: success defaults to true, Contacts starts empty, and the other
 * fields describe failures.
 */
using System.Collections.Generic;

namespace PhotoOrganizerAI.Models;

public class ContactFetchResult
{
    public bool IsSuccess { get; set; } = true;
    public List<ContactInfo> Contacts { get; set; } = new();
    public bool IsServiceDisabled { get; set; }
    public bool IsScopeMissing { get; set; }
    public string? ActivationUrl { get; set; }
    public string? ErrorMessage { get; set; }
}
