/*
 * Tests how Capture reads the opening exchange, settlement screens and round changes from
 * synthetic Board frames. Flights draws face counters moving in a straight line from one seat's
 * start point to another seat's end point, so a transfer is told by a face following a known route
 * at a known pace. Settlement and PlayDown build a finishing screen and a ledger that agrees with
 * it.
 */
namespace PaiJuDaShi.Tests;

public class RoundTests
{
    /// <summary>
    /// X, Y is where a face leaving the seat starts; EndX, EndY is where a face arriving at the
    /// seat lands, both in frame pixels.
    /// </summary>
    private static readonly Dictionary<Seat, (double X, double Y, double EndX, double EndY)> Locations = new()
    {
        [Seat.UpperLeft] = (85, 159, 229, 220), [Seat.LowerLeft] = (85, 451, 229, 512), [Seat.Own] = (849, 737, 181, 887),
        [Seat.LowerRight] = (1614, 451, 1472, 512), [Seat.UpperRight] = (1614, 159, 1472, 220), [Seat.Opposite] = (849, 1, 990, 60),
    };

    /// <summary>Opening frames, 0.125 s apart, while faces fly their routes in 1.5 s and then rest there.</summary>
    private static PixelFrame[] Flights(params (Seat From, Seat To, int Count)[] flights) => Flights(12, flights);

    /// <summary>
    /// There are always 16 frames, and progress is step/steps capped at 1. With 12 steps, at step 6
    /// an UpperLeft→Opposite face is at (85+905·0.5, 159−99·0.5) = (537.5, 109.5), and from step 12
    /// it rests at (990, 60).
    /// </summary>
    private static PixelFrame[] Flights(int steps, params (Seat From, Seat To, int Count)[] flights) =>
        [.. Enumerable.Range(0, 16).Select(step =>
        {
            var board = new Board().Opening();
            foreach (var (from, to, count) in flights)
            {
                var progress = Math.Min(1, step / (double)steps);
                var (origin, target) = (Locations[from], Locations[to]);
                board.Face(origin.X + (target.EndX - origin.X) * progress, origin.Y + (target.EndY - origin.Y) * progress, count);
            }
            return board.Frame();
        })];

    [Fact]
    public void AFlyingFaceIsOneTransfer()
    {
        var capture = new Capture(Variant.Standard);
        var events = capture.Feed(Flights((Seat.UpperLeft, Seat.Opposite, 2)));
        var exchange = Assert.IsType<TrackingEvent.Exchange>(Assert.Single(events));
        Assert.Equal([new Transfer(Seat.UpperLeft, Seat.Opposite, 2, 0)], exchange.Transfers);
    }

    [Fact]
    public void FacesOnTwoRoutesAreTwoTransfersAndARestingFaceNone()
    {
        var capture = new Capture(Variant.Standard);
        var events = capture.Feed(Flights((Seat.Own, Seat.LowerRight, 1), (Seat.UpperRight, Seat.Own, 3)));
        Assert.Equal(
            [new Transfer(Seat.Own, Seat.LowerRight, 1, 0), new Transfer(Seat.UpperRight, Seat.Own, 3, 0)],
            events.OfType<TrackingEvent.Exchange>().SelectMany(exchange => exchange.Transfers).OrderBy(t => t.From));
        // Own gives 1 and gets 3 (38), LowerRight gets 1 (37), and UpperRight gives 3 (33).
        Assert.Equal([36, 36, 38, 37, 33, 36], Table.Seats.Select(seat => capture.Ledger.State.Remaining[seat]));

        var resting = new Board().Opening().Face(Locations[Seat.LowerLeft].X, Locations[Seat.LowerLeft].Y, 1).Frame();
        // A face that stays at its start point for all 16 frames never travels a route.
        Assert.Empty(new Capture(Variant.Standard).Feed([.. Enumerable.Repeat(resting, 16)]));
    }

    /// <summary>Four seats played out; the lower seats show their piles.</summary>
    private static Board Settlement(double lowerLeft = 5, double lowerRight = 3) => new Board()
        .Badge(Seat.UpperLeft).Badge(Seat.Own).Badge(Seat.UpperRight).Badge(Seat.Opposite)
        .Badge(Seat.LowerLeft, lowerLeft).Badge(Seat.LowerRight, lowerRight);

    /// <summary>Plays straight into the ledger until each seat holds what the settlement shows.</summary>
    private static void PlayDown(Ledger ledger, int lowerLeft = 5, int lowerRight = 3)
    {
        foreach (var seat in Table.Seats)
        {
            // Plays 36 minus what the seat keeps; for example, LowerLeft plays 31 fours to keep 5.
            var left = seat switch { Seat.LowerLeft => lowerLeft, Seat.LowerRight => lowerRight, _ => 0 };
            ledger.Apply(new TrackingEvent.Played(new Play(seat, [.. Enumerable.Repeat("4", 36 - left)])));
        }
    }

    [Fact]
    public void ASettlementScreenIsReportedOnceAndSettlesAnAgreeingTally()
    {
        var capture = new Capture(Variant.Standard);
        PlayDown(capture.Ledger);

        // Twelve identical settlement frames give one event, and its counts match the played-down
        // tally, so the round settles.
        var settlement = Assert.IsType<TrackingEvent.Settlement>(Assert.Single(capture.Feed([.. Enumerable.Repeat(Settlement().Frame(), 12)])));

        Assert.Equal([0, 5, 0, 3, 0, 0], Table.Seats.Select(seat => settlement.Counts[seat]));
        Assert.True(capture.Ledger.State.Settled);
        Assert.Equal(settlement.Counts, capture.Ledger.State.Remaining);
    }

    [Fact]
    public void ANewRoundFollowsASettlementOrAnExchangeAfterPlays()
    {
        var settled = new Capture(Variant.Standard);
        PlayDown(settled.Ledger);
        settled.Feed(Settlement().Frame());
        // After a settlement, an opening frame starts round 2 with every seat back at 36.
        Assert.IsType<TrackingEvent.NextRound>(Assert.Single(settled.Feed(new Board().Opening().Frame())));
        Assert.Equal((2, 216), (settled.Ledger.State.Round, settled.Ledger.State.TotalRemaining));

        var played = new Capture(Variant.Standard);
        var cards = new Board().Cards(Seat.Opposite, "9").Frame();
        // Two frames, so Opposite's 9 is taken as a play in round 1.
        played.Feed(cards, cards);
        var events = played.Feed(Flights((Seat.LowerLeft, Seat.UpperLeft, 1)));
        // An exchange seen after plays first opens a new round, then applies the transfer:
        // LowerLeft gives 1 (35), UpperLeft gets 1 (37), and the played 9 is forgotten.
        Assert.Equal([typeof(TrackingEvent.NextRound), typeof(TrackingEvent.Exchange)], events.Select(e => e.GetType()));
        Assert.Equal(2, played.Ledger.State.Round);
        Assert.Equal([37, 35, 36, 36, 36, 36], Table.Seats.Select(seat => played.Ledger.State.Remaining[seat]));
    }

    [Fact]
    public void TheTableStateDecidesWhatIsRead()
    {
        var capture = new Capture(Variant.Standard);
        Assert.Empty(capture.Feed(Board.Lobby()));
        Assert.False(capture.Tracker.HasTable);

        var dimmed = new Board().Cards(Seat.UpperLeft, "6", "6").Dim().Frame();
        // The dimmed table counts as a table, but its cards are not read.
        Assert.Empty(capture.Feed(dimmed, dimmed));
        Assert.True(capture.Tracker.HasTable);

        // The own buttons with no own cards mean the own seat plays anew, so the same cards count again.
        var own = new Board().Cards(Seat.Own, "J", "J").Frame();
        Assert.Single(capture.Feed(own, own, own));
        Assert.Single(capture.Feed(new Board().OwnControls().Frame(), own, own));
        // The two reads of J J take 36 − 2 − 2 = 32.
        Assert.Equal(32, capture.Ledger.State.Remaining[Seat.Own]);
    }

    [Fact]
    public void AFaceFlyingTwiceAsFastAsTheRoutesIsNoTransfer()
    {
        // With 6 steps, the face lands at frame 6, twice the expected pace.
        Assert.Empty(new Capture(Variant.Standard).Feed(Flights(6, (Seat.UpperLeft, Seat.Opposite, 2))));
    }

    [Fact]
    public void ASettlementNeedsFourFinishBadgesAndPilesThatFit()
    {
        // Each board breaks one condition: the lower-left seat also gets a finish badge, a
        // finished upper seat shows a pile of 2, the lower-right pile is 0, or the lower-left pile
        // is 1.5.
        foreach (var board in new[]
        {
            Settlement().Badge(Seat.LowerLeft),
            Settlement().Badge(Seat.UpperLeft, 2),
            Settlement(lowerRight: 0),
            Settlement(lowerLeft: 1.5),
        })
            Assert.Empty(new Capture(Variant.Standard).Feed(board.Frame()));
    }
}
