/*
 * Immutable listing row for one file, folder or network share. Category comes from the path's
 * extension, and folders always report None.
 */
namespace Desktop.WinForms;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Serilog;

public sealed record BrowserFileEntry(
    string Name,
    string Path,
    bool IsDirectory,
    string Type,
    long? Size,
    DateTime Modified,
    DateTime Created,
    FileAttributes Attributes)
{
    public BrowserFileCategory Category => IsDirectory ? BrowserFileCategory.None : BrowserFileSystem.GetCategory(Path);
}
