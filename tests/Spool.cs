using System.Diagnostics;
using System.Text.Json;

namespace PrintHelper.Tests;

/// <summary>
/// A spool folder of the stand-in host (stubs/) that the test writes, and print-helper run on it
/// as a process, as the photo-print application runs it.
/// </summary>
public sealed class Spool : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("spool-").FullName;

    /// <param name="printers">Lines of name, port and offline (0 or 1), split by tabs.</param>
    public Spool(string printers, string? defaultPrinter = null)
    {
        File.WriteAllText(Path.Combine(Dir, "printers"), printers);
        if (defaultPrinter is not null) File.WriteAllText(Path.Combine(Dir, "default"), defaultPrinter);
    }

    public string Jobs
    {
        get => File.Exists(JobsFile) ? File.ReadAllText(JobsFile) : "";
        set => File.WriteAllText(JobsFile, value);
    }

    private string JobsFile => Path.Combine(Dir, "jobs");

    /// <summary>A line of the jobs file: a job submitted ageSeconds ago.</summary>
    public static string Job(int id, string queue, int ageSeconds) =>
        $"{id}\t{queue}\tdoc{id}.jpg\t{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ageSeconds}\n";

    public (int Exit, JsonElement Json) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "print-helper"), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Dir,
        };
        // stubs/out is at the top of the checkout, some levels above the tests' build output.
        var top = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(top.FullName, "stubs", "out"))) top = top.Parent!;
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(top.FullName, "stubs", "out");
        start.Environment["SPOOL_DIR"] = Dir;
        using var process = Process.Start(start)!;
        // stderr is read beside stdout, so that neither pipe fills up and stalls the program.
        var log = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Console.Error.Write(log.Result);
        return (process.ExitCode, JsonDocument.Parse(stdout).RootElement.Clone());
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
