/*
 * Decides whether a path names an image by its extension, so "Photo.JPG" matches because the
 * extension is lowercased before lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PhotoOrganizerAI.Utilities;

public static class ImageFileExtensions
{
    /// <summary>
    /// Entries must stay lowercase, since this set uses case-sensitive default comparison and
    /// IsImage lowercases extensions first.
    /// </summary>
    public static readonly HashSet<string> Allowed = new()
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif", ".webp", ".heic", ".heif"
    };

    public static bool IsImage(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Allowed.Contains(ext);
    }
}
