using System;
using System.Collections.Generic;
using System.IO;

namespace VoiceEngine;

/// <summary>
/// Resolves API keys from the process environment, then platform user/machine
/// environment variables, then a user-level KEY=VALUE fallback file. The final
/// source lets a user-launched game supply a key without editing a Steam launch
/// option; Core only resolves the configured variable name and never logs the value.
/// </summary>
public static class EnvApiKey
{
    private const string KeyFileName = "api-keys.env";
    /// <summary>
    /// Lazily parsed key file; null means it must be loaded again on the next lookup.
    /// </summary>
    private static Dictionary<string, string>? _fileKeys;

    /// <summary>
    /// The order of registration is the order of search, ahead of the fixed default locations.
    /// </summary>
    private static readonly List<string> _registeredDirectories = new();

    public static void RegisterKeyFileDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        // Duplicates are compared by exact string, so differently written paths to the same folder
        // are both kept.
        if (_registeredDirectories.Contains(directory)) return;
        _registeredDirectories.Add(directory);
        // A new directory can change which file wins, so the cached parse is dropped.
        _fileKeys = null;
    }

    /// <param name="variableName">The environment variable name from config.</param>
    /// <returns>The key, or null when no source has it.</returns>
    public static string? Resolve(string variableName)
    {
        if (string.IsNullOrWhiteSpace(variableName))
            throw new ArgumentException("An environment variable name is required.", nameof(variableName));

        // The process environment takes precedence over persistent variables and the file; an
        // empty value counts as missing.
        var value = Environment.GetEnvironmentVariable(variableName);
        if (!string.IsNullOrEmpty(value)) return value;

        try
        {
            value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.User);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        catch (PlatformNotSupportedException)
        {
            // Keep resolution usable on non-Windows development hosts.
        }
        catch (System.Security.SecurityException)
        {
            // A confined host may not expose persistent user variables.
        }

        try
        {
            value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        catch (PlatformNotSupportedException)
        {
            // Keep resolution usable on non-Windows development hosts.
        }
        catch (System.Security.SecurityException)
        {
            // A confined host may not expose persistent machine variables.
        }

        // The first file found is cached even if it lacks this name; later names are looked up in
        // the same map.
        _fileKeys ??= LoadKeyFile();
        return _fileKeys.TryGetValue(variableName, out var fileValue) ? fileValue : null;
    }

    /// <summary>Reload the fallback file on the next lookup after its contents change.</summary>
    public static void InvalidateKeyFileCache() => _fileKeys = null;

    private static Dictionary<string, string> LoadKeyFile()
    {
        // The first file that exists and reads is used, even if it holds no keys; later candidates
        // are never merged in.
        foreach (var path in CandidatePaths())
        {
            var parsed = TryParse(path);
            if (parsed is not null) return parsed;
        }
        return new Dictionary<string, string>();
    }

    private static IEnumerable<string> CandidatePaths()
    {
        string? explicitPath = null;
        try { explicitPath = Environment.GetEnvironmentVariable("VOICEENGINE_KEYS_FILE"); }
        catch (System.Security.SecurityException) { }
        // An explicit VOICEENGINE_KEYS_FILE path is tried before every registered directory.
        if (!string.IsNullOrWhiteSpace(explicitPath)) yield return explicitPath;

        foreach (var directory in _registeredDirectories)
            yield return Path.Combine(directory, KeyFileName);

        string? baseDirectory = null;
        try { baseDirectory = AppContext.BaseDirectory; }
        catch (Exception) { }
        if (!string.IsNullOrEmpty(baseDirectory))
            yield return Path.Combine(baseDirectory, KeyFileName);

        string? appData = null;
        try { appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        catch (Exception) { }
        if (!string.IsNullOrEmpty(appData))
            yield return Path.Combine(appData, "VoiceEngine", KeyFileName);

        string? home = null;
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        catch (Exception) { }
        if (!string.IsNullOrEmpty(home))
            yield return Path.Combine(home, "Library", "Application Support", "VoiceEngine", KeyFileName);
    }

    private static Dictionary<string, string>? TryParse(string path)
    {
        string[] lines;
        try
        {
            // A missing or unreadable file returns null so the search moves on to the next
            // candidate.
            if (!File.Exists(path)) return null;
            lines = File.ReadAllLines(path);
        }
        catch (Exception)
        {
            return null;
        }

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            var eq = line.IndexOf('=');
            // A line with no '=' or with nothing before it is skipped.
            if (eq <= 0) continue;
            var name = line[..eq].Trim();
            // The value keeps any further '=' characters; only the first one splits.
            var value = line[(eq + 1)..].Trim();
            // A later line overwrites an earlier one with the same name.
            if (name.Length > 0 && value.Length > 0) map[name] = value;
        }
        return map;
    }
}
