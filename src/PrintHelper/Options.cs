using System.Globalization;

namespace PrintHelper;

/// <summary>The options after the command: "--name VALUE" pairs, and "--name" alone for flags.</summary>
internal sealed class Options
{
    // A flag is stored with a null value, so Has sees it while Required and Optional do not.
    private readonly Dictionary<string, string?> _values = new();

    public static Options Parse(ReadOnlySpan<string> args, string[] flags)
    {
        var options = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--") || arg.Length == 2)
                throw new UsageException($"unexpected argument '{arg}'");
            var name = arg[2..];
            if (flags.Contains(name))
                options._values[name] = null;
            else if (i + 1 < args.Length)
                options._values[name] = args[++i];
            else
                throw new UsageException($"missing value for --{name}");
        }
        return options;
    }

    /// <summary>Refuses every given option that the command does not take.</summary>
    public void EnsureOnly(params string[] names)
    {
        foreach (var name in _values.Keys)
            if (!names.Contains(name))
                throw new UsageException($"unknown option --{name}");
    }

    public bool Has(string name) => _values.ContainsKey(name);

    public string? Optional(string name) => _values.GetValueOrDefault(name);

    public string Required(string name) =>
        Optional(name) ?? throw new UsageException($"missing --{name}");

    /// <summary>A whole number of at least 0; fallback when the option is absent.</summary>
    public int Int(string name, int fallback)
    {
        if (!Has(name)) return fallback;
        // NumberStyles.None takes digits only, so a sign, spaces or a fraction are refused.
        return int.TryParse(Optional(name), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new UsageException($"--{name} must be a whole number of at least 0");
    }

    /// <summary>The required comma-separated list, trimmed and without empty parts.</summary>
    public IReadOnlyList<string> Keywords(string name)
    {
        var keywords = Required(name).Split(',',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return keywords.Length > 0 ? keywords : throw new UsageException($"--{name} has no keywords");
    }
}
