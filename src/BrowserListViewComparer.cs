/*
 * Orders ListView rows by one column of the BrowserFileEntry held in each item's Tag, flipping the
 * sign for descending order.
 */
using System.Collections;
using System.Windows.Forms;

namespace Desktop.WinForms;

internal sealed class BrowserListViewComparer : IComparer {
    private readonly int _column;
    private readonly bool _ascending;

    public BrowserListViewComparer(int column, bool ascending) {
        _column = column; _ascending = ascending;
    }
    public int Compare(object? x, object? y) {
        // Anything that is not a ListViewItem carrying a BrowserFileEntry compares as equal to
        // everything.
        if (x is not ListViewItem first || y is not ListViewItem second || first.Tag is not BrowserFileEntry a || second.Tag is not BrowserFileEntry b) return 0;
        // Columns 0 to 5 map to name, type, size, modified, created and attributes, and any other
        // index sorts by full path. A null Size sorts before every number.
        var result = _column switch {
            0 => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name),
            1 => StringComparer.CurrentCultureIgnoreCase.Compare(a.Type, b.Type),
            2 => Nullable.Compare(a.Size, b.Size),
            3 => a.Modified.CompareTo(b.Modified),
            4 => a.Created.CompareTo(b.Created),
            5 => a.Attributes.CompareTo(b.Attributes),
            _ => StringComparer.CurrentCultureIgnoreCase.Compare(a.Path, b.Path)
        };
        return _ascending ? result : -result;
    }
}
