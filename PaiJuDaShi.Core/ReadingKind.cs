namespace PaiJuDaShi.Core;

/// <summary>What the table reads of one player: the empty table, nothing
/// readable, the stage awaiting the own player's play, or a play's cards.</summary>
internal enum ReadingKind
{
    Empty,
    Unreadable,
    /// <summary>
    /// Resets the seat's whole tracked state, including its recorded play.
    /// </summary>
    AwaitingOwnPlay,
    Cards,
}

public enum Seat
{
    UpperLeft,
    LowerLeft,
    Own,
    LowerRight,
    UpperRight,
    Opposite,
}
