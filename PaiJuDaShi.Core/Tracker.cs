/*
 * Turns each copied table frame into the ordered events a Ledger applies. The frame is observed
 * once, then ExchangeTracker and PlayTracker pull transfers and plays out of it. Round boundaries
 * are inferred from those results and the previous settlement. Events within a frame follow a
 * fixed order: NextRound, then Exchange, then Played, then Settlement.
 */
namespace PaiJuDaShi.Core;

/// <summary>Watches the copied table image and turns it into tracking events.</summary>
public sealed class Tracker
{
    private Variant _variant;
    private readonly ExchangeTracker _exchanges;
    private PlayTracker _plays;
    private IReadOnlyDictionary<Seat, int>? _lastSettlement;
    private bool _hasRecordedPlay;

    public bool HasTable { get; private set; }

    public Tracker(Variant variant)
    {
        _variant = variant;
        _exchanges = new ExchangeTracker();
        _plays = new PlayTracker();
    }

    public IReadOnlyList<TrackingEvent> Read(PixelFrame frame, double time)
    {
        var observation = DuoleRecognition.Observe(frame, _exchanges.ExchangeInProgress(time), _variant.Eagles > 0);
        HasTable = observation is not null;

        var transfers = _exchanges.Read(observation, time);
        var events = new List<TrackingEvent>();
        // && binds tighter than ||: a new round begins when an opening appears after a settlement,
        // or when transfers arrive after a settlement or a recorded play. A new PlayTracker keeps
        // the last round's readings out.
        if (_lastSettlement is not null && observation?.Opening == true ||
            (transfers.Count > 0 && (_lastSettlement is not null || _hasRecordedPlay)))
        {
            events.Add(new TrackingEvent.NextRound());
            _plays = new PlayTracker();
            _lastSettlement = null;
            _hasRecordedPlay = false;
        }
        // Follows any NextRound, because Ledger rejects exchanges once the round has plays.
        if (transfers.Count > 0) events.Add(new TrackingEvent.Exchange(transfers));

        var plays = _plays.Read(observation?.Readings, time);
        events.AddRange(plays.Select(play => new TrackingEvent.Played(play)));
        if (plays.Count > 0) _hasRecordedPlay = true;

        // Re-sent when unchanged only if this frame produced other events, so it follows them.
        if (observation?.Settlement is { } settlement &&
            (_lastSettlement is null || Table.Seats.Any(seat => settlement[seat] != _lastSettlement[seat]) ||
             events.Count > 0))
        {
            events.Add(new TrackingEvent.Settlement(settlement));
            _lastSettlement = settlement;
        }

        return events;
    }
}
