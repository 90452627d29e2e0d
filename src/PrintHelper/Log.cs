namespace PrintHelper;

/// <summary>Diagnostics go to stderr, since stdout carries only the single JSON line.</summary>
internal static class Log
{
    public static void Info(string text) => Console.Error.WriteLine($"info: {text}");

    public static void Warn(string text) => Console.Error.WriteLine($"warning: {text}");
}
