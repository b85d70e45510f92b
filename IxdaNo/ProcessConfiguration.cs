/*
 * Reads command-line arguments and environment variables through two supplied delegates, so
 * callers can use the real process values or substitutes. The argument lookups compare whole
 * arguments, ignoring case.
 */
using System;

namespace IxdaNo;

public sealed class ProcessConfiguration(Func<string[]> arguments, Func<string, string?> environment)
{
    public static readonly ProcessConfiguration Empty = new(() => Array.Empty<string>(), _ => null);
    /// <summary>
    /// Each call reads the live process values, because the delegates are invoked on demand rather
    /// than captured once.
    /// </summary>
    public static ProcessConfiguration Current { get; } = new(Environment.GetCommandLineArgs, Environment.GetEnvironmentVariable);
    private readonly Func<string[]> _arguments = arguments ?? throw new ArgumentNullException(nameof(arguments));
    private readonly Func<string, string?> _environment = environment ?? throw new ArgumentNullException(nameof(environment));
    /// <summary>
    /// If the delegate returns null, an empty array is returned instead.
    /// </summary>
    public string[] GetArguments()
        => _arguments() ?? Array.Empty<string>();

    public string? GetEnvironmentVariable(string name)
        => _environment(name);

    public bool HasArgument(string expected)
        => HasArgument(GetArguments(), expected);

    public static bool HasArgument(string[]? arguments, string expected)
    {
        if (arguments == null)
            return false;

        foreach (var argument in arguments)
        {
            // Matches whole arguments only, so "-v" does not match "-verbose", but "/Debug"
            // matches "/debug".
            if (string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
