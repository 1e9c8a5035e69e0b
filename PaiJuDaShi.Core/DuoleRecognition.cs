/*
 * Reads the card game's table state from one captured frame. Observe turns the frame into a
 * BoardRaster and stops early when the raster is missing or dimmed. During an opening or a
 * continuing exchange it looks for exchange faces. Otherwise it reads each of the six seats'
 * played cards through Read, ReadCards and Rank, and adds a settlement result from the badges.
 * Rank measures ink colour and the vertical runs of ink, keeps them in a Lettering, and then tries
 * joker patterns before handing a pixel crop to Glyph.Recognize. All shared tables are static and
 * read-only, so calls share no mutable state.
 */
namespace PaiJuDaShi.Core;

internal static class DuoleRecognition
{
    private sealed record Layout(
        Seat Seat,
        int Row,
        int Anchor,
        Alignment Alignment,
        int Start,
        int End)
    {
        /// <summary>
        /// The centred layout, used only by Seat.Own in Layouts, is scaled by 1.5: 126 px wide with
        /// 39.6 px between card left edges, against 84 and 26.4 for the side layouts.
        /// </summary>
        public int Width => Alignment == Alignment.Center ? 84 * 3 / 2 : 84;
        public double Spacing => Alignment == Alignment.Center ? 39.6 : 26.4;
    }

    /// <summary>
    /// A half-open column range: Left is the first card column and End is one past the last.
    /// </summary>
    private readonly record struct Span(int Left, int End);

    /// <summary>
    /// Row is the y of the card row's top. Anchor is the x of its left edge, right edge or centre,
    /// depending on Alignment. Start to End is the column range scanned for card pixels.
    /// </summary>
    private static readonly Layout[] Layouts =
    [
        new(Seat.UpperLeft, 129, 259, Alignment.Left, 249, 914),
        new(Seat.LowerLeft, 421, 259, Alignment.Left, 249, 914),
        new(Seat.Own, 315, 888, Alignment.Center, 237, 1540),
        new(Seat.LowerRight, 421, 1516, Alignment.Right, 864, 1526),
        new(Seat.UpperRight, 129, 1516, Alignment.Right, 864, 1526),
        new(Seat.Opposite, 22, 988, Alignment.Left, 977, 1654)
    ];

    /// <summary>
    /// One shared map that gives every seat Unreadable, used when no played cards can be read.
    /// </summary>
    private static readonly IReadOnlyDictionary<Seat, Reading> Unreadable =
        Table.Seats.ToDictionary(seat => seat, _ => Reading.Unreadable);

    /// <summary>
    /// Ranks left out of the own-hand majority check in ReadCards, so these cards may differ from
    /// the common rank.
    /// </summary>
    private static readonly HashSet<string> Attachments = ["2", "大王", "小王", "鹰"];

    /// <summary>
    /// Six 2 px shifts used to re-read a card whose rank disagrees with the rest of the own hand.
    /// </summary>
    private static readonly (int Dx, int Dy)[] RankOffsets =
        [(-2, 0), (2, 0), (0, -2), (0, 2), (2, 2), (-2, 2)];

    public static Observation? Observe(
        PixelFrame frame,
        bool continuingExchange,
        bool allowsEagle)
    {
        var raster = BoardRaster.From(frame);
        if (raster is null) return null;
        if (raster.Dimmed)
            return new Observation(Unreadable, null, null, false);

        var opening = raster.Opening;
        // Faces are scanned only in an opening or a continuing exchange. If none are found outside
        // an opening, the frame is read as ordinary play below.
        var faces = opening || continuingExchange ? ReadExchangeFaces(raster) : [];
        if (opening || faces.Count > 0)
            return new Observation(Unreadable, null, faces, opening);

        var readings = new Dictionary<Seat, Reading>();
        foreach (var layout in Layouts)
        {
            var reading = Read(layout, raster, allowsEagle);
            // When the own seat shows no readable cards but the raster reports OwnControls, the
            // seat is treated as waiting for its own play, whether the reading was Empty or
            // Unreadable.
            readings[layout.Seat] = layout.Seat == Seat.Own &&
                reading.Kind != ReadingKind.Cards &&
                raster.OwnControls
                    ? Reading.AwaitingOwnPlay
                    : reading;
        }
        return new Observation(readings, Settlement(raster), null, false);
    }

    private static IReadOnlyList<ExchangeFace> ReadExchangeFaces(BoardRaster raster)
    {
        var faces = new List<ExchangeFace>();
        // Rows and columns are sampled every 2 px. At x = 1744 paper is forced false, so a paper
        // run still open at the right edge is closed and tested.
        for (var y = 6; y <= 784; y += 2)
        {
            var start = -1;
            for (var x = 34; x <= 1744; x += 2)
            {
                var paper = x < 1744 && raster[x, y].ExchangePaper;
                if (paper && start < 0)
                {
                    start = x;
                    continue;
                }

                if (!paper && start >= 0)
                {
                    var left = start;
                    start = -1;
                    var width = x - left;
                    // Same fit as the played cards, with 80 px for the first face and 26.4 for
                    // each further one. For example, a width of 133 gives (133 - 80) / 26.4 ≈
                    // 2.01, so count 3, which expects 132.8.
                    var count = BoardRaster.Round((width - 80) / 26.4) + 1;
                    var expectedWidth = 80 + (count - 1) * 26.4;
                    // Counts outside 1–24, or widths more than 9 px from the fitted width, are not
                    // a face row.
                    if (count is < 1 or > 24 || Math.Abs(width - expectedWidth) > 9) continue;
                    var bodyChecks = 0;
                    var bodyPaper = 0;
                    // The row 5 px above is sampled every 3 px inside the run. If a third or more
                    // of those samples are paper, the run lies inside paper rather than on a face
                    // top, and it is skipped.
                    for (var probe = left + 23; probe < x - 12; probe += 3)
                    {
                        bodyChecks++;
                        if (raster[probe, y - 5].ExchangePaper) bodyPaper++;
                    }
                    if (bodyPaper * 3 >= bodyChecks) continue;
                    var rightBorder = true;
                    // Just left of the run's right end, 18, 33 and 48 px lower, at least 4 of the
                    // 5 samples must be paper, showing the face's right edge continues down.
                    foreach (var offset in (ReadOnlySpan<int>)[18, 33, 48])
                    {
                        var paperPixels = 0;
                        for (var probe = x - 17; probe < x - 7; probe += 2)
                        {
                            if (raster[probe, y + offset].ExchangePaper) paperPixels++;
                        }
                        if (paperPixels < 4)
                        {
                            rightBorder = false;
                            break;
                        }
                    }
                    if (!rightBorder) continue;
                    // Six samples down from y, just outside each end of the run. More than 2 paper
                    // hits on a side means the run is part of a wider paper area.
                    var exposedRight = 0;
                    var exposedLeft = 0;
                    for (var probeY = y; probeY < y + 48; probeY += 8)
                    {
                        if (raster[x + 4, probeY].ExchangePaper) exposedRight++;
                        if (raster[left - 3, probeY].ExchangePaper) exposedLeft++;
                    }
                    // Rows are scanned every 2 px, so one face passes the tests on several rows. A
                    // face within 8 px in x and 10 px in y of an earlier one is dropped.
                    if (exposedRight > 2 || exposedLeft > 2 ||
                        faces.Any(face => Math.Abs(face.X - left) < 8 && Math.Abs(face.Y - y) < 10))
                        continue;
                    faces.Add(new ExchangeFace(left, y, count));
                }
            }
        }
        return faces;
    }

    private static Reading Read(Layout layout, BoardRaster raster, bool allowsEagle)
    {
        var spans = new List<Span>();
        var row = layout.Row;
        var size = layout.Width;
        for (var x = layout.Start; x < layout.End; x++)
        {
            // A line belongs to a card when three card-top pixels or, failing
            // that, thirteen paper pixels show.
            var corners = 0;
            // Card-top pixels are searched in the 11 rows just below Row. The paper test spans 53%
            // to 128% of the card width below Row, e.g. Row+44 to Row+107 for width 84.
            for (var probe = row + 2; probe < row + 13 && corners < 3; probe++)
            {
                if (raster[x, probe].CardTop) corners++;
            }
            if (corners < 3)
            {
                var paperPixels = 0;
                for (var probe = row + size * 53 / 100;
                    probe < row + size * 128 / 100 && paperPixels < 13;
                    probe++)
                {
                    if (raster[x, probe].Paper) paperPixels++;
                }
                if (paperPixels < 13) continue;
            }
            // Qualifying columns merge into the previous span when at most 4 columns are missing.
            // For example, End 301 (last hit 300) and x = 305 gives 4, so the span grows to 306.
            if (spans.Count > 0 && x - spans[^1].End <= 4)
                spans[^1] = spans[^1] with { End = x + 1 };
            else
                spans.Add(new Span(x, x + 1));
        }

        // Only the first span whose aligned edge lies near Anchor is taken as the cards. Left
        // edges allow 9 px, right ends 17 px, and the integer centre 12 px.
        var cards = spans.Where(s => layout.Alignment switch
        {
            Alignment.Left => Math.Abs(s.Left - layout.Anchor) <= 9,
            Alignment.Right => Math.Abs(s.End - layout.Anchor) <= 17,
            _ => Math.Abs((s.End + s.Left) / 2 - layout.Anchor) <= 12
        }).Select(s => (Span?)s).FirstOrDefault();
        Span? trailingFullCopy = null;
        // On the two left seats, an eagle card may extend the row: a span starting between
        // Anchor+4 and Anchor+Spacing that reaches past Anchor+Width is re-read from Anchor+3, and
        // its first card must be the eagle.
        if (allowsEagle && layout.Seat is Seat.UpperLeft or Seat.LowerLeft)
        {
            trailingFullCopy = spans
                .Where(s => s.Left > layout.Anchor + 3 &&
                    s.Left <= layout.Anchor + layout.Spacing &&
                    s.End > layout.Anchor + size)
                .Select(s => (Span?)s)
                .FirstOrDefault();
            if (trailingFullCopy is { } f &&
                ReadCards(new Span(layout.Anchor + 3, f.End), layout, raster, true, true) is { } prefixed)
                return new Reading(ReadingKind.Cards, prefixed);
        }
        if (cards is { } span &&
            ReadCards(span, layout, raster, allowsEagle) is { } faces)
            return new Reading(ReadingKind.Cards, faces);
        // A span was found but not read, so the seat is Unreadable. With no span at all it is
        // Empty.
        if (cards is not null || trailingFullCopy is not null)
            return Reading.Unreadable;
        return Reading.Empty;
    }

    private static IReadOnlyList<string>? ReadCards(
        Span span,
        Layout layout,
        BoardRaster raster,
        bool allowsEagle,
        bool requiresLeadingEagle = false)
    {
        // Right-aligned rows are measured up to the anchor instead of the span end.
        var end = layout.Alignment == Alignment.Right
            ? layout.Anchor
            : span.End;
        var usedWidth = end - span.Left;
        // The fit uses the full first card plus Spacing for each further one. A left row 163 px
        // wide gives (163 − 84) / 26.4 ≈ 2.99, so 4 cards, expecting 163.2. An own row 245 px wide
        // gives (245 − 126) / 39.6 ≈ 3.0, so 4 cards, expecting 244.8.
        var count = BoardRaster.Round((usedWidth - layout.Width) / layout.Spacing) + 1;
        if (count is < 1 or > 24 ||
            Math.Abs(usedWidth - (layout.Width + (count - 1) * layout.Spacing)) > 9)
            return null;
        var start = span.Left - 1;
        // last is the x of the rightmost card's left edge, which is the only card shown at full
        // width.
        var last = start + (count - 1) * layout.Spacing;

        // The vertical phase of the cards varies by a few pixels; find it at
        // the middle of the far-right card.
        var middle = BoardRaster.Round(last) + layout.Width / 2;
        // lift moves down from Row−7 to Row+10. It stops at the first row where 12 of 15 pixels
        // are paper both on that row and 2 rows lower.
        var lift = layout.Row - 7;
        while (lift <= layout.Row + 10)
        {
            var topPaper = 0;
            var bottomPaper = 0;
            for (var probe = middle - 7; probe <= middle + 7; probe++)
            {
                if (raster[probe, lift].Paper) topPaper++;
                if (raster[probe, lift + 2].Paper) bottomPaper++;
            }
            if (topPaper >= 12 && bottomPaper >= 12) break;
            lift++;
        }
        if (lift > layout.Row + 10) return null;

        var ranks = new string[count];

        // Each card's left edge is rounded from start + index × Spacing. Earlier cards read a
        // column ending a pixel before the next card's edge (25 px at 26.4). The last card reads
        // 36% of the width (30 px at 84).
        string? Rank(int index, int xOffset = 0, int yOffset = 0) =>
            DuoleRecognition.Rank(
                raster,
                BoardRaster.Round(start + index * layout.Spacing) + xOffset,
                lift + yOffset,
                layout.Width,
                index == count - 1
                    ? (int)(layout.Width * 0.36)
                    : BoardRaster.Round(layout.Spacing) - 1,
                layout.Spacing,
                allowsEagle);
        for (var i = 0; i < count; i++)
        {
            var rank = Rank(i);
            // A single unreadable card rejects the whole row. In the eagle re-read, card 0 must
            // also be the eagle.
            if (rank is null || (i == 0 && requiresLeadingEagle && rank != "鹰")) return null;
            ranks[i] = rank;
        }

        // Other seats, and an own hand of one card, take their readings as they are.
        if (layout.Seat != Seat.Own || count < 2)
            return ranks.AsReadOnly();

        // In the own hand the ordinary cards must share one rank. A card that
        // disagrees with the majority is accepted only when at least two
        // slightly shifted readings agree with that majority.
        var ordinary = Enumerable.Range(0, count)
            .Where(i => !Attachments.Contains(ranks[i]))
            .ToArray();
        var groups = ordinary.GroupBy(i => ranks[i]).ToArray();
        if (groups.Length <= 1) return ranks.AsReadOnly();
        var expected = groups.FirstOrDefault(group =>
            group.Count() * 2 > ordinary.Length)?.Key;
        if (expected is null) return null;
        foreach (var index in ordinary.Where(i => ranks[i] != expected))
        {
            if (RankOffsets.Count(offset =>
                    Rank(index, offset.Dx, offset.Dy) == expected) < 2)
                return null;
            ranks[index] = expected;
        }
        return ranks.AsReadOnly();
    }

    /// <summary>
    /// Per-seat top-left sampling points of the settlement badges.
    /// </summary>
    private static readonly Badge[] Badges =
    [
        new(Seat.UpperLeft, 42, 211),
        new(Seat.LowerLeft, 42, 502),
        new(Seat.Own, 52, 882),
        new(Seat.LowerRight, 1687, 502),
        new(Seat.UpperRight, 1687, 211),
        new(Seat.Opposite, 924, 55)
    ];
    /// <summary>
    /// BadgeColumns are x offsets into a badge. RevealRows are y offsets below a seat's
    /// revealed-card row, used by RevealedCount.
    /// </summary>
    private static readonly int[] BadgeColumns = [6, 19, 32, 45];
    private static readonly int[] RevealRows = [4, 8, 56, 60, 64, 68];

    private readonly record struct Badge(Seat Seat, int X, int Y);

    private static IReadOnlyDictionary<Seat, int>? Settlement(BoardRaster raster)
    {
        // Exactly four seats must show the finish badge.
        var matched = new HashSet<Seat>();
        foreach (var (seat, x, y) in Badges)
        {
            // Eight samples, four columns on rows y+6 and y+90. Seven or more finish-badge hits
            // mark the seat as finished.
            var finishSamples = BadgeColumns.Sum(dx =>
                (raster[x + dx, y + 6].FinishBadge ? 1 : 0) +
                (raster[x + dx, y + 90].FinishBadge ? 1 : 0));
            if (finishSamples >= 7)
            {
                matched.Add(seat);
            }
        }
        if (matched.Count != 4) return null;

        // The remaining seats must show the silver badge.
        var result = new Dictionary<Seat, int>();
        foreach (var (seat, x, y) in Badges)
        {
            // Each unfinished seat needs at least 6 of its 8 silver samples, at y+5 and y+8, or
            // there is no settlement.
            var silverSamples = BadgeColumns.Sum(dx =>
                (raster[x + dx, y + 5].SilverBadge ? 1 : 0) +
                (raster[x + dx, y + 8].SilverBadge ? 1 : 0));
            if (!matched.Contains(seat) && silverSamples < 6) return null;
            // An unfinished seat must show revealed cards. The own seat's RevealedCount of 0 is
            // accepted only if it is among the finished four. When this succeeds, the result holds
            // all six seats.
            var count = RevealedCount(seat, raster);
            if (count is null || (!matched.Contains(seat) && count == 0))
                return null;
            result.Add(seat, count.Value);
        }
        return result;
    }

    private static int? RevealedCount(Seat seat, BoardRaster raster)
    {
        if (seat == Seat.Own) return 0;
        // Opposite takes the default entry. A direction of −1 walks leftwards from the anchor.
        var (row, anchor, direction) = seat switch
        {
            Seat.UpperLeft => (222, 268, 1),
            Seat.LowerLeft => (513, 268, 1),
            Seat.UpperRight => (222, 1510, -1),
            Seat.LowerRight => (513, 1510, -1),
            _ => (66, 746, -1)
        };
        // One column counts as a card edge when at least 3 of the six RevealRows samples show card
        // top.
        bool CardTop(int offset) =>
            RevealRows.Count(dy => raster[anchor + offset * direction, row + dy].CardTop) >= 3;

        // Find the first card edge near the anchor, follow the pile and
        // require the fitted pile spacing.
        var visible = -4;
        while (visible <= 9 && !CardTop(visible)) visible++;
        if (visible > 9) return 0;
        var last = visible;
        for (var offset = visible + 1; offset <= 500; offset++)
        {
            if (CardTop(offset))
            {
                last = offset;
                continue;
            }
            if (offset - last >= 5) break;
        }
        var length = last - visible + 1;
        // The first card takes 59 px and each further one 18.6. For example, length 115 gives (115
        // − 59) / 18.6 ≈ 3.01, so 4 cards, which expects 114.8 and is within the allowed 5.
        var cards = BoardRaster.Round((length - 59) / 18.6) + 1;
        return cards is >= 1 and <= 24 && Math.Abs(length - 59 - (cards - 1) * 18.6) <= 5
            ? cards
            : null;
    }

    private static string? Rank(
        BoardRaster raster,
        int x,
        int y,
        int width,
        int rankWidth,
        double spacing,
        bool allowsEagle)
    {
        var left = x + 4;
        // A mostly gold background marks the eagle.
        var backgroundTop = y + 2;
        var backgroundBottom = y + BoardRaster.Round(width * 0.39);
        var backgroundLeft = x + 4;
        var columnEnd = x + rankWidth;
        var background = 0;
        for (var probeY = backgroundTop; probeY < backgroundBottom; probeY++)
            for (var probeX = backgroundLeft; probeX < columnEnd; probeX++)
                if (raster[probeX, probeY].Gold) background++;
        // The eagle is accepted when more than 29% of the band from y+2 to 39% of the width,
        // between x+4 and the rank column end, is gold. With eagles disallowed the card is
        // unreadable.
        if (background * 100 >
            (backgroundBottom - backgroundTop) *
            (columnEnd - backgroundLeft) * 29)
        {
            if (!allowsEagle) return null;
            return "鹰";
        }
        var top = y + 2;
        // Ink is scanned down to 81% of the card width, e.g. y+68 at width 84. Columns run up to
        // 62% of the spacing, so an overlapped card's body is not included.
        var lowerHalf = y + BoardRaster.Round(width * 0.81);
        var bodyRight = x + BoardRaster.Round(spacing * 0.62);

        // Record where each run of ink lines begins, as a fraction of the
        // card width, and count red against black ink.
        var runStarts = new List<double>();
        var runStart = -1;
        var red = 0;
        var black = 0;
        for (var probeY = top; probeY < lowerHalf; probeY++)
        {
            var inkPixels = 0;
            for (var probeX = left; probeX < bodyRight; probeX++)
            {
                var pixel = raster[probeX, probeY];
                // Red is tested first, so a pixel is counted once even if both tests would match.
                if (pixel.RedInk(120))
                {
                    red++;
                    inkPixels++;
                    continue;
                }
                if (pixel.BlackInk(140))
                {
                    black++;
                    inkPixels++;
                }
            }
            // A row with 3 or more ink pixels continues a run. Runs shorter than 3 rows are
            // dropped. A run starting at y+18 with width 84 records 18 / 84 ≈ 0.214.
            if (inkPixels >= 3)
            {
                runStart = runStart < 0 ? probeY : runStart;
                continue;
            }
            if (runStart >= 0)
            {
                if (probeY - runStart >= 3)
                    runStarts.Add((double)(runStart - y) / width);
                runStart = -1;
            }
        }
        // A run still open at the bottom of the scan is recorded if it spans 3 rows.
        if (runStart >= 0 && lowerHalf - runStart >= 3)
            runStarts.Add((double)(runStart - y) / width);

        var lettering = new Lettering(raster, runStarts, columnEnd, raster.SmallSource);
        // The joker tests apply only when one ink colour is more than twice the other. Mixed ink
        // goes straight to glyph recognition.
        if (red > black * 2)
        {
            if (lettering.StartsNear(0.665, 0.036) &&
                (lettering.StartsNear(0.205) &&
                    lettering.StartsNear(0.355) ||
                    lettering.StartsNear(0.060, 0.055) &&
                    lettering.StartsNear(0.515) &&
                    (lettering.StartsNear(0.205) ||
                        lettering.StartsNear(0.355))))
                return "大王";
            if (lettering.StartsNear(0.13, 0.027) &&
                lettering.StartsNear(0.20, 0.027) &&
                lettering.StartsNear(0.36, 0.025))
            {
                // A yellow label must appear in at least 3 of 4 samples at 52–64% down, in the
                // column at 11% of the width.
                var column = x + BoardRaster.Round(width * 0.11);
                if (new[] { 52, 56, 60, 64 }.Count(dy =>
                        raster[column, y + BoardRaster.Round(width * dy / 100.0)]
                            .YellowLabel) >= 3) return "大王";
            }
        }
        else if (black > red * 2)
        {
            var header =
                lettering.StartsNear(0.429, 0.025) ||
                lettering.StartsNear(0.393, 0.024) &&
                    lettering.StartsNear(0.55, 0.037) &&
                    lettering.StartsNear(0.68, 0.037);
            // Counts the columns that have at least 2 black pixels between y+3 and 17% of the
            // width. The small joker needs between 1 and 10% of the width of them, e.g. 1 to 8 at
            // width 84.
            var inkColumns = 0;
            for (var probeX = left; probeX < bodyRight; probeX++)
            {
                var pixels = 0;
                for (var probeY = y + 3;
                    probeY < y + (int)(width * 0.17) && pixels < 2;
                    probeY++)
                    if (raster[probeX, probeY].BlackInk(140)) pixels++;
                if (pixels >= 2) inkColumns++;
            }
            if (lettering.StartsNear(0.215, 0.031) && header &&
                inkColumns >= 1 && inkColumns <= (int)(width * 0.10))
                return "小王";
            if (lettering.StartsNear(0.268, 0.038) &&
                SmallJokerPrefix(raster, x, y, width))
                return "小王";
        }

        var small = raster.SmallSource;
        // Small sources use the looser 158 thresholds first. If that fails, the plain Ink test is
        // retried.
        bool Ink(Pixel p) => small ? p.RedInk(158) || p.BlackInk(158) : p.Ink;
        var glyph = lettering.Glyph(
            top,
            backgroundBottom,
            left,
            Ink);
        if (glyph is not null) return glyph;

        if (small && lettering.Glyph(
                top,
                backgroundBottom,
                left,
                p => p.Ink) is { } plainGlyph) return plainGlyph;

        // Fall back to a single ink colour when one clearly dominates.
        var mid = x + 6;
        // The fallback reads from x+6 down to 43% of the width, and uses one colour only when it
        // outweighs the other more than four to one.
        var upperHalf = y + BoardRaster.Round(width * 0.43);
        var redPixels = 0;
        var blackPixels = 0;
        for (var probeY = top; probeY < upperHalf; probeY++)
            for (var probeX = mid; probeX < columnEnd; probeX++)
            {
                var pixel = raster[probeX, probeY];
                if (pixel.RedInk(120)) redPixels++;
                if (pixel.BlackInk(140)) blackPixels++;
            }
        if (redPixels > blackPixels * 4)
            return lettering.Glyph(
                top,
                upperHalf,
                mid,
                p => p.RedInk(small ? 158 : 120));
        if (blackPixels <= redPixels * 4) return null;
        return lettering.Glyph(
            top,
            upperHalf,
            mid,
            p => p.BlackInk(small ? 158 : 140));
    }

    /// <summary>
    /// Looks for a narrow upright black mark near 12% of the width in the band 10–17% down. It then
    /// needs, on at least half the rows of the band 26–33%, ink in the mark, paper just right of it
    /// and ink in the body beyond.
    /// </summary>
    private static bool SmallJokerPrefix(BoardRaster raster, int x, int y, int width)
    {
        int At(double fraction) => BoardRaster.Round(width * fraction);
        var left = x + At(0.05);
        var right = x + At(0.19);
        var marks = new List<int>();

        var markTop = y + At(0.10);
        var markBottom = y + At(0.17);
        for (var probe = left; probe < right; probe++)
        {
            var pixels = 0;
            for (var probeY = markTop; probeY < markBottom; probeY++)
                if (raster[probe, probeY].BlackInk(140)) pixels++;
            // A column counts as a mark when at least half the band's rows are black there. For
            // width 84 at most about 5 such columns may exist, each within about 2 px of x+10.
            if (pixels * 2 >= markBottom - markTop) marks.Add(probe);
        }
        if (marks.Count == 0 || marks.Count > At(0.055) ||
            marks.Any(column => Math.Abs(column - x - At(0.12)) > At(0.025)))
            return false;

        var continuous = 0;
        var rowTop = y + At(0.26);
        var rowBottom = y + At(0.33);
        for (var probeY = rowTop; probeY < rowBottom; probeY++)
        {
            var markInk = false;
            var innerPaper = true;
            var bodyInk = false;
            for (var probe = left; probe < Math.Min(right, left + At(0.050));
                probe++)
                markInk |= raster[probe, probeY].BlackInk(140);
            for (var probe = x + At(0.095); probe < x + At(0.120); probe++)
                innerPaper &= raster[probe, probeY].Paper;
            for (var probe = x + At(0.140); probe < right; probe++)
                bodyInk |= raster[probe, probeY].BlackInk(140);
            if (markInk && innerPaper && bodyInk) continuous++;
        }
        return continuous * 2 >= rowBottom - rowTop;
    }

    /// <summary>
    /// Holds one card's ink-run start fractions and the right end of its rank column, shared by the
    /// joker tests and the glyph crops in Rank.
    /// </summary>
    private sealed class Lettering
    {
        public Lettering(BoardRaster raster, List<double> runStarts, int columnEnd, bool small)
        {
            this.raster = raster;
            this.runStarts = runStarts;
            this.columnEnd = columnEnd;
            this.small = small;
        }

        private readonly BoardRaster raster;
        private readonly List<double> runStarts;
        private readonly int columnEnd;
        private readonly bool small;

        /// <summary>
        /// Any recorded run start within the tolerance counts. With no runs this is false.
        /// </summary>
        public bool StartsNear(double near, double tolerance = 0.036) =>
            runStarts.Any(value => Math.Abs(value - near) <= tolerance);

        /// <summary>
        /// Builds a row-major boolean crop from ys to ye and from xs to columnEnd, then hands it
        /// with its width and the small-source flag to Glyph.Recognize.
        /// </summary>
        public string? Glyph(int ys, int ye, int xs, Func<Pixel, bool> ink)
        {
            var cropWidth = columnEnd - xs;
            var pixels = new bool[(ye - ys) * cropWidth];
            for (var probeY = ys; probeY < ye; probeY++)
                for (var probeX = xs; probeX < columnEnd; probeX++)
                    pixels[(probeY - ys) * cropWidth + (probeX - xs)] =
                        ink(raster[probeX, probeY]);
            return Core.Glyph.Recognize(pixels, cropWidth, small);
        }
    }

    /// <summary>
    /// Tells which edge of the card row a layout's Anchor marks: its left edge, its right end, or
    /// its centre.
    /// </summary>
    private enum Alignment { Left, Right, Center }
}
