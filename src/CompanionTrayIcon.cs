namespace Galdeto.IntelliSense.Host;

using System.IO;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;
using WpfColor = System.Windows.Media.Color;

/// <summary>
/// The tray icon repeats the floating button's mark, drawn on the 24-unit grid the button uses: a
/// dark disc with an accent ring, two inward-curving strokes and a centre dot.
/// </summary>
internal static class CompanionTrayIcon
{
    /// <summary>
    /// Square sizes drawn into the icon file; Create loads the one nearest the system small-icon
    /// size, which follows the DPI.
    /// </summary>
    private static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64];

    /// <summary>
    /// The caller owns the returned icon and disposes it.
    /// </summary>
    internal static Drawing.Icon Create()
    {
        using var stream = new MemoryStream();
        WriteIconFile(stream);
        stream.Position = 0;
        return new Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
    }

    private static void DrawMark(Drawing.Graphics graphics, int size)
    {
        var theme = IntellisenseVisualTheme.Dark;
        graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
        graphics.Clear(Drawing.Color.Transparent);
        // Button coordinates run 0–24; the ring is inset by half its stroke so it stays whole.
        graphics.ScaleTransform(size / 24f, size / 24f);
        using (var disc = new Drawing.SolidBrush(ToDrawing(theme.Surface)))
        {
            graphics.FillEllipse(disc, 1.5f, 1.5f, 21f, 21f);
        }
        using (var ring = new Drawing.Pen(ToDrawing(theme.Accent), 2.4f))
        {
            graphics.DrawEllipse(ring, 1.5f, 1.5f, 21f, 21f);
        }
        using (var left = new Drawing.Pen(ToDrawing(theme.Accent), 2.6f) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round })
        using (var right = new Drawing.Pen(ToDrawing(theme.Text), 2.6f) { StartCap = Drawing2D.LineCap.Round, EndCap = Drawing2D.LineCap.Round })
        {
            // The two halves of "M 12 7 C 7.5 7 6 10.2 6 13.4 C 6 17.2 8.5 19 12 19" and its mirror.
            graphics.DrawBeziers(left, [
                new Drawing.PointF(12, 7), new Drawing.PointF(7.5f, 7), new Drawing.PointF(6, 10.2f), new Drawing.PointF(6, 13.4f),
                new Drawing.PointF(6, 17.2f), new Drawing.PointF(8.5f, 19), new Drawing.PointF(12, 19)]);
            graphics.DrawBeziers(right, [
                new Drawing.PointF(12, 7), new Drawing.PointF(16.5f, 7), new Drawing.PointF(18, 10.2f), new Drawing.PointF(18, 13.4f),
                new Drawing.PointF(18, 17.2f), new Drawing.PointF(15.5f, 19), new Drawing.PointF(12, 19)]);
        }
        using (var dot = new Drawing.SolidBrush(ToDrawing(theme.Accent)))
        {
            graphics.FillEllipse(dot, 12 - 2.25f, 12 - 2.25f, 4.5f, 4.5f);
        }
    }

    /// <summary>
    /// An .ico file: a 6-byte header, one 16-byte directory entry per size, then each image as a
    /// 32-bit BGRA DIB (bottom-up rows, doubled height) followed by an all-zero AND mask, since the
    /// alpha channel carries the transparency.
    /// </summary>
    private static void WriteIconFile(Stream output)
    {
        var images = Sizes.Select(EncodeImage).ToArray();
        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)images.Length);
        var offset = 6 + (16 * images.Length);
        for (var index = 0; index < images.Length; index++)
        {
            var size = Sizes[index];
            // A size of 256 is written as 0; every size here is smaller.
            writer.Write((byte)size);
            writer.Write((byte)size);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(images[index].Length);
            writer.Write(offset);
            offset += images[index].Length;
        }
        foreach (var image in images)
        {
            writer.Write(image);
        }
    }

    private static byte[] EncodeImage(int size)
    {
        using var bitmap = new Drawing.Bitmap(size, size, Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            DrawMark(graphics, size);
        }
        var pixels = new byte[size * size * 4];
        var data = bitmap.LockBits(new Drawing.Rectangle(0, 0, size, size),
            Imaging.ImageLockMode.ReadOnly, Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (var row = 0; row < size; row++)
            {
                Marshal.Copy(data.Scan0 + (row * data.Stride), pixels, row * size * 4, size * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        // Mask rows are one bit per pixel, padded to whole 32-bit words.
        var maskStride = ((size + 31) / 32) * 4;
        using var image = new MemoryStream();
        using (var writer = new BinaryWriter(image, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(40);
            writer.Write(size);
            writer.Write(size * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0);
            writer.Write((size * size * 4) + (maskStride * size));
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            for (var row = size - 1; row >= 0; row--)
            {
                writer.Write(pixels, row * size * 4, size * 4);
            }
            writer.Write(new byte[maskStride * size]);
        }
        return image.ToArray();
    }

    private static Drawing.Color ToDrawing(WpfColor color) =>
        Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
}
