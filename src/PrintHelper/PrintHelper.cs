using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintHelper;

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
