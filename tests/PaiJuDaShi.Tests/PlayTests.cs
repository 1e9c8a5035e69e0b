/*
 * Checks that Capture reports a seat's shown cards as one play only after consecutive frames
 * agree, and takes them off that seat's count in the Ledger.
 */
namespace PaiJuDaShi.Tests;

public class PlayTests
{
    [Fact]
    public void SeatsPlaysAreReadOnceTwoFramesAgreeAndTakenOffTheirCounts()
    {
        var frame = new Board()
            .Cards(Seat.UpperLeft, "3", "3", "3").Cards(Seat.LowerLeft, "大王")
            .Cards(Seat.Own, "K", "K", "小王").Cards(Seat.LowerRight, "10", "10")
            .Cards(Seat.Opposite, "Q", "Q", "2", "A", "7").Frame();
        var capture = new Capture(Variant.Standard);

        // One frame alone gives nothing. The three identical frames fed in total still give each
        // play exactly once.
        Assert.Empty(capture.Feed(frame));
        var plays = capture.Feed(frame, frame).OfType<TrackingEvent.Played>().Select(played => played.Play).ToArray();

        Assert.Equal(
            ["UpperLeft 3 3 3", "LowerLeft 大王", "Own K K 小王", "LowerRight 10 10", "Opposite Q Q 2 A 7"],
            plays.Select(play => $"{play.Seat} {play.Summary}"));
        var state = capture.Ledger.State;
        Assert.Equal([33, 35, 33, 34, 36, 31], Table.Seats.Select(seat => state.Remaining[seat]));
        Assert.Equal(plays, state.Plays);
    }

    [Fact]
    public void AnEagleIsReadOnlyUnderTheVariantWithEagles()
    {
        var frame = new Board().Cards(Seat.UpperRight, "鹰", "5", "5").Frame();

        var withEagles = new Capture(Variant.WithEagles);
        var played = Assert.IsType<TrackingEvent.Played>(Assert.Single(withEagles.Feed(frame, frame)));
        Assert.Equal(["鹰", "5", "5"], played.Play.Ranks);
        Assert.Equal(34, withEagles.Ledger.State.Remaining[Seat.UpperRight]);

        // Under the standard variant, the unknown rank drops the whole shown set, not just the
        // eagle.
        Assert.Empty(new Capture(Variant.Standard).Feed(frame, frame));
    }
}
