/*
 * Ledger keeps one Snapshot and advances it one TrackingEvent at a time, returning false and
 * leaving the state unchanged for any event that would make the counts impossible. Each round
 * starts from the same even split of the variant's cards. Exchanges move cards between seats but
 * only before any play, plays subtract cards from the playing seat, and a settlement either
 * replaces the counts or records how far it disagrees. Once a round is settled, only NextRound is
 * accepted.
 */
namespace PaiJuDaShi.Core;

using System.Collections.ObjectModel;

/// <summary>Applies recognized events to the expected card counts.</summary>
public sealed class Ledger
{
    /// <summary>
    /// Each accepted event replaces the Snapshot through a record copy and never edits its
    /// dictionary, so a caller holding an earlier State keeps seeing it unchanged.
    /// </summary>
    public Snapshot State { get; private set; }
    private readonly IReadOnlyDictionary<Seat, int> _initial;
    /// <summary>
    /// Never cleared, not even by NextRound, so a transfer equal to one already applied in any
    /// round is skipped.
    /// </summary>
    private readonly HashSet<Transfer> _applied = [];

    public Ledger(Variant variant)
    {
        // Integer division: with 4 seats and a total of 108, each seat starts at 27; any remainder
        // is dropped.
        _initial = new ReadOnlyDictionary<Seat, int>(
            Table.Seats.ToDictionary(seat => seat, _ => variant.Total / Table.Seats.Count));
        State = new(variant, 1, _initial, Array.Empty<Play>());
    }

    /// <summary>Adds the next recognized event, if it does not make the tally impossible.</summary>
    public bool Apply(TrackingEvent entry)
    {
        if (State.Settled && entry is not TrackingEvent.NextRound) return false;

        switch (entry)
        {
            case TrackingEvent.NextRound:
                // The new Snapshot takes the default Settled and SettlementDifference, so the new
                // round is open again.
                State = new(State.Variant, State.Round + 1, _initial, Array.Empty<Play>());
                return true;
            case TrackingEvent.Exchange exchange:
            {
                // Exchanges belong before the first play of a round.
                if (State.Plays.Count > 0) return false;
                // A repeated reading of the same exchange yields nothing new and is rejected
                // rather than counted twice.
                var newTransfers = exchange.Transfers.Where(transfer => !_applied.Contains(transfer)).Distinct().ToArray();
                if (newTransfers.Length == 0) return false;
                var next = new Dictionary<Seat, int>(State.Remaining);
                foreach (var transfer in newTransfers)
                {
                    // Checked against the running copy, so a later transfer may pass on cards an
                    // earlier one delivered; a failure part way leaves State and _applied
                    // untouched.
                    if (transfer.From == transfer.To || transfer.Count <= 0 || transfer.Count > next[transfer.From])
                        return false;
                    next[transfer.From] -= transfer.Count;
                    next[transfer.To] += transfer.Count;
                }
                // Recorded only once every transfer has passed.
                _applied.UnionWith(newTransfers);
                State = State with { Remaining = new ReadOnlyDictionary<Seat, int>(next) };
                return true;
            }
            case TrackingEvent.Played played:
            {
                // A play holds at least one card, no more than the seat still holds,
                // and only ranks that belong to the variant.
                if (played.Play.Ranks.Count == 0 ||
                    played.Play.Ranks.Count > State.Remaining[played.Play.Seat] ||
                    played.Play.Ranks.Any(rank => !State.Variant.Ranks.Contains(rank))) return false;
                var next = new Dictionary<Seat, int>(State.Remaining)
                {
                    [played.Play.Seat] = State.Remaining[played.Play.Seat] - played.Play.Ranks.Count,
                };
                State = State with
                {
                    Remaining = new ReadOnlyDictionary<Seat, int>(next),
                    Plays = [.. State.Plays, played.Play],
                };
                return true;
            }
            case TrackingEvent.Settlement settlement:
            {
                // The settlement must give a non-negative count for exactly every seat.
                if (settlement.Counts.Count != Table.Seats.Count ||
                    Table.Seats.Any(seat => !settlement.Counts.TryGetValue(seat, out var count) || count < 0))
                    return false;
                // Example: 20 cards remain in the tally but the settlement sums to 18, so the
                // difference is 2 and the counts stay as they are.
                var difference = State.TotalRemaining - settlement.Counts.Values.Sum();
                if (difference != 0)
                {
                    // A mismatch is recorded once instead of replacing the tally.
                    if (State.SettlementDifference == difference) return false;
                    State = State with { SettlementDifference = difference };
                    return true;
                }
                State = State with
                {
                    Remaining = new ReadOnlyDictionary<Seat, int>(new Dictionary<Seat, int>(settlement.Counts)),
                    Settled = true,
                    SettlementDifference = null,
                };
                return true;
            }
            default:
                return false;
        }
    }
}
