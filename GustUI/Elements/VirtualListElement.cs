using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Elements;

/// <summary>Sums for laying a list's items out in lines of cells.</summary>
public static class VirtualListWindow
{
    /// <summary>How many cells at least <paramref name="minCell"/> wide, <paramref name="gap"/> apart, fit in <paramref name="width"/>.</summary>
    public static int ColumnsFor(float width, float minCell, float gap)
        => Math.Max(1, (int)MathF.Floor((width + gap) / Math.Max(1f, minCell + gap)));

    /// <summary>How many lines <paramref name="count"/> items take at <paramref name="columns"/> a line.</summary>
    public static int Lines(int count, int columns) => count <= 0 ? 0 : (count + Math.Max(1, columns) - 1) / Math.Max(1, columns);
}

/// <summary>
/// A scrolling list of any length that only builds the rows in view. Rows come from a maker, are
/// filled by a binder for the item they show, and are handed to a parker when they scroll out,
/// to be reused until the list is laid out, counted or cleared again. Rows (or cells, with more than one column) start at <see cref="HeaderHeight"/>;
/// other children added to the list sit above or below them, placed by their own positions.
/// </summary>
public class VirtualListElement : VerticalScrollElement
{
    private readonly Func<Element> create;
    private readonly Action<Element, int> bind;
    private readonly Action<Element, int> park;
    private readonly Dictionary<int, Element> realised = new();
    private readonly Stack<Element> spare = new();
    private int count;
    private float columnWidth;

    public VirtualListElement(float rowHeight, Func<Element> create, Action<Element, int> bind, Action<Element, int> park = null)
    {
        RowHeight = rowHeight;
        this.create = create;
        this.bind = bind;
        this.park = park;
        WheelStep = Math.Max(24f, rowHeight * 2f);
    }

    public float RowHeight { get; private set; }

    /// <summary>Cells a line.</summary>
    public int Columns { get; private set; } = 1;

    /// <summary>Where the rows start, below whatever else the list holds.</summary>
    public float HeaderHeight { get; set; }

    /// <summary>The name each row is given, by its index.</summary>
    public Func<int, string> RowName { get; set; }

    public int Count => count;

    /// <summary>Sets the row height, the cells a line and each cell's width (0 to share the width out).</summary>
    public void SetLayout(float rowHeight, int columns, float cellWidth)
    {
        RowHeight = Math.Max(1f, rowHeight);
        Columns = Math.Max(1, columns);
        columnWidth = cellWidth;
        ParkAll();
    }

    /// <summary>Sets how many items the list shows; the rows are bound afresh.</summary>
    public void SetCount(int items)
    {
        count = Math.Max(0, items);
        ParkAll();
        Realise();
    }

    /// <summary>Binds every row in view again.</summary>
    public void Rebind()
    {
        foreach (var (index, row) in realised) bind?.Invoke(row, index);
    }

    /// <summary>Binds the row of <paramref name="index"/> again, when it is in view.</summary>
    public void Rebind(int index)
    {
        if (realised.TryGetValue(index, out var row)) bind?.Invoke(row, index);
    }

    /// <summary>The item index a row (or an element in one) shows; -1 when it shows none.</summary>
    public int IndexOfRow(Element row)
    {
        foreach (var (index, element) in realised)
            if (row != null && row.IsInside(element)) return index;
        return -1;
    }

    /// <summary>The rows built now, with the item each shows.</summary>
    public IEnumerable<(int Index, Element Row)> RealisedRows() => realised.Select(p => (p.Key, p.Value)).ToList();

    /// <summary>Scrolls the item into view: centred, or just enough to show it.</summary>
    public void ScrollToIndex(int index, bool center)
    {
        if (index < 0 || index >= count) return;
        float top = HeaderHeight + index / Columns * RowHeight;
        float view = ViewportHeight;
        if (center) ScrollPosition = top - (view - RowHeight) / 2f;
        else if (top < ScrollPosition) ScrollPosition = top;
        else if (top + RowHeight > ScrollPosition + view) ScrollPosition = top + RowHeight - view;
        Realise();
    }

    public override float ContentHeight
        => Math.Max(base.ContentHeight, HeaderHeight + VirtualListWindow.Lines(count, Columns) * RowHeight);

    public override void ClearChildren()
    {
        ParkAll();
        base.ClearChildren();
    }

    public override void Update(Element parent = null)
    {
        Realise();
        base.Update(parent);
    }

    private void ParkAll()
    {
        foreach (var (index, row) in realised.ToList()) Park(index, row);
        realised.Clear();
        // A new listing builds its rows afresh: a row's maker may capture what it was made for.
        spare.Clear();
    }

    private void Park(int index, Element row)
    {
        park?.Invoke(row, index);
        ContentElement.RemoveChild(row);
        spare.Push(row);
        realised.Remove(index);
    }

    /// <summary>Builds the rows in view, and parks the ones that left it.</summary>
    private void Realise()
    {
        if (create == null) return;
        float top = ScrollPosition - HeaderHeight, view = ViewportHeight;
        int firstLine = Math.Max(0, (int)MathF.Floor(top / RowHeight));
        int lastLine = (int)MathF.Floor((top + view) / RowHeight);
        int first = firstLine * Columns, last = Math.Min(count - 1, (lastLine + 1) * Columns - 1);
        foreach (var (index, row) in realised.ToList())
            if (index < first || index > last) Park(index, row);
        float width = GetSize().X;
        float cell = columnWidth > 0 ? columnWidth : width / Columns;
        for (int index = first; index <= last; index++)
        {
            if (realised.TryGetValue(index, out var row))
            {
                Place(row, index, cell);
                continue;
            }
            row = spare.Count > 0 ? spare.Pop() : create();
            if (row == null) continue;
            realised[index] = row;
            Place(row, index, cell);
            ContentElement.AddChild(row, RowName?.Invoke(index) ?? "row-" + index);
            bind?.Invoke(row, index);
        }
    }

    private void Place(Element row, int index, float cell)
    {
        var at = new TVVector(index % Columns * cell, HeaderHeight + index / Columns * RowHeight);
        var now = row.GetRelativePosition();
        if (now.X != at.X || now.Y != at.Y) row.Set<PositionTrait>(at);
    }
}
