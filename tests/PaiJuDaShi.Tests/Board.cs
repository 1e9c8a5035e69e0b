namespace PaiJuDaShi.Tests;

/// <summary>
/// Draws frames of the 1778 by 1000 board in the game's colours: played cards with rank glyphs
/// from the library's masks, exchange faces, the opening banner, the own buttons, badges and
/// revealed piles.
/// </summary>
internal sealed class Board
{
    public const int Width = 1778, Height = 1000;
    private static readonly int Felt = Rgb(35, 110, 80), Paper = Rgb(248, 248, 248), Red = Rgb(200, 30, 40),
        Black = Rgb(30, 30, 30), Gold = Rgb(220, 170, 50), Banner = Rgb(150, 30, 160), Control = Rgb(50, 130, 230),
        Finish = Rgb(230, 90, 40), Silver = Rgb(185, 190, 200);
    private static readonly ulong[] Masks = LoadMasks();
    private static readonly string[] GlyphRanks = ["2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A"];

    private readonly int[] _pixels = Enumerable.Repeat(Felt, Width * Height).ToArray();

    public PixelFrame Frame() => new(Width, Height, [.. _pixels]);

    /// <summary>A seat's played cards, left to right; every second card is printed red.</summary>
    public Board Cards(Seat seat, params string[] ranks)
    {
        var (row, anchor) = seat switch
        {
            Seat.UpperLeft => (129, 259), Seat.LowerLeft => (421, 259), Seat.Own => (315, 888),
            Seat.LowerRight => (421, 1516), Seat.UpperRight => (129, 1516), _ => (22, 988),
        };
        var (width, spacing) = seat == Seat.Own ? (126, 39.6) : (84, 26.4);
        var total = width + (ranks.Length - 1) * spacing;
        var left = seat switch
        {
            Seat.Own => anchor - total / 2,
            Seat.LowerRight or Seat.UpperRight => anchor - total,
            _ => anchor,
        };
        for (var i = 0; i < ranks.Length; i++)
        {
            var x = (int)Math.Round(left + i * spacing);
            Fill(x, row, width, width * 13 / 10, Paper);
            Print(ranks[i], x, row, width, i % 2 == 1 ? Red : Black);
        }
        return this;
    }

    /// <summary>A face flying in the exchange: its top left corner, and the cards it shows.</summary>
    public Board Face(double x, double y, int count)
    {
        Fill((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(80 + (count - 1) * 26.4), 107, Paper);
        return this;
    }

    public Board Opening() => Fill(589, 445, 600, 50, Banner);

    public Board OwnControls() => Fill(700, 600, 160, 50, Control).Fill(918, 600, 160, 50, Control);

    /// <summary>A seat's badge at the settlement: the finish badge, or the silver one over a revealed
    /// pile as long as that many cards lie.</summary>
    public Board Badge(Seat seat, double? pile = null)
    {
        var (x, y) = seat switch
        {
            Seat.UpperLeft => (42, 211), Seat.LowerLeft => (42, 502), Seat.Own => (52, 882),
            Seat.LowerRight => (1687, 502), Seat.UpperRight => (1687, 211), _ => (924, 55),
        };
        Fill(x, y, 49, 96, pile is null ? Finish : Silver);
        if (pile is not (> 0 and var cards)) return this;
        var (row, anchor, direction) = seat switch
        {
            Seat.UpperLeft => (222, 268, 1), Seat.LowerLeft => (513, 268, 1),
            Seat.UpperRight => (222, 1510, -1), Seat.LowerRight => (513, 1510, -1), _ => (66, 746, -1),
        };
        var length = (int)Math.Round(59 + (cards - 1) * 18.6);
        return Fill(direction > 0 ? anchor : anchor - length + 1, row, length, 77, Paper);
    }

    /// <summary>A dialog's shade over the whole board.</summary>
    public Board Dim()
    {
        for (var i = 0; i < _pixels.Length; i++) _pixels[i] = (_pixels[i] >> 1) & 0x7F7F7F;
        return this;
    }

    public static PixelFrame Lobby() => new(Width, Height, Enumerable.Repeat(Rgb(20, 30, 90), Width * Height).ToArray());

    private void Print(string rank, int x, int top, int width, int ink)
    {
        int At(double fraction) => (int)Math.Round(width * fraction);
        switch (rank)
        {
            case "鹰":
                Fill(x + At(0.05), top + At(0.04), At(0.22), At(0.33), Gold);
                return;
            case "大王":
                foreach (var row in (double[])[0.205, 0.355, 0.665]) Fill(x + At(0.06), top + At(row), At(0.12), At(0.09), Red);
                return;
            case "小王":
                Fill(x + At(0.07), top + At(0.05), At(0.045), At(0.05), Black);
                foreach (var row in (double[])[0.215, 0.429]) Fill(x + At(0.06), top + At(row), At(0.12), At(0.09), Black);
                return;
        }
        // The mask's 16 columns by 32 rows, stretched over the rank's place at the top left.
        var mask = Array.IndexOf(GlyphRanks, rank) * 16 * 8;
        int left = x + At(0.06), upper = top + At(0.05), boxWidth = At(0.19), boxHeight = At(0.27);
        for (var py = 0; py < boxHeight; py++)
            for (var px = 0; px < boxWidth; px++)
            {
                int row = py * 32 / boxHeight, column = px * 16 / boxWidth;
                if ((Masks[mask + row / 4] >> (row % 4 * 16 + column) & 1) != 0) _pixels[(upper + py) * Width + left + px] = ink;
            }
    }

    private Board Fill(int x, int y, int width, int height, int color)
    {
        for (var row = Math.Max(0, y); row < Math.Min(Height, y + height); row++)
            Array.Fill(_pixels, color, row * Width + Math.Max(0, x), Math.Min(Width, x + width) - Math.Max(0, x));
        return this;
    }

    private static int Rgb(int r, int g, int b) => unchecked((int)0xFF000000) | r << 16 | g << 8 | b;

    private static ulong[] LoadMasks()
    {
        using var reader = new BinaryReader(typeof(Tracker).Assembly.GetManifestResourceStream("PaiJuDaShi.GlyphMasks.bin")!);
        return [.. Enumerable.Range(0, 13 * 16 * 8).Select(_ => reader.ReadUInt64())];
    }
}

/// <summary>Feeds frames 0.125 s apart through the Tracker into the Ledger, as WindowCapture does.</summary>
internal sealed class Capture(Variant variant)
{
    public Tracker Tracker { get; } = new(variant);
    public Ledger Ledger { get; } = new(variant);
    private double _time;

    public List<TrackingEvent> Feed(params PixelFrame[] frames)
    {
        var events = new List<TrackingEvent>();
        foreach (var frame in frames)
        {
            var read = Tracker.Read(frame, _time += 0.125);
            foreach (var entry in read) Ledger.Apply(entry);
            events.AddRange(read);
        }
        return events;
    }
}
