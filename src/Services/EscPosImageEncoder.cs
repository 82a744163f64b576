/*
 * Converts row-major ARGB pixels into monochrome ESC/POS image commands written straight to the
 * stream. The output is either 24-dot column bands (ESC *) or one raster block (GS v 0). A pixel's
 * bit is set when IsBlack finds it dark.
 */
using ZentaVia.Models;

namespace ZentaVia.Services;

public static class EscPosImageEncoder
{
    public static void WriteImage(
        Stream output,
        int[] argbPixels,
        int width,
        int height,
        EscPosImageMode mode)
    {
        // Width must be a multiple of 8 so each row packs into whole bytes; checked throws
        // OverflowException instead of wrapping.
        if (width <= 0 || width % 8 != 0 || height <= 0 || argbPixels.Length != checked(width * height))
        {
            throw new ArgumentException("Dimensiones de imagen ESC/POS invalidas.");
        }

        if (mode == EscPosImageMode.ColumnEscStar24)
        {
            // A 24-dot line spacing makes the bands meet without gaps; the ESC 2 at the end
            // restores the default spacing.
            output.Write([0x1B, 0x33, 24]);

            // Height 50 gives bands at y 0, 24 and 48; rows past the image in the last band stay
            // white.
            for (var y = 0; y < height; y += 24)
            {
                output.Write([0x1B, 0x2A, 33, (byte)width, (byte)(width >> 8)]);

                for (var x = 0; x < width; x++)
                {
                    for (var band = 0; band < 3; band++)
                    {
                        byte column = 0;

                        for (var bit = 0; bit < 8; bit++)
                        {
                            var pixelY = y + band * 8 + bit;
                            if (pixelY < height && IsBlack(argbPixels[pixelY * width + x]))
                            {
                                column |= (byte)(0x80 >> bit);
                            }
                        }

                        output.WriteByte(column);
                    }
                }

                output.WriteByte(0x0A);
            }

            output.Write([0x1B, 0x32]);
            return;
        }

        if (mode != EscPosImageMode.RasterGsV0)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Width 384 gives 48 bytes per row, and each byte's most significant bit is its leftmost
        // pixel.
        var bytesPerRow = width / 8;
        output.Write([
            0x1D,
            0x76,
            0x30,
            0x00,
            (byte)bytesPerRow,
            (byte)(bytesPerRow >> 8),
            (byte)height,
            (byte)(height >> 8)
        ]);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x += 8)
            {
                byte raster = 0;

                for (var bit = 0; bit < 8; bit++)
                {
                    if (IsBlack(argbPixels[y * width + x + bit]))
                    {
                        raster |= (byte)(0x80 >> bit);
                    }
                }

                output.WriteByte(raster);
            }
        }
    }

    /// <summary>
    /// Applies 299/587/114 luminance weights, then blends by alpha over white. Opaque red gives 76,
    /// which prints black; black at alpha 100 gives 155 (black), but at alpha 90 gives 165 (white).
    /// </summary>
    private static bool IsBlack(int argb)
    {
        var alpha = argb >>> 24;
        var blended = ((((argb >> 16) & 255) * 299 + ((argb >> 8) & 255) * 587 + (argb & 255) * 114) / 1000 * alpha + 255 * (255 - alpha)) / 255;
        return blended < 160;
    }
}
