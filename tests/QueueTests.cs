/*
 * The tests give the spool folder four queues and check list, check and cleanup against them:
 * which queues match the keywords, which one is ready and selected, the reason and warning in
 * check's JSON, and which jobs cleanup deletes, along with exit code 2 for a wrong command line.
 */
using System.Text.Json;
using Xunit;
using static PrintHelper.Tests.Spool;

namespace PrintHelper.Tests;

public class QueueTests
{
    /// <summary>
    /// DS-RX1's USB port is not reported present, so it is not connected; DS620 Spare is offline;
    /// DS620 and Laser are ready. Any keyword DS620 also matches DS620 Spare.
    /// </summary>
    private const string Printers =
        "DS-RX1\tUSB001\t0\nDS620\tFILE:\t0\nDS620 Spare\tLPT1:\t1\nLaser\tLPT2:\t0\n";

    // A null Selected is left out of the JSON.
    private static string? Selected(JsonElement json) =>
        json.TryGetProperty("selected", out var queue) ? queue.GetProperty("name").GetString() : null;

    [Fact]
    public void ListReportsEachQueueInSpoolerOrder()
    {
        using var spool = new Spool(Printers, "DS-RX1");
        var (exit, json) = spool.Run("list");
        Assert.Equal(0, exit);
        Assert.Equal("""
            [{"name":"DS-RX1","port":"USB001","default":true,"offline":false,"connected":false},
            {"name":"DS620","port":"FILE:","default":false,"offline":false,"connected":true},
            {"name":"DS620 Spare","port":"LPT1:","default":false,"offline":true,"connected":true},
            {"name":"Laser","port":"LPT2:","default":false,"offline":false,"connected":true}]
            """.ReplaceLineEndings(""), json.GetProperty("queues").GetRawText());
    }

    [Theory]
    [InlineData("eject")]
    [InlineData("list", "--queue", "DS620")]
    [InlineData("check", "--match")]
    [InlineData("check", "--match", " , ")]
    public void UsageErrorsExitWithTwo(params string[] args)
    {
        using var spool = new Spool(Printers);
        var (exit, json) = spool.Run(args);
        Assert.Equal(2, exit);
        // The four cases: an unknown command, an option that list does not take, --match with no
        // value, and a keyword list that trims to nothing.
        Assert.False(string.IsNullOrEmpty(json.GetProperty("error").GetString()));
    }

    [Fact]
    public void CheckSelectsTheReadyQueueAndCountsItsJobs()
    {
        using var spool = new Spool(Printers);
        spool.Jobs = Job(1, "DS620", 0) + Job(2, "DS620", 0) + Job(3, "DS-RX1", 0);
        // Case is ignored, so ds-rx1 matches DS-RX1; of the three matching queues only DS620 is
        // ready, and only its two jobs are counted, not job 3 of DS-RX1.
        var (exit, json) = spool.Run("check", "--match", "ds-rx1,DS620");
        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("ready").GetBoolean());
        Assert.Equal("DS620", Selected(json));
        Assert.Equal(2, json.GetProperty("jobs").GetInt32());

        // A ready --last is kept over the first ready queue, with no warning; one that is not
        // ready gives way to the first ready queue, with a warning.
        (_, json) = spool.Run("check", "--match", "DS620,Laser", "--last", "Laser");
        Assert.Equal("Laser", Selected(json));
        Assert.False(json.TryGetProperty("warning", out _));
        (_, json) = spool.Run("check", "--match", "DS", "--last", "DS620 Spare");
        // DS matches DS-RX1, DS620 and DS620 Spare; only DS620 is ready, so it replaces the
        // offline --last.
        Assert.Equal("DS620", Selected(json));
        Assert.Contains("DS620 Spare", json.GetProperty("warning").GetString());
    }

    [Theory]
    [InlineData("DS9", null, null, "DS9")]
    [InlineData("DS", "DS700", null, "DS700")]
    [InlineData("Spare", null, "DS620 Spare", "offline")]
    [InlineData("RX1", null, "DS-RX1", "not connected")]
    public void CheckGivesTheReasonWhenNotReady(string match, string? queue, string? selected, string reason)
    {
        using var spool = new Spool(Printers);
        var (exit, json) = queue is null ? spool.Run("check", "--match", match) : spool.Run("check", "--match", match, "--queue", queue);
        // Check exits 0 even when not ready; the reason says why, and a queue is still selected
        // whenever one matches.
        Assert.Equal(0, exit);
        Assert.False(json.GetProperty("ready").GetBoolean());
        Assert.Equal(selected, Selected(json));
        Assert.Contains(reason, json.GetProperty("reason").GetString());
    }

    [Fact]
    public void CleanupDeletesOtherQueuesJobsAndTheStaleJobsOfTheSelected()
    {
        using var spool = new Spool(Printers);
        spool.Jobs = Job(1, "DS-RX1", 0) + Job(2, "DS620", 3600) + Job(3, "DS620", 0)
            + Job(4, "DS620 Spare", 99999) + Job(5, "Laser", 99999);
        // The keywords match DS-RX1, DS620 and DS620 Spare, so jobs 1 and 4 on the two others go;
        // of DS620's jobs only job 2, 3600 s old, is past the 600 cutoff; Laser's job 5 is not
        // matched and stays.
        var (exit, json) = spool.Run("cleanup", "--match", "DS-RX1,DS620", "--selected", "DS620", "--max-age", "600");
        Assert.Equal(0, exit);
        Assert.Equal("""{"deletedOther":2,"deletedStale":1}""", json.GetRawText());
        Assert.Equal(["3", "5"], spool.Jobs.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')[0]));
    }

    [Fact]
    public void CleanupOfAnUnknownQueueFailsBeforeDeleting()
    {
        using var spool = new Spool(Printers);
        spool.Jobs = Job(1, "DS-RX1", 99999) + Job(2, "DS620", 99999);
        var (exit, json) = spool.Run("cleanup", "--match", "DS", "--selected", "DS700");
        // Opening DS700 fails before any deletion, so the exit is 3 and both old jobs remain.
        Assert.Equal(3, exit);
        Assert.Contains("DS700", json.GetProperty("error").GetString());
        Assert.Equal(2, spool.Jobs.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
