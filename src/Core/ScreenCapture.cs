/*
 * Grabs a rectangle of the screen, in screen pixels, and returns it encoded as PNG for OcrEngine.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace VeldaRex.Core;

public static class ScreenCapture
{
    public static byte[] CaptureBytes(Rectangle region)
    {
        using var bmp = new Bitmap(region.Width, region.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(region.Location, Point.Empty, region.Size);
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
