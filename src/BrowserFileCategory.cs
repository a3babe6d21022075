using System;

namespace Desktop.WinForms;

/// <summary>
/// Describes reusable file-type groups that can be shown, hidden, or searched independently of the current extension whitelist.
/// </summary>
[Flags]
public enum BrowserFileCategory
{
    None = 0,
    Images = 1 << 0,
    Documents = 1 << 1,
    Video = 1 << 2,
    Audio = 1 << 3,
    Archives = 1 << 4,
    Code = 1 << 5,
    /// <summary>
    /// Other keeps bit 6, so Models takes bit 7 rather than being inserted earlier.
    /// </summary>
    Other = 1 << 6,
    Models = 1 << 7,
    /// <summary>
    /// All is 255.
    /// </summary>
    All = Images | Documents | Video | Audio | Archives | Code | Other | Models,
}
