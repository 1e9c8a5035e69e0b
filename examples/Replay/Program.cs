using PaiJuDaShi.Core;

// Replays a folder of frames captured from the game's window, binary PPM (P6) files, through the
// tracker and the ledger as the Windows program's capture does: in name order, one every 0.125 s.
if (args.Length is < 1 or > 2) return Fail("usage: Replay FOLDER [VARIANT]");
if (!Directory.Exists(args[0])) return Fail($"no folder {args[0]}");
var variant = args.Length < 2 ? Variant.Standard : Variant.All.FirstOrDefault(variant => variant.Name == args[1]);
if (variant is null) return Fail($"unknown variant {args[1]}; the variants are {string.Join(", ", Variant.All)}");

var tracker = new Tracker(variant);
var ledger = new Ledger(variant);
var time = 0.0;
bool? hasTable = null;
foreach (var path in Directory.GetFiles(args[0], "*.ppm").Order(StringComparer.Ordinal))
{
    time += 0.125;
    if (ReadFrame(path) is not { } frame) return Fail($"{Path.GetFileName(path)} is not a binary PPM (P6) frame");
    foreach (var entry in tracker.Read(frame, time))
        Console.WriteLine($"{time,8:F3} s  {Describe(entry)}{(ledger.Apply(entry) ? "" : "  (the ledger refused it)")}");
    if (hasTable != tracker.HasTable) Console.WriteLine($"{time,8:F3} s  {(tracker.HasTable ? "table seen" : "no table")}");
    hasTable = tracker.HasTable;
}

var state = ledger.State;
Console.WriteLine($"round {state.Round}{(state.Settled ? ", settled" : "")}, {state.TotalRemaining} of {variant.Total} cards held");
foreach (var seat in Table.Seats) Console.WriteLine($"  {Table.Label(seat)}  {state.Remaining[seat]}");
foreach (var play in state.Plays) Console.WriteLine($"  {Table.Label(play.Seat)} played {play.Summary}");
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}

static string Describe(TrackingEvent entry) => entry switch
{
    TrackingEvent.NextRound => "new round",
    TrackingEvent.Exchange exchange => "exchange: " + string.Join(", ",
        exchange.Transfers.Select(t => $"{Table.Label(t.From)} → {Table.Label(t.To)} {t.Count}")),
    TrackingEvent.Played played => $"{Table.Label(played.Play.Seat)} played {played.Play.Summary}",
    TrackingEvent.Settlement settlement => "settlement: " + string.Join(", ",
        Table.Seats.Select(seat => $"{Table.Label(seat)} {settlement.Counts[seat]}")),
    _ => entry.ToString(),
};

// A P6 file: "P6", width, height and the largest value as text, then red, green and blue bytes
// for each pixel, row by row. The frame holds them as WindowCapture copies them, BGRA in one int.
static PixelFrame? ReadFrame(string path)
{
    var bytes = File.ReadAllBytes(path);
    var position = 0;
    string? Field()
    {
        while (position < bytes.Length && (char.IsWhiteSpace((char)bytes[position]) || bytes[position] == '#'))
            if (bytes[position] == '#') while (position < bytes.Length && bytes[position] != '\n') position++;
            else position++;
        var start = position;
        while (position < bytes.Length && !char.IsWhiteSpace((char)bytes[position])) position++;
        return position > start ? System.Text.Encoding.ASCII.GetString(bytes, start, position - start) : null;
    }
    if (Field() != "P6" || !int.TryParse(Field(), out var width) || !int.TryParse(Field(), out var height) ||
        !int.TryParse(Field(), out var largest) || width <= 0 || height <= 0 || largest is < 1 or > 255 ||
        bytes.Length - ++position < (long)width * height * 3) return null;
    var pixels = new int[width * height];
    for (var i = 0; i < pixels.Length; i++, position += 3)
        pixels[i] = unchecked((int)0xFF000000) | bytes[position] * 255 / largest << 16 |
            bytes[position + 1] * 255 / largest << 8 | bytes[position + 2] * 255 / largest;
    return new PixelFrame(width, height, pixels);
}
