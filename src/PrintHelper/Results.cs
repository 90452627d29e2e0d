namespace PrintHelper;

/// <param name="Connected">Its USB device is present; a port that is not USB always counts as connected.</param>
public sealed record PrinterQueue(string Name, string Port, bool Default, bool Offline, bool Connected);

public sealed record ListResult(IReadOnlyList<PrinterQueue> Queues);

/// <summary>
/// Reason and Warning may be null when there is nothing to report.
/// </summary>
public sealed record CheckResult(
    bool Ready, PrinterQueue? Selected, int Jobs, string? Reason, string? Warning);

public sealed record CleanupResult(int DeletedOther, int DeletedStale);

/// <summary>
/// JobId is nullable, so a result can have no job number.
/// </summary>
public sealed record PrintResult(bool Printed, int? JobId);

public sealed record TestSheetResult(string Path, int Width, int Height);

public sealed record ErrorResult(string Error);
