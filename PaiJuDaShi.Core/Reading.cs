namespace PaiJuDaShi.Core;

/// <summary>
/// What the reader made of a seat's face, as a <see cref="ReadingKind"/>, with the ranks read from it.
/// </summary>
/// <param name="Kind">What the reader made of the face.</param>
/// <param name="Ranks">The ranks read from it, if any.</param>
internal sealed record Reading(ReadingKind Kind, IReadOnlyList<string>? Ranks = null) {
    /// <summary>
    /// These shared instances leave Ranks null. Records compare by value, so a new Reading of the
    /// same kind with no ranks still equals them under ==. A Reading with a list compares that list
    /// by reference, not by its contents.
    /// </summary>
    public static Reading Empty { get; } = new Reading(ReadingKind.Empty);
    /// <summary>
    /// Holds no ranks, like the other shared readings.
    /// </summary>
    public static Reading Unreadable { get; } = new Reading(ReadingKind.Unreadable);
    public static Reading AwaitingOwnPlay { get; } = new Reading(ReadingKind.AwaitingOwnPlay);
}

/// <summary>
/// One face the exchange direction is read off: its coordinates and the count of cards it showed.
/// </summary>
internal readonly record struct ExchangeFace(double X, double Y, int Count);

/// <summary>
/// A full read of the table: every seat's reading, the settlement counts read, and the faces the exchange direction is read off.
/// </summary>
/// <param name="Readings">The reading for each seat that was read.</param>
/// <param name="Settlement">The settlement counts read, if any.</param>
/// <param name="Faces">The faces the exchange direction is read off, with the count each showed, if any.</param>
/// <param name="Opening">Whether this read marks the round's opening.</param>
internal sealed record Observation(
    IReadOnlyDictionary<Seat, Reading> Readings,
    IReadOnlyDictionary<Seat, int>? Settlement = null,
    IReadOnlyList<ExchangeFace>? Faces = null,
    bool Opening = false);
