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
}
