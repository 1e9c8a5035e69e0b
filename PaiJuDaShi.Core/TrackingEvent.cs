using System.Collections.Generic;
 
namespace PaiJuDaShi.Core;

/// <summary>
/// A change made to the tracked table: the table moving on to its next round, an exchange of cards between seats, an
/// <see cref="Play"/> put onto the table, or a hand's settlement.
/// </summary>
public abstract record TrackingEvent {
    /// <summary>A new round: the table going to its next round.</summary>
    public sealed record NextRound() : TrackingEvent;

    /// <summary>An exchange: one or more transfers of cards between seats.</summary>
    public sealed record Exchange(IReadOnlyList<Transfer> Transfers) : TrackingEvent;

    /// <summary>A play: the cards a seat put out together.</summary>
    public sealed record Played(Play Play) : TrackingEvent;

    /// <summary>A settlement: the count for each seat at the close of a hand.</summary>
    public sealed record Settlement(IReadOnlyDictionary<Seat, int> Counts) : TrackingEvent;
}
