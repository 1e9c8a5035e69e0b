namespace PaiJuDaShi.Core;

/// <summary>
/// A deck of the game: whole decks of 54 cards, plus eagles where the rules have them. Each seat
/// starts with a sixth of the total.
/// </summary>
public sealed record Variant(string Name, int Decks, int Eagles)
{
    public static Variant Standard { get; } = new("标准", 4, 0);
    public static Variant WithEagles { get; } = new("带鹰", 4, 6);
    public static IReadOnlyList<Variant> All { get; } = [Standard, WithEagles];

    private static readonly string[] DeckRanks =
        ["大王", "小王", "2", "A", "K", "Q", "J", "10", "9", "8", "7", "6", "5", "4", "3"];
    private static readonly string[] EagleRanks = ["鹰", .. DeckRanks];

    public int Total => Decks * 54 + Eagles;

    /// <summary>Highest first; 鹰 leads where the variant has eagles.</summary>
    public IReadOnlyList<string> Ranks => Eagles > 0 ? EagleRanks : DeckRanks;

    /// <summary>How many cards of the rank the whole deck holds.</summary>
    public int Count(string rank) => rank switch
    {
        "鹰" => Eagles,
        "大王" or "小王" => Decks,
        _ => DeckRanks.Contains(rank) ? Decks * 4 : 0,
    };

    public override string ToString() => Name;
}
