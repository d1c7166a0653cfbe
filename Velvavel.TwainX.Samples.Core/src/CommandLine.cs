/*
 * Turns an argument array into a map of option names to optional values, then offers typed lookups
 * over it. Only tokens starting with "--" become options. Other tokens are dropped unless they are
 * taken as the value of the option before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Velvavel.TwainX.Samples.Core;

/// <summary>
/// Small dependency-free parser: <c>--name value</c> and <c>--name=value</c>.
/// </summary>
public sealed class CommandLine
{
    /// <summary>
    /// Keys compare ignoring case, so "--DPI" and "--dpi" share one entry, and a repeated option
    /// keeps its last value.
    /// </summary>
    private readonly Dictionary<string, string?> _values = new(StringComparer.OrdinalIgnoreCase);

    private CommandLine() { }

    public static CommandLine Parse(string[] args)
    {
        var result = new CommandLine();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
                continue;

            var equals = arg.IndexOf('=');
            if (equals >= 0)
            {
                result._values[arg[2..equals]] = arg[(equals + 1)..];
                continue;
            }

            var name = arg[2..];
            string? value = null;
            // A following token that does not start with "--" becomes the value and is skipped, so
            // "--dpi 300" stores "300", while "--verbose --dpi 300" stores verbose as null.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                value = args[++i];
            result._values[name] = value;
        }
        return result;
    }

    public bool Has(string name) => _values.ContainsKey(name);

    public string? Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

    public string Get(string name, string defaultValue) => Get(name) ?? defaultValue;

    public int? GetInt(string name) => int.TryParse(Get(name), out var value) ? value : null;

    public double? GetDouble(string name) =>
        double.TryParse(Get(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    public TEnum? GetEnum<TEnum>(string name) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(Get(name), ignoreCase: true, out var value) ? value : null;

    public IReadOnlyList<string> Positional => Array.Empty<string>();
}
