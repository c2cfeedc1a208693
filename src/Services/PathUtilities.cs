using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Finds and checks XSO Client folders and shortens paths for display.
/// </summary>
public static class PathUtilities
{
    /// <summary>
    /// The client executable that marks a folder as an XSO Client installation.
    /// </summary>
    public const string ClientExecutableName = "FreeSO.exe";

    /// <summary>
    /// True when the folder exists and holds the client executable.
    /// </summary>
    public static bool IsValidXSOClientPath(string? path)
    {
        return !string.IsNullOrEmpty(path)
            && Directory.Exists(path)
            && File.Exists(Path.Combine(path, ClientExecutableName));
    }

    /// <summary>
    /// Returns root when it is a client folder, else the shallowest client folder below it, no
    /// deeper than maxDepth levels. Folders that cannot be read are skipped. Null when none.
    /// </summary>
    public static string? FindXSOClientPath(string? root, int maxDepth)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return null;

        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));
        while (pending.Count > 0)
        {
            var (current, depth) = pending.Dequeue();
            if (IsValidXSOClientPath(current))
                return current;
            if (depth >= maxDepth)
                continue;

            try
            {
                foreach (var child in Directory.GetDirectories(current).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    pending.Enqueue((child, depth + 1));
            }
            catch (Exception)
            {
                // Unreadable folder: skip it
            }
        }
        return null;
    }

    /// <summary>
    /// The path as it is when it fits in maxLength, else its start and end joined by "...".
    /// </summary>
    public static string ShortenPathForDisplay(string path, int maxLength)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= maxLength || maxLength <= 3)
            return path;

        var keep = maxLength - 3;
        var head = keep / 2;
        return path[..head] + "..." + path[^(keep - head)..];
    }
}
