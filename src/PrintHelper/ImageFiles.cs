/*
 * Throws a UsageException unless the file exists and begins with the eight-byte PNG signature or
 * the three JPEG start bytes.
 */
namespace PrintHelper;

internal static class ImageFiles {
    public static void EnsurePngOrJpeg(string path) {
        if (!File.Exists(path))
            throw new UsageException($"--file '{path}' does not exist");

        Span<byte> header = stackalloc byte[8];
        int read;
        using (var stream = File.OpenRead(path))
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        // A file shorter than eight bytes can only pass the JPEG test.
        var png = read >= 8 && header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpeg = read >= 3 && header[0] == 0xff && header[1] == 0xd8 && header[2] == 0xff;
        if (!png && !jpeg)
            throw new UsageException($"--file '{path}' is not a PNG or JPEG");
    }
}
