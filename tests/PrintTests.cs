/*
 * Each test runs print-helper as a process on a fresh spool folder through Spool, then checks the
 * exit code, the JSON line from stdout, the jobs file and the BMP written for each printed page.
 */
using SkiaSharp;
using Xunit;

namespace PrintHelper.Tests;

public class PrintTests
{
    [Fact]
    public void PrintTurnsAPortraitImageOntoTheLandscapePage()
    {
        using var spool = new Spool("DS620\tFILE:\t0\n");
        // 40 x 60, red above blue.
        using (var bitmap = new SKBitmap(40, 60))
        using (var canvas = new SKCanvas(bitmap))
        using (var red = new SKPaint { Color = SKColors.Red })
        using (var file = File.Create(Path.Combine(spool.Dir, "photo.png")))
        {
            canvas.Clear(SKColors.Blue);
            canvas.DrawRect(0, 0, 40, 30, red);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }

        // The 40 x 60 image is portrait while the page is landscape, so Print turns it clockwise
        // onto a 60 x 40 page; that is why the header below reads 60 and -40.
        var (exit, json) = spool.Run("print", "--file", "photo.png", "--printer", "DS620", "--paper", "6x4", "--copies", "2");
        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("printed").GetBoolean());
        int jobId = json.GetProperty("jobId").GetInt32();
        Assert.StartsWith($"{jobId}\tDS620\tphoto.png\t", spool.Jobs);
        // Two copies go as two pages of one job, so both pages must hold the same turned image,
        // and no page 3 may exist.
        foreach (var page in new[] { 1, 2 })
        {
            var bmp = File.ReadAllBytes(Path.Combine(spool.Dir, $"job{jobId}-page{page}.bmp"));
            // The info header follows the 14-byte file header: width, then a negative (top-down) height.
            Assert.Equal(60, BitConverter.ToInt32(bmp, 18));
            Assert.Equal(-40, BitConverter.ToInt32(bmp, 22));
            // Turned clockwise, the image's bottom (blue) is on the left, its top (red) on the right; pixels are BGRA.
            Assert.Equal([255, 0, 0, 255], bmp[54..58]);
            // The turned row is 60 pixels wide, so its last pixel starts at byte 54 + 59 * 4; 54
            // is the 14-byte file header plus the 40-byte info header.
            Assert.Equal([0, 0, 255, 255], bmp[(54 + 59 * 4)..(54 + 60 * 4)]);
        }
        Assert.False(File.Exists(Path.Combine(spool.Dir, $"job{jobId}-page3.bmp")));
    }

    [Theory]
    [InlineData("missing.jpg", "DS620", "6x4", 2)]
    [InlineData("notes.png", "DS620", "6x4", 2)]
    [InlineData("photo.jpg", "DS620", "A4", 2)]
    [InlineData("photo.jpg", "DS700", "6x4", 3)]
    public void PrintRefusesBadInputAndUnknownPrinters(string file, string printer, string paper, int expected)
    {
        using var spool = new Spool("DS620\tFILE:\t0\n");
        File.WriteAllText(Path.Combine(spool.Dir, "notes.png"), "not an image");
        File.WriteAllBytes(Path.Combine(spool.Dir, "photo.jpg"), [0xff, 0xd8, 0xff, 0xe0]);
        var (exit, json) = spool.Run("print", "--file", file, "--printer", printer, "--paper", paper);
        // Of these cases only the unknown printer DS700 exits 3; a missing file, an undecodable
        // one and A4 paper exit 2, and none leaves a job behind.
        Assert.Equal(expected, exit);
        Assert.True(json.TryGetProperty("error", out _));
        Assert.Equal("", spool.Jobs);
    }

    [Fact]
    public void MakeTestSheetWritesAPortraitPng()
    {
        using var spool = new Spool("");
        var (exit, json) = spool.Run("make-test-sheet", "--out", "sheet.png", "--portrait", "--date", "2026-12-13");
        var path = Path.Combine(spool.Dir, "sheet.png");
        Assert.Equal(0, exit);
        Assert.Equal($$"""{"path":"{{path}}","width":1200,"height":1800}""", json.GetRawText());
        using var codec = SKCodec.Create(path);
        Assert.Equal(new SKSizeI(1200, 1800), codec.Info.Size);

        // Without --out the command is refused as a usage error with exit 2.
        Assert.Equal(2, spool.Run("make-test-sheet", "--portrait").Exit);
    }
}
