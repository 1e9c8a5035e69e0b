/*
 * Follows card faces moving along straight lines between six seat positions, and turns a face that
 * travels far enough along a route into a Transfer. Read takes frames in rising time order and
 * tests every ordered seat pair on each frame. A Flight starts when a face lies near the early
 * part of a route, and it then advances only through faces with the same Count whose progress fits
 * an expected speed. Three per-route dictionaries carry open flights, arrival times and sequence
 * numbers between calls.
 */
namespace PaiJuDaShi.Core;

/// <summary>
/// Reads exchanges from the card faces that fly between seats while the opening banner shows.
/// Each route between two seats is a straight line, and a transfer is accepted only after its
/// face has arrived.
/// </summary>
internal sealed class ExchangeTracker
{
    /// <summary>
    /// X and Y are where routes leaving this seat begin, and EndX and EndY are where routes
    /// arriving at it end.
    /// </summary>
    private readonly record struct Location(Seat Seat, double X, double Y, double EndX, double EndY);
    private readonly record struct Route(Seat From, Seat To);

    private static readonly Location[] Locations =
    [
        new(Seat.UpperLeft,  85, 159, 229, 220),
        new(Seat.LowerLeft,  85, 451, 229, 512),
        new(Seat.Own,        849, 737, 181, 887),
        new(Seat.LowerRight, 1614, 451, 1472, 512),
        new(Seat.UpperRight, 1614, 159, 1472, 220),
        new(Seat.Opposite,   849, 1,   990, 60)
    ];

    private sealed record Path(Route Route, double X, double Y, double Dx, double Dy)
    {
        public Sample? Read(ExchangeFace face)
        {
            double denominator = Dx * Dx + Dy * Dy;
            double localX = face.X - X, localY = face.Y - Y;
            // Projects the face onto the route, so the start gives 0 and the destination end gives
            // 1, and the perpendicular distance is in coordinate units.
            double progress = (localX * Dx + localY * Dy) / denominator;
            double distance = Math.Abs(localX * Dy - localY * Dx) / Math.Sqrt(denominator);
            // Faces slightly before the start or past the end still count, but only within 12
            // units of the line.
            return progress is >= -0.03 and <= 1.05 && distance <= 12 ? new Sample(progress, distance, face) : null;
        }
    }
    private readonly record struct Sample(double Progress, double Distance, ExchangeFace Face);
    private sealed record Flight(double First, int Count)
    {
        public double Progress { get; set; } = First;
        public double Time { get; set; }
        public int Samples { get; set; } = 1;
    }

    /// <summary>
    /// Six locations give 30 paths, one for each ordered pair of distinct seats.
    /// </summary>
    private static readonly Path[] Paths = [.. from origin in Locations
        from destination in Locations
        where origin.Seat != destination.Seat
        select new Path(new Route(origin.Seat, destination.Seat), origin.X, origin.Y,
            destination.EndX - origin.X, destination.EndY - origin.Y)];

    private readonly Dictionary<Route, Flight> _flights = [];
    private readonly Dictionary<Route, double> _arrivals = [];
    private readonly Dictionary<Route, int> _sequences = [];
    private double _lastFrame = double.NegativeInfinity, _lastBanner = double.NegativeInfinity;

    public bool ExchangeInProgress(double time) => time - _lastBanner <= .5;

    public List<Transfer> Read(Observation? observation, double time)
    {
        // A frame that is not later than the previous one changes no state and yields nothing.
        if (observation is null || time <= _lastFrame) return [];
        _lastFrame = time;
        if (observation.Opening) _lastBanner = time;
        var faces = observation.Faces;
        if (faces is null or { Count: <= 0 }) return [];
        var accepted = new List<Transfer>();

        foreach (var path in Paths)
        {
            var route = path.Route;
            // A route that has just produced a transfer ignores faces for 0.8 time units.
            if (time - _arrivals.GetValueOrDefault(route, double.NegativeInfinity) < .8) continue;
            var candidates = faces.Select(path.Read).OfType<Sample>();
            // With no flight, or one unmatched for 0.65, the face closest to the line starts a new
            // flight, provided it is early enough on the route.
            if (!_flights.TryGetValue(route, out var flight) || time - flight.Time >= .65)
            {
                var entry = candidates
                    .Where(s => s.Progress < (route.To == Seat.Own ? .44 : .75))
                    .OrderBy(s => s.Distance).Select(s => (Sample?)s).FirstOrDefault();
                if (entry is { } first) _flights[route] = new Flight(first.Progress, first.Face.Count) { Time = time };
                continue;
            }

            // Assumes a full route takes 1.5 time units, for example a flight at 0.3 seen 0.15
            // later is expected at 0.4.
            double expected = Math.Min(1, flight.Progress + (time - flight.Time) / 1.5);
            var next = candidates
                .Where(s => s.Face.Count == flight.Count && s.Progress - flight.Progress > .024 &&
                    Math.Abs(s.Progress - expected) <= .045)
                .OrderBy(s => Math.Abs(s.Progress - expected)).Select(s => (Sample?)s).FirstOrDefault();
            // A frame with no fitting face leaves the flight unchanged until it goes stale.
            if (next is not { } sample) continue;
            flight.Progress = sample.Progress;
            flight.Time = time;
            flight.Samples++;
            // A face has arrived below y 570 on a route to Own, or at 92% of any other route.
            bool arrived = route.To == Seat.Own ? sample.Face.Y >= 570 : sample.Progress >= .92;
            // Four samples, counting the entry, and at least 0.24 of travel since entry are needed
            // before a transfer is emitted.
            if (arrived && flight.Samples >= 4 && sample.Progress - flight.First >= .24)
            {
                // Sequence numbers count from 0 separately for each route.
                int sequence = _sequences.GetValueOrDefault(route);
                accepted.Add(new Transfer(route.From, route.To, flight.Count, sequence));
                _sequences[route] = sequence + 1;
                _arrivals[route] = time;
                _flights.Remove(route);
            }
        }
        return accepted;
    }
}
