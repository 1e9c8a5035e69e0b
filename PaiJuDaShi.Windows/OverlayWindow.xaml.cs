/*
 * Builds a table of card ranks from a Snapshot: a header row, a row giving how many of each rank
 * remain across the table, one row per seat counting the ranks that seat has played, and a status
 * line. Render clears and rebuilds the whole grid on each call, so it can be called again with
 * each fresh snapshot. AddRow and AddCell place TextBlocks into RankTable by row and column.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PaiJuDaShi.Core;

namespace PaiJuDaShi.Windows;

public partial class OverlayWindow
{
    /// <summary>
    /// Fixed display order of seats; Render puts Order[i] in grid row i + 2, after the two summary
    /// rows.
    /// </summary>
    private static readonly Seat[] Order = [Seat.LowerRight, Seat.Own, Seat.LowerLeft, Seat.UpperLeft, Seat.UpperRight, Seat.Opposite];
    private static readonly Brush Subtle = MakeBrush(198, 195, 217);
    private static readonly Brush Green = MakeBrush(128, 236, 182);

    public OverlayWindow() {
        InitializeComponent();
        // Positioning waits for Loaded because ActualWidth and ActualHeight are only measured by
        // then; the window sits 20 and 22 pixels in from the work area's right and bottom edges,
        // clamped so it never starts left of or above the work area.
        Loaded += (_, _) => {
            var area = SystemParameters.WorkArea;
            Left = Math.Max(area.Left, area.Right - ActualWidth - 20);
            Top = Math.Max(area.Top, area.Bottom - ActualHeight - 22);
        };
    }

    internal void Render(Snapshot snapshot) {
        // Clearing the children and both definition collections first makes each call replace the
        // previous table instead of appending to it.
        RankTable.Children.Clear(); RankTable.ColumnDefinitions.Clear(); RankTable.RowDefinitions.Clear();
        var ranks = snapshot.Variant.Ranks;
        // One 79-wide label column, then one 23-wide column per rank, so grid column k + 1 holds
        // ranks[k].
        RankTable.ColumnDefinitions.Add(new() { Width = new(79) });
        foreach (var _ in ranks) RankTable.ColumnDefinitions.Add(new() { Width = new(23) });
        // Header cells show each rank name with 王 removed.
        AddRow(0, "座位 · 余牌", ranks.Select(r => r.Replace("王", "")), Subtle);
        var total = CountRanks(snapshot.Plays);
        // Per rank, the variant's count minus every recorded play of that rank, floored at zero; a
        // count of 8 with 9 recorded plays shows 0, not -1.
        AddRow(1, $"全桌余 {snapshot.TotalRemaining}", ranks.Select(r => Math.Max(0, snapshot.Variant.Count(r) - total.GetValueOrDefault(r)).ToString()), Green);
        for (var i = 0; i < Order.Length; i++) {
            var seat = Order[i];
            var played = CountRanks(snapshot.Plays.Where(play => play.Seat == seat));
            // A seat's cell shows how many of that rank the seat has played, or a dot when it has
            // played none.
            AddRow(i + 2, $"{Table.Label(seat)}  {snapshot.Remaining[seat]}", ranks.Select(r => played.TryGetValue(r, out var count) ? count.ToString() : "·"), Brushes.White);
        }
        // A settlement mismatch takes priority over the latest play; with no plays and no mismatch
        // the line shows a waiting message.
        Latest.Text = snapshot is { SettlementDifference: not null } ? $"结算与记牌相差 {Math.Abs(snapshot.SettlementDifference.Value)} 张"
            : snapshot is { Plays.Count: > 0 } ? $"最近  {Table.Label(snapshot.Plays[^1].Seat)}  {snapshot.Plays[^1].Summary}" : "等待出牌";
    }

    private void AddRow(int index, string label, IEnumerable<string> cells, Brush color) {
        RankTable.RowDefinitions.Add(new() { Height = new(19) });
        AddCell(index, 0, label, color);
        var column = 1;
        foreach (var cell in cells) AddCell(index, column++, cell, color);
    }
    private void AddCell(int row, int column, string text, Brush color) {
        var block = new TextBlock { Text = text, Foreground = color, FontSize = 11, TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Center };
        Grid.SetRow(block, row); Grid.SetColumn(block, column); RankTable.Children.Add(block);
    }
    /// <summary>
    /// Flattens the ranks of all given plays and counts each one; a rank never played is absent,
    /// which Render treats as zero or as a dot.
    /// </summary>
    private static Dictionary<string, int> CountRanks(IEnumerable<Play> plays) => plays.SelectMany(play => play.Ranks).GroupBy(rank => rank).ToDictionary(group => group.Key, group => group.Count());
    private static Brush MakeBrush(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    private void DragHeader(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
