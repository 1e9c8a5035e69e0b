namespace PaiJuDaShi.Core;

using System.Reflection;

internal static class Glyph
{
    private static readonly string[] Ranks =
        { "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A" };

    private const int ShapesPerRank = 16;
    private const int WordsPerShape = 8;

    private static ulong[] LoadMasks()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("PaiJuDaShi.GlyphMasks.bin")
            ?? throw new InvalidOperationException("The rank glyph masks are missing.");
        using var r = new BinaryReader(stream);
        // 13 ranks × 16 shapes × 8 words = 1664 values, so the resource must hold at least 13312
        // bytes or ReadUInt64 throws.
        var masks = new ulong[Ranks.Length * ShapesPerRank * WordsPerShape];
        for (var i = 0; i < masks.Length; i++) masks[i] = r.ReadUInt64();
        return masks;
    }

    /// <summary>
    /// Loaded once when the type initializes, so a missing resource fails the first use of Glyph.
    /// </summary>
    private static readonly ulong[] Masks = LoadMasks();

    /// <summary>
    /// The rank drawn in an ink crop, or null when the ink matches no mask closely enough. The
    /// ink's bounding box is reduced to the masks' 16 columns by 32 rows; a small source's coarser
    /// edges are allowed more differing bits.
    /// </summary>
    public static string? Recognize(bool[] pixels, int width, bool small)
    {
        if (width <= 0) return null;
        var height = pixels.Length / width;
        int left = width, right = -1, top = height, bottom = -1;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                if (!pixels[y * width + x]) continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        // A few ink lines are a speck or a stroke, not a rank.
        if (bottom - top < 5 || right < left) return null;

        var shape = new ulong[WordsPerShape];
        int boxWidth = right - left + 1, boxHeight = bottom - top + 1;
        for (var row = 0; row < 32; row++)
            for (var column = 0; column < 16; column++)
                if (pixels[(top + (row * 2 + 1) * boxHeight / 64) * width + left + (column * 2 + 1) * boxWidth / 32])
                    shape[row / 4] |= 1UL << (row % 4 * 16 + column);

        var best = -1;
        var bestDistance = int.MaxValue;
        for (var mask = 0; mask < Masks.Length / WordsPerShape; mask++)
        {
            var distance = 0;
            for (var word = 0; word < WordsPerShape; word++)
                distance += System.Numerics.BitOperations.PopCount(shape[word] ^ Masks[mask * WordsPerShape + word]);
            if (distance < bestDistance) (best, bestDistance) = (mask, distance);
        }
        return bestDistance <= (small ? 128 : 64) ? Ranks[best / ShapesPerRank] : null;
    }
}
