namespace PaiJuDaShi.Core;

/// <summary>The six seats of the table and their labels.</summary>
public static class Table
{
    public static IReadOnlyList<Seat> Seats { get; } = Enum.GetValues<Seat>();

    public static string Label(Seat seat) => seat switch
    {
        Seat.UpperLeft => "左上",
        Seat.LowerLeft => "左下",
        Seat.Own => "自己",
        Seat.LowerRight => "右下",
        Seat.UpperRight => "右上",
        _ => "对家",
    };
}

/// <summary>The ranks a seat put out together, left to right as they lie.</summary>
public sealed record Play(Seat Seat, IReadOnlyList<string> Ranks)
{
    public string Summary => string.Join(" ", Ranks);
}

/// <summary>
/// Cards moved from one seat to another during the exchange. Sequence numbers the moves on one
/// route, so a later move of the same count is a different transfer.
/// </summary>
public sealed record Transfer(Seat From, Seat To, int Count, int Sequence);
