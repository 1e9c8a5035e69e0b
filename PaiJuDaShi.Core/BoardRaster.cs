namespace PaiJuDaShi.Core;

/// <summary>
/// A frame seen as the game's board, 1778 by 1000: a frame of another size is scaled onto it, so
/// the recognition reads every place in board coordinates.
/// </summary>
internal sealed class BoardRaster
{
    public const int Width = 1778;
    public const int Height = 1000;

    private readonly PixelFrame _frame;
    /// <summary>The felt among a coarse grid over the board, every 100 px.</summary>
    private readonly Pixel[] _felt;
    private const int GridSize = 18 * 10;

    private BoardRaster(PixelFrame frame)
    {
        _frame = frame;
        _felt = [.. from y in Enumerable.Range(0, 10) from x in Enumerable.Range(0, 18)
            select this[50 + x * 100, 50 + y * 100] into pixel where pixel.Felt select pixel];
    }

    /// <summary>The frame as a board, or null when it shows no table: at least half of the grid
    /// must be felt.</summary>
    public static BoardRaster? From(PixelFrame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0) return null;
        var raster = new BoardRaster(frame);
        return raster._felt.Length * 2 >= GridSize ? raster : null;
    }

    /// <summary>The pixel at board coordinates; places off the board read its nearest edge.</summary>
    public Pixel this[int x, int y]
    {
        get
        {
            var fx = Math.Clamp((int)((long)x * _frame.Width / Width), 0, _frame.Width - 1);
            var fy = Math.Clamp((int)((long)y * _frame.Height / Height), 0, _frame.Height - 1);
            return new Pixel(_frame.Pixels[fy * _frame.Width + fx]);
        }
    }

    /// <summary>The frame has fewer pixels than the board, so glyph edges are coarse.</summary>
    public bool SmallSource => _frame.Width < Width || _frame.Height < Height;

    /// <summary>A dialog darkens the whole board: the felt is half as bright as it is in play.</summary>
    public bool Dimmed => _felt.Average(pixel => pixel.G) < 70;

    /// <summary>The opening banner across the middle of the board, which shows while cards are
    /// exchanged.</summary>
    public bool Opening => Share(589, 1189, 470, pixel => pixel.Banner) >= 0.6;

    /// <summary>The own play buttons under the centre.</summary>
    public bool OwnControls =>
        Share(710, 850, 625, pixel => pixel.Control) >= 0.7 && Share(928, 1068, 625, pixel => pixel.Control) >= 0.7;

    public static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    private double Share(int left, int right, int y, Func<Pixel, bool> rule)
    {
        var samples = Enumerable.Range(0, 21).Select(i => this[left + (right - left) * i / 20, y]).ToArray();
        return (double)samples.Count(rule) / samples.Length;
    }
}

/// <summary>One pixel of a frame and the colour rules the recognition reads it by.</summary>
internal readonly record struct Pixel(int Bgra)
{
    public int R => (Bgra >> 16) & 0xFF;
    public int G => (Bgra >> 8) & 0xFF;
    public int B => Bgra & 0xFF;

    private int Min => Math.Min(R, Math.Min(G, B));
    private int Max => Math.Max(R, Math.Max(G, B));
    private int Spread => Max - Min;

    /// <summary>The white of a card's face.</summary>
    public bool Paper => Min >= 225 && Spread <= 25;
    /// <summary>A card's face with its shaded rim.</summary>
    public bool CardTop => Min >= 205 && Spread <= 40;
    /// <summary>A card face in flight during the exchange.</summary>
    public bool ExchangePaper => Min >= 215 && Spread <= 35;
    /// <summary>The eagle's gold rank box.</summary>
    public bool Gold => R > 190 && G is > 140 and <= 200 && B < 90;
    /// <summary>The big joker's yellow label.</summary>
    public bool YellowLabel => R > 220 && G > 200 && B < 120;
    /// <summary>The orange badge of a seat that has played out.</summary>
    public bool FinishBadge => R > 190 && G is >= 50 and <= 140 && B < 80;
    /// <summary>The silver badge of a seat still holding cards.</summary>
    public bool SilverBadge => Min >= 160 && Max <= 215 && B >= R && Spread <= 30;
    /// <summary>Anything printed on a card's face.</summary>
    public bool Ink => Min < 170;

    public bool RedInk(int threshold) => R > 150 && G < threshold && B < threshold;
    public bool BlackInk(int threshold) => Max < threshold;

    /// <summary>The table's green felt, also when dimmed.</summary>
    public bool Felt => G > R + 25 && G > B + 10;
    public bool Banner => R is > 100 and < 200 && B > 120 && G < 80;
    public bool Control => B > 180 && R < 100 && G is >= 90 and <= 170;
}
