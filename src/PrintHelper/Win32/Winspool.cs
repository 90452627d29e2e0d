/*
 * Reads the local print spooler through winspool.drv: it lists local queues with their port and
 * offline state, returns the default printer name, and lists or deletes the jobs in one queue.
 * Both listing paths go through Enumerate, which calls a native enumerator once with no buffer to
 * learn the size it needs, then allocates unmanaged memory, calls again, and copies each
 * fixed-size native record into a record type through a mapping delegate. Job operations need an
 * open queue handle, which SpoolerQueue holds from Open until Dispose; EnumJobs opens and closes
 * one around a single listing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PrintHelper.Win32;

/// <summary>A queue on the local spooler.</summary>
/// <param name="Offline">PRINTER_ATTRIBUTE_WORK_OFFLINE set, or PRINTER_STATUS_OFFLINE reported.</param>
public sealed record SpoolerPrinter(string Name, string Port, bool Offline);

/// <param name="SubmittedUtc">Submission time as reported by the spooler, in UTC.</param>
public sealed record SpoolerJob(int JobId, string Document, DateTime SubmittedUtc);

/// <summary>Local spooler queries over winspool.drv (no PowerShell/WMI round trip).</summary>
public static class Winspool
{
    /// <summary>
    /// The flag and status bits are tested against PRINTER_INFO_2 fields, and JOB_CONTROL_DELETE is
    /// the SetJob command code that removes a job.
    /// </summary>
    private const uint PRINTER_ENUM_LOCAL = 0x00000002;
    private const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;
    private const uint PRINTER_STATUS_OFFLINE = 0x00000080;
    private const uint JOB_CONTROL_DELETE = 5;
    /// <summary>
    /// Enumerate treats only this error as "retry with a larger buffer"; any other failure throws.
    /// </summary>
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    // PRINTER_INFO_2 and JOB_INFO_1 mirror the winspool.h layouts field by field, with
    // default packing.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2
    {
        /// <summary>
        /// The string fields are native pointers into the buffer that EnumPrintersW filled, so they
        /// can be read only while that buffer is still allocated.
        /// </summary>
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName,
                    pComment, pLocation, pDevMode, pSepFile, pPrintProcessor,
                    pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime,
                    Status, cJobs, AveragePPM;
    }

    /// <summary>
    /// C# structs use sequential layout by default, so this matches the eight native WORD fields
    /// without an attribute.
    /// </summary>
    private struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay;
        public ushort wHour, wMinute, wSecond, wMilliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public nint pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        /// <summary>
        /// Embedded by value, so Marshal.SizeOf&lt;JOB_INFO_1&gt; counts its 16 bytes inline.
        /// </summary>
        public SYSTEMTIME Submitted;
    }

    /// <summary>
    /// The shape both native enumerators take once a lambda binds their fixed arguments: buffer and
    /// size go in, the bytes needed and the record count come out.
    /// </summary>
    private delegate bool EnumCall(nint buffer, uint size, out uint needed, out uint count);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrintersW(uint flags, string? name, uint level,
        nint pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetDefaultPrinterW(char[]? pszBuffer, ref uint pcchBuffer);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string pPrinterName, out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumJobsW(nint hPrinter, uint firstJob, uint noJobs, uint level,
        nint pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetJobW(nint hPrinter, uint jobId, uint level, nint pJob, uint command);

    /// <summary>Every local spooler queue.</summary>
    public static IReadOnlyList<SpoolerPrinter> EnumLocalPrinters()
    {
        // Level 2 selects PRINTER_INFO_2, a null name or port pointer becomes an empty string, and
        // a queue counts as offline when either the attribute bit or the status bit is set.
        return Enumerate<PRINTER_INFO_2, SpoolerPrinter>(
            "EnumPrinters",
            (nint buffer, uint size, out uint needed, out uint count) =>
                EnumPrintersW(PRINTER_ENUM_LOCAL, null, 2, buffer, size, out needed, out count),
            info => new SpoolerPrinter(
                Marshal.PtrToStringUni(info.pPrinterName) ?? "",
                Marshal.PtrToStringUni(info.pPortName) ?? "",
                (info.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 ||
                    (info.Status & PRINTER_STATUS_OFFLINE) != 0));
    }

    /// <summary>The user's default printer name, or null when none is set.</summary>
    public static string? GetDefaultPrinterName()
    {
        uint size = 0;
        // Probe call with no buffer: afterwards size holds the required length in characters,
        // terminating null included, or stays 0 when there is no default.
        GetDefaultPrinterW(null, ref size);
        if (size == 0)
            return null; // no default printer
        var buffer = new char[size];
        // On success the second call sets size to the characters copied including the terminating
        // null, which is why one is subtracted; for example, a 6-character name gives size 7.
        return GetDefaultPrinterW(buffer, ref size) ? new string(buffer, 0, (int)size - 1) : null;
    }

    /// <summary>Queue listing only (no printing, no job control).</summary>
    public static IReadOnlyList<SpoolerJob> EnumJobs(string printerName)
    {
        // The using declaration closes the queue handle when the method returns, after Jobs has
        // already copied every job out.
        using var queue = SpoolerQueue.Open(printerName);
        return queue.Jobs();
    }

    /// <summary>Open handle to one printer queue, closed on Dispose.</summary>
    public sealed class SpoolerQueue : IDisposable
    {
        /// <summary>
        /// Raw spooler handle from OpenPrinterW, which stays valid from Open until Dispose.
        /// </summary>
        private readonly nint _handle;

        public string Name { get; }

        private SpoolerQueue(string name, nint handle)
        {
            Name = name;
            _handle = handle;
        }

        /// <summary>
        /// The constructor is private, so this is the only way to create an instance, and every
        /// SpoolerQueue holds a handle that opened successfully.
        /// </summary>
        public static SpoolerQueue Open(string printerName)
        {
            if (!OpenPrinterW(printerName, out var handle, nint.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"OpenPrinter failed for '{printerName}'");
            return new SpoolerQueue(printerName, handle);
        }

        /// <summary>Jobs currently in the queue, in spool order.</summary>
        public IReadOnlyList<SpoolerJob> Jobs()
        {
            // Starts at job 0 and asks for uint.MaxValue jobs, so the whole queue comes back at
            // level 1 (JOB_INFO_1).
            return Enumerate<JOB_INFO_1, SpoolerJob>(
                $"EnumJobs('{Name}')",
                (nint buffer, uint size, out uint needed, out uint count) =>
                    EnumJobsW(_handle, 0, uint.MaxValue, 1, buffer, size, out needed, out count),
                info =>
                {
                    var t = info.Submitted;
                    // The spooler's SYSTEMTIME fields, milliseconds included, are copied straight
                    // into a UTC DateTime with no time-zone conversion.
                    var utc = new DateTime(t.wYear, t.wMonth, t.wDay, t.wHour, t.wMinute,
                        t.wSecond, t.wMilliseconds, DateTimeKind.Utc);
                    return new SpoolerJob((int)info.JobId,
                        Marshal.PtrToStringUni(info.pDocument) ?? "", utc);
                });
        }

        /// <summary>
        /// Remove a queued job. Returns false with the Win32 error when the spooler refuses.
        /// </summary>
        public bool TryDeleteJob(int jobId, out int win32Error)
        {
            // Level 0 with a null info pointer applies only the command, and the int job id is
            // cast back to the spooler's unsigned id.
            bool ok = SetJobW(_handle, (uint)jobId, 0, nint.Zero, JOB_CONTROL_DELETE);
            // Captured right after SetJobW so that later calls cannot overwrite it, and 0 on
            // success.
            win32Error = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }

        /// <summary>
        /// The result of ClosePrinter is ignored.
        /// </summary>
        public void Dispose() => ClosePrinter(_handle);
    }

    // Size-probe + allocate loop shared by every enumeration, retrying (up to three attempts)
    // when the list grew between the probe and the real call.
    private static IReadOnlyList<TOut> Enumerate<TInfo, TOut>(
        string what, EnumCall call, Func<TInfo, TOut> map) where TInfo : struct
    {
        // Size probe: success with no buffer means there is nothing to list, so an empty list
        // comes back; otherwise needed now holds the byte count.
        if (call(nint.Zero, 0, out uint needed, out _)) return [];
        int error = Marshal.GetLastWin32Error();
        if (error != ERROR_INSUFFICIENT_BUFFER)
            throw new Win32Exception(error, $"{what} failed");

        // Each pass allocates exactly the latest needed size, and if the list grew, the failing
        // call updates needed and the loop retries, throwing on the third such failure.
        for (int attempt = 1; ; attempt++)
        {
            nint buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                // needed is passed as the buffer size and is overwritten with the new requirement
                // if this call fails.
                if (call(buffer, needed, out needed, out uint count))
                {
                    // Records sit back to back from the start of the buffer, so record i begins at
                    // i times the marshaled size; the strings they point to live elsewhere in the
                    // same buffer.
                    int stride = Marshal.SizeOf<TInfo>();
                    var result = new List<TOut>((int)count);
                    for (int i = 0; i < count; i++)
                        result.Add(map(Marshal.PtrToStructure<TInfo>(buffer + i * stride)));
                    return result;
                }
                error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER || attempt == 3)
                    throw new Win32Exception(error, $"{what} failed (attempt {attempt})");
            }
            finally
            {
                // Freed after every attempt, whether it succeeded, failed or map threw.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
