using System;
using System.Collections.Generic;
using System.Linq;

namespace PaiJuDaShi.Core;

/// <summary>Follows each seat's readings over time. A play is reported once
/// its ranks are read alike on two successive frames and differ from the
/// seat's last recorded play.</summary>
internal sealed class PlayTracker
{
    private readonly Dictionary<Seat, SeatState> _states = new();
    private double _lastFrame = double.NegativeInfinity;

    /// <summary>Reads the seats of one capture. Frames that do not move the
    /// clock forward are ignored, so repeats of one moment cannot count as
    /// several plays.</summary>
    public List<Play> Read(IReadOnlyDictionary<Seat, Reading>? readings, double time)
    {
        // Equal times are dropped too; the first frame always passes against negative infinity.
        if (time <= _lastFrame)
        {
            return [];
        }
        _lastFrame = time;

        var plays = new List<Play>();
        foreach (var seat in Table.Seats)
        {
            // A null map makes every seat unreadable, but a seat absent from the map is skipped
            // and its state left untouched.
            var reading = readings is null ? Reading.Unreadable : readings.GetValueOrDefault(seat);
            if (reading is null)
            {
                continue;
            }
            var state = _states.TryGetValue(seat, out var known) ? known : _states[seat] = new();

            switch (reading.Kind)
            {
                case ReadingKind.AwaitingOwnPlay:
                    _states[seat] = new();
                    continue;

                case ReadingKind.Empty:
                    // Keeps the first empty time: empty at 10.0 and still empty at 12.0 ends the
                    // round.
                    state.EmptySince ??= time;
                    if (time - state.EmptySince >= 2.0)
                    {
                        // The table has stayed empty long enough: the round
                        // is over and its plays are forgotten.
                        state.Recorded = null;
                    }
                    state.Pending = null;
                    state.Confirmations = 0;
                    continue;

                case ReadingKind.Unreadable:
                    // An unreadable frame breaks the empty streak but keeps the recorded play.
                    state.EmptySince = null;
                    state.Pending = null;
                    state.Confirmations = 0;
                    continue;

                case ReadingKind.Cards:
                    break;

                default:
                    continue;
            }

            var ranks = reading.Ranks!;
            state.EmptySince = null;
            // Capped at 2, so ranks held over many frames stay confirmed; the check against
            // Recorded below reports them only once.
            state.Confirmations = state.Pending is not null && state.Pending.SequenceEqual(ranks)
                ? Math.Min(2, state.Confirmations + 1)
                : 1;
            state.Pending = ranks;

            if (state.Confirmations == 2 && (state.Recorded is null || !state.Recorded.SequenceEqual(ranks)))
            {
                state.Recorded = ranks;
                plays.Add(new Play(seat, ranks));
            }
        }
        return plays;
    }

    private sealed class SeatState
    {
        public IReadOnlyList<string>? Pending;
        public int Confirmations;
        public double? EmptySince;
        public IReadOnlyList<string>? Recorded;
    }
}
