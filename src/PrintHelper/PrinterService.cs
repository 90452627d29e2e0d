using PrintHelper.Win32;
using SkiaSharp;

namespace PrintHelper;

/// <summary>The commands' work over the local spooler, SetupAPI and GDI.</summary>
internal static class PrinterService
{
    /// <summary>Every local queue, in spooler order.</summary>
    public static IReadOnlyList<PrinterQueue> ListQueues()
    {
        var defaultName = Winspool.GetDefaultPrinterName();
        var usbPorts = UsbPrint.PresentPorts();
        return Winspool.EnumLocalPrinters()
            .Select(p => new PrinterQueue(p.Name, p.Port, p.Name == defaultName, p.Offline,
                // SetupAPI only tells USB presence, so any other port counts as connected.
                !p.Port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || usbPorts.Contains(p.Port)))
            .ToList();
    }

    public static CheckResult Check(IReadOnlyList<string> keywords, string? last, string? queue)
    {
        var matching = Matching(keywords);
        PrinterQueue? selected;
        if (queue is not null)
            selected = matching.FirstOrDefault(q => q.Name == queue);
        else
        {
            var ready = matching.Where(IsReady).ToList();
            // With no ready queue one is still selected, so that Reason can name it.
            selected = ready.FirstOrDefault(q => q.Name == last) ?? ready.FirstOrDefault()
                ?? matching.FirstOrDefault(q => q.Name == last) ?? matching.FirstOrDefault();
        }

        var reason = selected switch
        {
            null when queue is not null => $"no queue named '{queue}' matches '{string.Join(",", keywords)}'",
            null => $"no queue matches '{string.Join(",", keywords)}'",
            { Offline: true } => $"'{selected.Name}' is offline",
            { Connected: false } => $"'{selected.Name}' is not connected",
            _ => null,
        };
        var warning = last is not null && selected is not null && selected.Name != last
            ? $"'{last}' is not ready; selected '{selected.Name}'"
            : null;
        var jobs = selected is null ? 0 : Winspool.EnumJobs(selected.Name).Count;
        return new CheckResult(reason is null, selected, jobs, reason, warning);
    }

    public static CleanupResult Cleanup(IReadOnlyList<string> keywords, string selected, TimeSpan maxAge)
    {
        // Opened first, so that an unknown --selected fails before anything is deleted.
        using var selectedQueue = Winspool.SpoolerQueue.Open(selected);
        int deletedOther = 0;
        foreach (var other in Matching(keywords).Where(q => q.Name != selected))
        {
            using var queue = Winspool.SpoolerQueue.Open(other.Name);
            deletedOther += Delete(queue, queue.Jobs());
        }

        var cutoff = DateTime.UtcNow - maxAge;
        int deletedStale = Delete(selectedQueue, selectedQueue.Jobs().Where(j => j.SubmittedUtc < cutoff));
        return new CleanupResult(deletedOther, deletedStale);
    }

    /// <summary>Prints the image over a whole page, once a copy, as one spooler job.</summary>
    public static PrintResult Print(string file, string printer, int copies)
    {
        using var dc = Gdi.PrinterDC.Create(printer);
        var (pageWidth, pageHeight) = dc.PageSize();
        using var image = SKBitmap.Decode(file) ?? throw new InvalidDataException($"cannot decode '{file}'");

        // The image is turned 90° when its orientation differs from the page's, then drawn into
        // the 32-bit BGRA layout that a DIB takes, on white where it is transparent.
        bool turn = image.Width > image.Height != pageWidth > pageHeight;
        using var page = new SKBitmap(new SKImageInfo(turn ? image.Height : image.Width,
            turn ? image.Width : image.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(page))
        {
            canvas.Clear(SKColors.White);
            if (turn)
            {
                canvas.Translate(page.Width, 0);
                canvas.RotateDegrees(90);
            }
            canvas.DrawBitmap(image, 0, 0, SKSamplingOptions.Default);
        }

        int jobId = dc.StartDoc(Path.GetFileName(file));
        for (int copy = 0; copy < copies; copy++)
            dc.PrintPage(page.Width, page.Height, page.GetPixels());
        dc.EndDoc();
        return new PrintResult(true, jobId);
    }

    private static bool IsReady(PrinterQueue queue) => queue.Connected && !queue.Offline;

    /// <summary>Queues whose name contains one of the keywords, ignoring case.</summary>
    private static List<PrinterQueue> Matching(IReadOnlyList<string> keywords) =>
        ListQueues().Where(q => keywords.Any(k => q.Name.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>Deletes the jobs and counts those the spooler removed; a refusal is logged and passed over.</summary>
    private static int Delete(Winspool.SpoolerQueue queue, IEnumerable<SpoolerJob> jobs)
    {
        int deleted = 0;
        foreach (var job in jobs)
        {
            if (queue.TryDeleteJob(job.JobId, out int error))
                deleted++;
            else
                Log.Warn($"cannot delete job {job.JobId} of '{queue.Name}' (win32 {error})");
        }
        return deleted;
    }
}
