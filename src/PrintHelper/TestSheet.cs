using System.Globalization;
using SkiaSharp;

namespace PrintHelper;

/// <summary>A 6x4 in test sheet at 300 dpi, to check what a printer cuts and how it renders colour.</summary>
internal static class TestSheet
{
    public static TestSheetResult Write(string path, bool portrait, string? date)
    {
        int width = portrait ? 1200 : 1800, height = portrait ? 1800 : 1200;
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { IsAntialias = true })
        {
            canvas.Clear(SKColors.White);

            // A frame at the very edges shows how much of the page the printer cuts away.
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 12;
            paint.Color = SKColors.Black;
            canvas.DrawRect(6, 6, width - 12, height - 12, paint);
            paint.Style = SKPaintStyle.Fill;

            // Ink primaries and black, then the light primaries (Lime is pure green).
            SKColor[] patches = [SKColors.Cyan, SKColors.Magenta, SKColors.Yellow, SKColors.Black,
                SKColors.Red, SKColors.Lime, SKColors.Blue];
            float margin = 100, cell = (width - 2 * margin) / patches.Length;
            for (int i = 0; i < patches.Length; i++)
            {
                paint.Color = patches[i];
                canvas.DrawRect(margin + i * cell, margin, cell, cell, paint);
            }

            // A grey ramp from white to black in eleven steps.
            const int steps = 11;
            float step = (width - 2 * margin) / steps;
            for (int i = 0; i < steps; i++)
            {
                byte level = (byte)(255 - i * 255 / (steps - 1));
                paint.Color = new SKColor(level, level, level);
                canvas.DrawRect(margin + i * step, margin + cell + 40, step, cell / 2, paint);
            }

            paint.Color = SKColors.Black;
            using var font = new SKFont(SKTypeface.Default, 60);
            var text = $"Test sheet {date ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
            canvas.DrawText(text, margin, margin + cell * 1.5f + 140, SKTextAlign.Left, font, paint);
        }

        var fullPath = Path.GetFullPath(path);
        using (var stream = File.Create(fullPath))
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        return new TestSheetResult(fullPath, width, height);
    }
}
