/*
 * Records a round's tally: the cards each seat still holds, the plays so far and the settlement
 * status.
 */
namespace PaiJuDaShi.Core;


/// <summary>One validated tally state.</summary>
public sealed record Snapshot(
    Variant Variant,
    int Round,
    IReadOnlyDictionary<Seat, int> Remaining,
    IReadOnlyList<Play> Plays,
    bool Settled = false,
    int? SettlementDifference = null)
{
    public int TotalRemaining => Remaining.Values.Sum();
    public int TotalPlayed => Variant.Total - TotalRemaining;
}
