/*
 * The first argument picks a command, and the remaining arguments are parsed as options. Each
 * command checks its options and writes one JSON result to standard output with exit code 0. A
 * usage error prints help to standard error and returns 2. Any other exception returns 3.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using PrintHelper;

return Run(args);

static int Run(string[] args) {
    try {
        // UTF-8 without a byte-order mark, so the JSON on stdout starts directly with its first
        // character; AutoFlush pushes each write out at once.
        var utf8 = new System.Text.UTF8Encoding(false);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });

        if (args.Length == 0) throw new UsageException("missing command");

        var command = args[0];
        var options = Options.Parse(args.AsSpan(1), ["portrait"]);
        switch (command) {
            case "list":
                options.EnsureOnly();
                return Json(new ListResult(PrinterService.ListQueues()), JsonContext.Output.ListResult);
            case "check":
                options.EnsureOnly("match", "last", "queue");
                return Json(PrinterService.Check(options.Keywords("match"), options.Optional("last"), options.Optional("queue")),
                    JsonContext.Output.CheckResult);
            case "cleanup":
                options.EnsureOnly("match", "selected", "max-age");
                return Json(PrinterService.Cleanup(
                    options.Keywords("match"), options.Required("selected"),
                    TimeSpan.FromSeconds(options.Int("max-age", 0))), JsonContext.Output.CleanupResult);
            case "print": {
                options.EnsureOnly("file", "printer", "paper", "copies");
                var file = options.Required("file");
                var printer = options.Required("printer");
                var paper = options.Required("paper");
                // Without --copies the count is 1.
                var copies = options.Int("copies", 1);
                // Paper and file are checked before printing, so a bad paper size or image ends as
                // a usage error with exit code 2 and nothing is sent to the printer.
                if (paper != "6x4") throw new UsageException($"unsupported --paper '{paper}' (only 6x4)");
                ImageFiles.EnsurePngOrJpeg(file);
                return Json(PrinterService.Print(file, printer, copies), JsonContext.Output.PrintResult);
            }
            case "make-test-sheet":
                options.EnsureOnly("out", "portrait", "date");
                return Json(TestSheet.Write(options.Required("out"), options.Has("portrait"), options.Optional("date")),
                    JsonContext.Output.TestSheetResult);
            default:
                throw new UsageException($"unknown command '{command}'");
        }
    } catch (UsageException ex) {
        Log.Info(ex.Message);
        Console.Error.WriteLine("""
            usage: print-helper list
                   print-helper check --match "DS-RX1,DS620" [--last NAME] [--queue NAME]
                   print-helper cleanup --match "DS-RX1,DS620" --selected NAME --max-age SECONDS
                   print-helper print --file PATH --printer NAME --paper 6x4 [--copies N]
            """);
        // The error is also written as JSON on stdout, so a caller reading stdout gets a JSON
        // object here too.
        return Json(new ErrorResult(ex.Message), JsonContext.Output.ErrorResult, 2);
    } catch (Exception ex) {
        // The log keeps the full exception text with its stack trace, while the JSON carries only
        // the message.
        Log.Info($"failed: {ex}");
        return Json(new ErrorResult(ex.Message), JsonContext.Output.ErrorResult, 3);
    }
}

static int Json<T>(T value, JsonTypeInfo<T> typeInfo, int exitCode = 0) {
    Console.Out.WriteLine(JsonSerializer.Serialize(value, typeInfo));
    // Flushing explicitly makes sure the line is out before the exit code is returned.
    Console.Out.Flush();
    return exitCode;
}
