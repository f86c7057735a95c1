// Stand-in for the TgaDecoder library, which no package registry serves: decodes TGA images with
// the Pfim package into a System.Drawing bitmap.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Pfim;

public static class TgaDecoder
{
    public static Bitmap FromBinary(byte[] image)
    {
        using var targa = Targa.Create(image, new PfimConfig());
        var format = targa.Format switch
        {
            Pfim.ImageFormat.Rgba32 => PixelFormat.Format32bppArgb,
            Pfim.ImageFormat.Rgb24 => PixelFormat.Format24bppRgb,
            Pfim.ImageFormat.R5g6b5 => PixelFormat.Format16bppRgb565,
            Pfim.ImageFormat.R5g5b5 => PixelFormat.Format16bppRgb555,
            Pfim.ImageFormat.R5g5b5a1 => PixelFormat.Format16bppArgb1555,
            _ => PixelFormat.Format8bppIndexed,
        };
        var pinned = GCHandle.Alloc(targa.Data, GCHandleType.Pinned);
        try
        {
            using var view = new Bitmap(targa.Width, targa.Height, targa.Stride, format, pinned.AddrOfPinnedObject());
            return new Bitmap(view);
        }
        finally
        {
            pinned.Free();
        }
    }
}
