namespace PrintHelper;

/// <summary>A wrong command line: Program answers it with the usage text and exit code 2.</summary>
internal sealed class UsageException(string message) : Exception(message);
