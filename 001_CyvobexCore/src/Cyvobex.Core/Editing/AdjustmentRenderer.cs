using SkiaSharp;

namespace Cyvobex.Core.Editing;

/// <summary>
/// Renders <see cref="ImageAdjustments"/> onto a bitmap: rotation (quarter turns and a fine angle, on the
/// canvas <see cref="ImageAdjustments.RotationCanvasMode"/> picks), flips in the rotated frame, the colour
/// controls, sharpen and blur. The output has <see cref="ImageAdjustments.OutputSize"/>; the source is never
/// modified and the caller owns the result.
/// </summary>
public static class AdjustmentRenderer
{
    public static SKBitmap Apply(SKBitmap source, ImageAdjustments adjustments)
    {
        var (width, height) = adjustments.OutputSize(source.Width, source.Height);
        var output = new SKBitmap(SkiaBitmaps.WorkingInfo(width, height, source.ColorSpace));
        using var canvas = new SKCanvas(output);
        canvas.Clear(SKColors.Transparent);
        using var image = SKImage.FromBitmap(source);
        using var colorFilter = ColorFilter(adjustments);
        using var detailFilter = DetailFilter(adjustments, source);
        using var paint = new SKPaint { IsAntialias = true, ColorFilter = colorFilter, ImageFilter = detailFilter };

        // Centre on the output, mirror in the rotated frame, rotate clockwise, centre the source on the origin.
        canvas.Translate(width / 2f, height / 2f);
        canvas.Scale(adjustments.FlipHorizontal ? -1 : 1, adjustments.FlipVertical ? -1 : 1);
        canvas.RotateDegrees((float)adjustments.TotalRotationDegrees);
        canvas.DrawImage(image, -source.Width / 2f, -source.Height / 2f,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);
        canvas.Flush();
        return output;
    }

    /// <summary>Hue, saturation, contrast, brightness and colour balance as one colour matrix, then gamma; null when none is set.</summary>
    private static SKColorFilter? ColorFilter(ImageAdjustments a)
    {
        if (!a.HasColorChange) return null;
        var m = Identity();
        if (a.HueDegrees != 0) m = Multiply(Hue(a.HueDegrees), m);
        if (a.Saturation != 1) m = Multiply(Saturation((float)a.Saturation), m);
        if (a.Contrast != 1) m = Multiply(ScaleOffset((float)a.Contrast, (float)(0.5 * (1 - a.Contrast))), m);
        // Brightness and the per-channel balance shift the values (matrix offsets are in 0..1).
        var shift = Identity();
        shift[4] = (float)(a.Brightness + a.RedBalance);
        shift[9] = (float)(a.Brightness + a.GreenBalance);
        shift[14] = (float)(a.Brightness + a.BlueBalance);
        m = Multiply(shift, m);
        var matrix = SKColorFilter.CreateColorMatrix(m);
        if (a.Gamma == 1 || a.Gamma <= 0) return matrix;

        var table = new byte[256];
        for (var i = 0; i < 256; i++)
            table[i] = (byte)Math.Clamp(Math.Round(255 * Math.Pow(i / 255.0, 1 / a.Gamma)), 0, 255);
        using var gamma = SKColorFilter.CreateTable(null, table, table, table);
        using (matrix)
            return SKColorFilter.CreateCompose(gamma, matrix);
    }

    /// <summary>Blur (sigma up to 0.5 % of the long edge) and an unsharp 3×3 kernel for sharpen; null when neither is set.</summary>
    private static SKImageFilter? DetailFilter(ImageAdjustments a, SKBitmap source)
    {
        SKImageFilter? filter = null;
        if (a.Blur > 0)
        {
            var sigma = (float)(a.Blur * Math.Max(source.Width, source.Height) / 200.0);
            filter = SKImageFilter.CreateBlur(sigma, sigma);
        }
        if (a.Sharpen > 0)
        {
            var k = (float)a.Sharpen;
            float[] kernel = [0, -k, 0, -k, 1 + 4 * k, -k, 0, -k, 0];
            var sharpen = SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), kernel, 1, 0, new SKPointI(1, 1),
                SKShaderTileMode.Clamp, false, filter);
            filter?.Dispose();
            filter = sharpen;
        }
        return filter;
    }

    private static float[] Identity() => [1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0];

    private static float[] ScaleOffset(float scale, float offset) =>
        [scale, 0, 0, 0, offset, 0, scale, 0, 0, offset, 0, 0, scale, 0, offset, 0, 0, 0, 1, 0];

    private static float[] Saturation(float s)
    {
        const float r = 0.299f, g = 0.587f, b = 0.114f;
        return
        [
            r * (1 - s) + s, g * (1 - s), b * (1 - s), 0, 0,
            r * (1 - s), g * (1 - s) + s, b * (1 - s), 0, 0,
            r * (1 - s), g * (1 - s), b * (1 - s) + s, 0, 0,
            0, 0, 0, 1, 0,
        ];
    }

    /// <summary>Hue rotation about the luminance axis (the SVG <c>hueRotate</c> matrix).</summary>
    private static float[] Hue(double degrees)
    {
        var c = (float)Math.Cos(degrees * Math.PI / 180);
        var s = (float)Math.Sin(degrees * Math.PI / 180);
        return
        [
            0.213f + c * 0.787f - s * 0.213f, 0.715f - c * 0.715f - s * 0.715f, 0.072f - c * 0.072f + s * 0.928f, 0, 0,
            0.213f - c * 0.213f + s * 0.143f, 0.715f + c * 0.285f + s * 0.140f, 0.072f - c * 0.072f - s * 0.283f, 0, 0,
            0.213f - c * 0.213f - s * 0.787f, 0.715f - c * 0.715f + s * 0.715f, 0.072f + c * 0.928f + s * 0.072f, 0, 0,
            0, 0, 0, 1, 0,
        ];
    }

    /// <summary>a × b for 4×5 colour matrices (b applies first).</summary>
    private static float[] Multiply(float[] a, float[] b)
    {
        var r = new float[20];
        for (var row = 0; row < 4; row++)
        {
            for (var col = 0; col < 5; col++)
            {
                float sum = col == 4 ? a[row * 5 + 4] : 0;
                for (var k = 0; k < 4; k++) sum += a[row * 5 + k] * b[k * 5 + col];
                r[row * 5 + col] = sum;
            }
        }
        return r;
    }
}
