/*
 * Checks the rules by which Ledger accepts an event: Apply returns true when the event changes the
 * tally, and false when it cannot fit, leaving the very same State object. Under the standard
 * variant, each of the six seats starts at 36 cards, 216 in all.
 */
namespace PaiJuDaShi.Tests;

public class LedgerTests
{
    private static TrackingEvent Played(Seat seat, params string[] ranks) => new TrackingEvent.Played(new Play(seat, ranks));
    private static TrackingEvent Exchange(params Transfer[] transfers) => new TrackingEvent.Exchange(transfers);

    [Fact]
    public void RefusesWhatWouldMakeTheTallyImpossible()
    {
        var ledger = new Ledger(Variant.Standard);
        var start = ledger.State;

        Assert.False(ledger.Apply(Played(Seat.Own)));
        // 37 cards is more than any seat holds.
        Assert.False(ledger.Apply(Played(Seat.Own, [.. Enumerable.Repeat("3", 37)])));
        Assert.False(ledger.Apply(Played(Seat.Own, "鹰")));
        Assert.False(ledger.Apply(Exchange(new Transfer(Seat.Own, Seat.Own, 1, 0))));
        // Own gives 2 to Opposite, which would then hold 38, fewer than the 39 it is asked to give
        // back.
        Assert.False(ledger.Apply(Exchange(new Transfer(Seat.Own, Seat.Opposite, 2, 0), new Transfer(Seat.Opposite, Seat.Own, 39, 0))));
        Assert.False(ledger.Apply(new TrackingEvent.Settlement(new Dictionary<Seat, int> { [Seat.Own] = 0 })));
        // Every seat is named here, but all counts are negative.
        Assert.False(ledger.Apply(new TrackingEvent.Settlement(Table.Seats.ToDictionary(seat => seat, _ => -1))));
        Assert.Same(start, ledger.State);

        // A transfer already applied is skipped, and no exchange is taken after the first play.
        Assert.True(ledger.Apply(Exchange(new Transfer(Seat.Own, Seat.Opposite, 2, 0))));
        Assert.False(ledger.Apply(Exchange(new Transfer(Seat.Own, Seat.Opposite, 2, 0))));
        Assert.True(ledger.Apply(Played(Seat.Opposite, "2", "2")));
        Assert.False(ledger.Apply(Exchange(new Transfer(Seat.Own, Seat.Opposite, 2, 1))));
        // Seats run UpperLeft, LowerLeft, Own, LowerRight, UpperRight, Opposite. Own gave 2 (34),
        // and Opposite got 2 then played 2 (36).
        Assert.Equal([36, 36, 34, 36, 36, 36], Table.Seats.Select(seat => ledger.State.Remaining[seat]));
    }

    [Fact]
    public void ASettledRoundTakesOnlyANewRound()
    {
        var ledger = new Ledger(Variant.Standard);
        // Every seat plays out except LowerLeft, which keeps 6.
        foreach (var seat in Table.Seats) ledger.Apply(Played(seat, [.. Enumerable.Repeat("3", seat == Seat.LowerLeft ? 30 : 36)]));
        var counts = Table.Seats.ToDictionary(seat => seat, seat => seat == Seat.LowerLeft ? 6 : 0);

        // A settlement that disagrees is recorded once, by its difference, and the tally stays.
        Assert.True(ledger.Apply(new TrackingEvent.Settlement(counts.ToDictionary(c => c.Key, c => c.Value + 1))));
        Assert.False(ledger.Apply(new TrackingEvent.Settlement(counts.ToDictionary(c => c.Key, c => c.Value + 1))));
        Assert.Equal((false, -6, 6), (ledger.State.Settled, ledger.State.SettlementDifference, ledger.State.TotalRemaining));

        // Matching counts settle the round and clear the difference.
        Assert.True(ledger.Apply(new TrackingEvent.Settlement(counts)));
        Assert.Equal((true, null), (ledger.State.Settled, ledger.State.SettlementDifference));
        Assert.False(ledger.Apply(Played(Seat.LowerLeft, "3")));
        Assert.False(ledger.Apply(Exchange(new Transfer(Seat.LowerLeft, Seat.Own, 1, 0))));

        // A new round resets every seat to 36 and empties the plays.
        Assert.True(ledger.Apply(new TrackingEvent.NextRound()));
        Assert.Equal((2, false, 216, 0), (ledger.State.Round, ledger.State.Settled, ledger.State.TotalRemaining, ledger.State.Plays.Count));
    }
}
