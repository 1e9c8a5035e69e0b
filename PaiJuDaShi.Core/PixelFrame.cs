namespace PaiJuDaShi.Core;

/// <summary>
/// One captured image: one int a pixel, its BGRA bytes in memory order, row by row. The pixels are
/// not copied, so a caller that reuses its array must read the frame before the next copy.
/// </summary>
public sealed class PixelFrame(int width, int height, int[] pixels)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int[] Pixels { get; } = pixels;
}
