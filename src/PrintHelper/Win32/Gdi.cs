using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PrintHelper.Win32;

/// <summary>Printing through a GDI printer device context (gdi32.dll), one document a job.</summary>
public static class Gdi
{
    private const int HORZRES = 8;
    private const int VERTRES = 10;
    private const uint BI_RGB = 0;
    private const uint DIB_RGB_COLORS = 0;
    private const uint SRCCOPY = 0x00CC0020;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        public int cbSize;
        public string lpszDocName;
        public string? lpszOutput, lpszDatatype;
        public uint fwType;
    }

    // Passed as the BITMAPINFO: at 32 bits a pixel with BI_RGB no colour table follows.
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateDCW(string pwszDriver, string pwszDevice, string? pszPort, nint pdm);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(nint hdc, int index);

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocW(nint hdc, ref DOCINFOW lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(nint hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StretchDIBits(nint hdc, int xDest, int yDest, int destWidth, int destHeight,
        int xSrc, int ySrc, int srcWidth, int srcHeight, nint lpBits, ref BITMAPINFOHEADER lpbmi,
        uint iUsage, uint rop);

    /// <summary>Owned printer device context, deleted on Dispose.</summary>
    public sealed class PrinterDC : IDisposable
    {
        private readonly nint _hdc;

        public string Printer { get; }

        private PrinterDC(string printer, nint hdc)
        {
            Printer = printer;
            _hdc = hdc;
        }

        public static PrinterDC Create(string printer)
        {
            // "WINSPOOL" as the driver names a spooler queue as the device.
            var hdc = CreateDCW("WINSPOOL", printer, null, nint.Zero);
            if (hdc == nint.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"CreateDC failed for '{printer}'");
            return new PrinterDC(printer, hdc);
        }

        /// <summary>The printable page in device pixels.</summary>
        public (int Width, int Height) PageSize() =>
            (GetDeviceCaps(_hdc, HORZRES), GetDeviceCaps(_hdc, VERTRES));

        /// <summary>Starts a document and returns the spooler's job id for it.</summary>
        public int StartDoc(string document)
        {
            var info = new DOCINFOW { cbSize = Marshal.SizeOf<DOCINFOW>(), lpszDocName = document };
            return Check(StartDocW(_hdc, ref info), "StartDoc");
        }

        /// <summary>One page: a top-down 32-bit BGRA image stretched over the whole page.</summary>
        public void PrintPage(int width, int height, nint bgra)
        {
            var (pageWidth, pageHeight) = PageSize();
            var header = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                // A negative height marks the rows as top-down, as the image lies in memory.
                biHeight = -height,
                biPlanes = 1,
                biBitCount = 32,
                biCompression = BI_RGB,
            };
            Check(StartPage(_hdc), "StartPage");
            Check(StretchDIBits(_hdc, 0, 0, pageWidth, pageHeight, 0, 0, width, height, bgra,
                ref header, DIB_RGB_COLORS, SRCCOPY), "StretchDIBits");
            Check(EndPage(_hdc), "EndPage");
        }

        public void EndDoc() => Check(Gdi.EndDoc(_hdc), "EndDoc");

        public void Dispose() => DeleteDC(_hdc);

        // These calls report failure with a result of zero or less.
        private int Check(int result, string what) =>
            result > 0 ? result : throw new Win32Exception(Marshal.GetLastWin32Error(), $"{what} failed for '{Printer}'");
    }
}
