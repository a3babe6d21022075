/*
 * Lists folder contents, network shares and network servers for a file browser, and supplies
 * helpers for icons, size text, name collisions, drag data and opening Explorer. ReadEntries asks
 * EnumerateDirectories for child folders, then adds files unless the folder is a bare server path.
 * For a path such as \\srv, EnumerateDirectories uses NetShareEnum and, if that fails, falls back
 * to WNet enumeration. Buffers returned by the Netapi32 calls are released with NetApiBufferFree,
 * and buffers allocated here are freed with FreeHGlobal. GetCategory and CategoryName map
 * extensions to the display groups used by BrowserFileEntry.
 */
namespace Desktop.WinForms;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Serilog;

internal static class BrowserFileSystem {
    /// <summary>
    /// Values passed to or compared with the Win32 networking calls below. They must equal the
    /// values those APIs define, since the code branches on them directly.
    /// </summary>
    private const int Win32Success = 0;
    private const int ErrorMoreData = 234;
    private const int ErrorNoMoreItems = 259;
    private const uint DiskTreeShare = 0;
    private const uint ServerTypeAll = uint.MaxValue;
    private const uint MaxPreferredLength = uint.MaxValue;
    private const uint ResourceGlobalNet = 2;
    private const uint ResourceTypeDisk = 1;
    private const uint ResourceDisplayTypeServer = 2;
    private const uint ResourceDisplayTypeShare = 3;
    private const uint ResourceUsageContainer = 2;

    /// <summary>
    /// Each extension set compares case-insensitively, so ".PNG" and ".png" land in the same
    /// category.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico" };
    private static readonly HashSet<string> DocumentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".txt", ".md", ".markdown", ".pdf", ".rtf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".csv", ".json", ".xml" };
    private static readonly HashSet<string> VideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".webm", ".m4v" };
    private static readonly HashSet<string> AudioExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".ogg", ".m4a", ".aac", ".flac" };
    private static readonly HashSet<string> ArchiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".zip", ".7z", ".rar", ".tar", ".gz", ".bz2" };
    private static readonly HashSet<string> CodeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".cs", ".js", ".ts", ".py", ".java", ".go", ".rs", ".cpp", ".h", ".ps1", ".sh", ".css", ".html", ".htm", ".sql", ".ini", ".yaml", ".yml", ".toml" };
    private static readonly HashSet<string> ModelExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".3ds", ".3mf", ".ac", ".ase", ".b3d", ".blend", ".cob", ".dae", ".dxf", ".fbx", ".glb", ".gltf", ".ifc", ".irrmesh", ".lwo", ".lws", ".md2", ".md3", ".md5mesh", ".ms3d", ".obj", ".off", ".ply", ".stl", ".wrl", ".x", ".x3d" };

    /// <summary>
    /// Sets are checked in a fixed order and the first match wins, so an extension placed in two
    /// sets gets the earlier category. A path with no extension yields an empty string, which no
    /// set contains, so it falls to Other.
    /// </summary>
    public static BrowserFileCategory GetCategory(string path) {
        var extension = Path.GetExtension(path);
        if (ImageExtensions.Contains(extension)) return BrowserFileCategory.Images;
        if (ModelExtensions.Contains(extension)) return BrowserFileCategory.Models;
        if (DocumentExtensions.Contains(extension)) return BrowserFileCategory.Documents;
        if (VideoExtensions.Contains(extension)) return BrowserFileCategory.Video;
        if (AudioExtensions.Contains(extension)) return BrowserFileCategory.Audio;
        if (ArchiveExtensions.Contains(extension)) return BrowserFileCategory.Archives;
        if (CodeExtensions.Contains(extension)) return BrowserFileCategory.Code;
        return BrowserFileCategory.Other;
    }

    /// <summary>
    /// Display label for each category; None and any unlisted value fall through to "Other".
    /// </summary>
    public static string CategoryName(BrowserFileCategory category) => category switch {
        BrowserFileCategory.Images => "Images", BrowserFileCategory.Models => "3D Models", BrowserFileCategory.Documents => "Documents", BrowserFileCategory.Video => "Video",
        BrowserFileCategory.Audio => "Audio", BrowserFileCategory.Archives => "Archives", BrowserFileCategory.Code => "Code", _ => "Other"
    };

    public static BrowserFileEntry[] ReadEntries(string folder, bool includeHidden, bool includeSystem, CancellationToken cancellationToken) {
        var entries = new List<BrowserFileEntry>();
        // Decided once per call: a server root lists only its shares, as folders, and never any
        // files.
        var serverShares = IsServerRoot(folder);

        foreach (var child in EnumerateDirectories(folder)) {
            cancellationToken.ThrowIfCancellationRequested();
            if (serverShares) {
                // Shares whose name ends in '$' appear only when hidden items are requested.
                // Shares carry no dates or size, so MinValue and null fill those fields.
                if (includeHidden || !IsHiddenServerShare(folder, child))
                    entries.Add(new BrowserFileEntry(GetPathLeaf(child), child, true, "Network share", null, DateTime.MinValue, DateTime.MinValue, FileAttributes.Directory));
                continue;
            }
            var attributes = File.GetAttributes(child);
            // Directories that are reparse points are skipped in every case, before the hidden and
            // system filters apply.
            if ((attributes & FileAttributes.ReparsePoint) != 0 || !IsVisible(attributes, includeHidden, includeSystem)) continue;
            var directory = new DirectoryInfo(child);
            entries.Add(new BrowserFileEntry(directory.Name, child, true, "Folder", null, directory.LastWriteTime, directory.CreationTime, attributes));
        }

        if (!serverShares) {
            // Files are checked only for visibility, not for reparse points.
            foreach (var child in Directory.EnumerateFiles(folder)) {
                cancellationToken.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(child);
                if (!IsVisible(attributes, includeHidden, includeSystem)) continue;
                var file = new FileInfo(child);
                entries.Add(new BrowserFileEntry(file.Name, child, false, file.Extension, file.Length, file.LastWriteTime, file.CreationTime, attributes));
            }
        }

        // Folders come first, then names in ordinal case-insensitive order: folder "b", file
        // "c.txt" and file "A.txt" sort as "b", "A.txt", "c.txt".
        return entries.OrderBy(item => item.IsDirectory ? 0 : 1).ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// An item passes only if every flag it carries is allowed, so a file marked both Hidden and
    /// System needs both switches on.
    /// </summary>
    public static bool IsVisible(FileAttributes attributes, bool includeHidden, bool includeSystem)
        => (includeHidden || (attributes & FileAttributes.Hidden) == 0) && (includeSystem || (attributes & FileAttributes.System) == 0);

    public static string[] EnumerateDirectories(string path) {
        // Anything other than a bare server path goes straight to Directory.EnumerateDirectories.
        if (!IsServerRoot(path)) return Directory.EnumerateDirectories(path).ToArray();

        var shares = new List<string>();
        uint resume = 0;
        int result;
        // NetShareEnum returns pages. ErrorMoreData means more pages remain, and the resume handle
        // carries the position into the next call.
        do {
            var buffer = IntPtr.Zero;
            try {
                result = NetShareEnum(path, 1, out buffer, MaxPreferredLength, out var entriesRead, out _, ref resume);

                // ErrorMoreData pages still hold valid entries, so they are read the same way as
                // the final page.
                if (result is Win32Success or ErrorMoreData) {
                    var size = Marshal.SizeOf<ShareInfo1>();
                    for (var index = 0; index < entriesRead; index++) {
                        var share = Marshal.PtrToStructure<ShareInfo1>(IntPtr.Add(buffer, index * size));
                        // Masking to the low byte compares only the base share type, so disk
                        // shares with flag bits set above it are kept. Nameless entries are
                        // dropped.
                        if (share.Name is null || (share.Type & 0xff) != DiskTreeShare) continue;
                        shares.Add(Path.Combine(path, share.Name));
                    }
                }
            } finally {
                // The buffer is freed for every page, including one that threw while being read.
                if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
            }
        } while (result == ErrorMoreData);

        // Any final status other than success, even one after some pages were read, discards the
        // collected shares and switches to the WNet fallback.
        if (result == Win32Success) return shares.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();

        try {
            return EnumerateNetworkResourceShares(path);
        } catch (Win32Exception fallbackException) {
            // Both failure messages go into the IOException so a caller sees why each method
            // failed. The fallback's exception is kept as the inner exception.
            throw new IOException($"Could not list shares on {path}. NetShareEnum failed: {new Win32Exception(result).Message} Network resource enumeration failed: {fallbackException.Message}", fallbackException);
        }
    }

    private static string[] EnumerateNetworkResourceShares(string serverPath) {
        // Trailing backslashes are removed so the name matches the "\\server" form that results
        // are compared against below.
        var server = serverPath.TrimEnd('\\');
        var remoteName = Marshal.StringToHGlobalUni(server);
        var enumeration = IntPtr.Zero;
        var open = false;
        try {
            // Describes the server as a disk container so WNetOpenEnum lists the resources beneath
            // it.
            var root = new NetworkResource { Scope = ResourceGlobalNet, Type = ResourceTypeDisk, DisplayType = ResourceDisplayTypeServer, Usage = ResourceUsageContainer, RemoteName = remoteName };
            var result = WNetOpenEnum(ResourceGlobalNet, ResourceTypeDisk, 0, ref root, out enumeration);
            if (result != Win32Success) throw new Win32Exception(result);
            // Set only after a successful open, so the finally block closes the enumeration only
            // when one exists.
            open = true;

            // The set drops shares that are reported more than once.
            var shares = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bufferSize = 16 * 1024;
            while (true) {
                // A fresh buffer is allocated on each pass and freed in finally, including when
                // ErrorMoreData makes the loop retry.
                var buffer = Marshal.AllocHGlobal(bufferSize);
                // uint.MaxValue asks for as many entries as fit in the buffer; on return, count
                // holds how many were written.
                var count = uint.MaxValue;
                var size = (uint)bufferSize;
                try {
                    result = WNetEnumResource(enumeration, ref count, buffer, ref size);
                    // On ErrorMoreData, size holds the needed byte count. The buffer grows to that
                    // or to double the old size, whichever is larger, so a 16 KB buffer that needs
                    // 20 KB retries at 32 KB.
                    if (result == ErrorMoreData) { bufferSize = Math.Max((int)size, bufferSize * 2); continue; }
                    if (result == ErrorNoMoreItems) break;
                    if (result != Win32Success) throw new Win32Exception(result);

                    var structSize = Marshal.SizeOf<NetworkResource>();
                    for (var index = 0; index < count; index++) {
                        var resource = Marshal.PtrToStructure<NetworkResource>(IntPtr.Add(buffer, index * structSize));
                        if (resource.Type != ResourceTypeDisk || resource.DisplayType != ResourceDisplayTypeShare || resource.RemoteName == IntPtr.Zero) continue;
                        var remote = Marshal.PtrToStringUni(resource.RemoteName);
                        if (string.IsNullOrWhiteSpace(remote)) continue;
                        var components = remote.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
                        // Only remote names with exactly two parts whose first part is this server
                        // are kept. For server "\\srv", "\\srv\docs" is kept, while
                        // "\\srv\docs\sub" and "\\other\docs" are skipped.
                        if (components.Length == 2 && string.Equals("\\\\" + components[0], server, StringComparison.OrdinalIgnoreCase))
                            shares.Add(Path.Combine(server, components[1]));
                    }
                } finally {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            return shares.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray();
        } finally {
            if (open) {
                // A close failure is only logged, so it cannot replace the returned list or an
                // exception already leaving the method.
                var closeResult = WNetCloseEnum(enumeration);
                if (closeResult != Win32Success)
                    Log.Debug("WNetCloseEnum returned {Result} for {ServerPath}", closeResult, serverPath);
            }
            // Freed last, after the enumeration that was opened with a pointer to this name is
            // closed.
            Marshal.FreeHGlobal(remoteName);
        }
    }

    [DllImport("Mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetOpenEnum(uint scope, uint type, uint usage, ref NetworkResource resource, out IntPtr enumeration);
    [DllImport("Mpr.dll")]
    private static extern int WNetEnumResource(IntPtr enumeration, ref uint entryCount, IntPtr buffer, ref uint bufferSize);
    [DllImport("Mpr.dll")]
    private static extern int WNetCloseEnum(IntPtr enumeration);

    /// <summary>
    /// Field order and sizes must match the native NETRESOURCE layout, since entries are read
    /// straight from the buffer by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetworkResource {
        public uint Scope;
        public uint Type;
        public uint DisplayType;
        public uint Usage;
        public IntPtr LocalName;
        public IntPtr RemoteName;
        public IntPtr Comment;
        public IntPtr Provider;
    }

    /// <summary>
    /// Mirrors the level 1 share record that NetShareEnum is asked for. Changing the level passed
    /// there needs a matching struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShareInfo1 {
        [MarshalAs(UnmanagedType.LPWStr)] public string? Name;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Remark;
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareEnum(string? serverName, int level, out IntPtr buffer, uint preferredMaximumLength, out uint entriesRead, out uint totalEntries, ref uint resumeHandle);

    /// <summary>
    /// True only for a UNC path with one component: "\\srv" and "\\srv\" pass, while "\\srv\share"
    /// and "C:\" do not.
    /// </summary>
    public static bool IsServerRoot(string path) => path.StartsWith("\\\\", StringComparison.Ordinal) && path.Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 1;
    /// <summary>
    /// With server "\\srv", the share "\\srv\C$" counts as hidden and "\\srv\docs" does not.
    /// </summary>
    public static bool IsHiddenServerShare(string serverPath, string sharePath) => IsServerRoot(serverPath) && GetPathLeaf(sharePath).EndsWith('$');

    public static string[] DiscoverNetworkServers(CancellationToken cancellationToken) {
        // A case-insensitive set, so a server reported in more than one page appears once.
        var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Type -1 asks Windows for every workstation and server advertisement it currently has.
        var resume = IntPtr.Zero;
        int result;
        do {
            // Cancellation is checked before each page request, not while a page is being read.
            cancellationToken.ThrowIfCancellationRequested();
            var buffer = IntPtr.Zero;
            try {
                result = NetServerEnum(null, 101, out buffer, MaxPreferredLength, out var read, out _, ServerTypeAll, null, ref resume);
                if (result is Win32Success or ErrorMoreData) {
                    var size = Marshal.SizeOf<ServerInfo101>();
                    for (var index = 0; index < read; index++) {
                        var server = Marshal.PtrToStructure<ServerInfo101>(IntPtr.Add(buffer, index * size));
                        // Names come back bare and are prefixed with two backslashes so they work
                        // directly as server-root paths.
                        if (!string.IsNullOrWhiteSpace(server.Name)) servers.Add(@"\\" + server.Name);
                    }
                } else {
                    // Any status other than success or ErrorMoreData throws, and the finally block
                    // still frees a returned buffer.
                    throw new Win32Exception(result);
                }
            } finally {
                if (buffer != IntPtr.Zero) NetApiBufferFree(buffer);
            }
        } while (result == ErrorMoreData);
        // Sorted with current-culture rules, unlike share lists, which use ordinal comparison.
        return servers.OrderBy(server => server, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Trailing separators are ignored and both slash kinds count. "C:\a\b\" gives "b", and a
    /// string with no separator is returned whole.
    /// </summary>
    public static string GetPathLeaf(string path) {
        var trimmed = path.TrimEnd('\\', '/');
        var index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return index < 0 ? trimmed : trimmed[(index + 1)..];
    }

    /// <summary>
    /// Mirrors the level 101 server record requested by NetServerEnum; fields are read by offset,
    /// so their order matters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServerInfo101 {
        public uint PlatformId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Name;
        public uint VersionMajor;
        public uint VersionMinor;
        public uint Type;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Comment;
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetServerEnum(string? serverName, int level, out IntPtr buffer, uint preferredMaximumLength, out uint entriesRead, out uint totalEntries, uint serverType, string? domain, ref IntPtr resumeHandle);
    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// The caller owns the returned icon in every case. An extracted icon is cloned and the
    /// original disposed, and the fallback is a clone of the shared system icon, so disposing the
    /// result never touches it.
    /// </summary>
    public static Icon GetIcon(string path, bool directory) {
        if (!directory) {
            try { if (Icon.ExtractAssociatedIcon(path) is { } icon) using (icon) return (Icon)icon.Clone(); }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or ExternalException) {
                Log.Debug(exception, "Unable to read the shell icon for {FilePath}", path);
            }
        }
        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Each unit starts at 1024 of the one below, so 1536 gives "1.5 KB" while 1023 stays in bytes.
    /// Null yields an empty string.
    /// </summary>
    public static string FormatSize(long? length) => length switch {
        null => string.Empty,
        < 1024 => $"{length.Value:N0} B",
        < 1024 * 1024 => $"{length.Value / 1024d:N1} KB",
        < 1024L * 1024 * 1024 => $"{length.Value / (1024d * 1024):N2} MB",
        _ => $"{length.Value / (1024d * 1024 * 1024):N2} GB"
    };

    /// <summary>
    /// Checks for both files and folders. On a clash it inserts " (n)" before the extension,
    /// starting at 2: "report.txt" becomes "report (2).txt", then "report (3).txt", looping until a
    /// free name is found.
    /// </summary>
    public static string GetNonCollidingPath(string folder, string fileName) {
        var destination = Path.Combine(folder, fileName);
        if (!File.Exists(destination) && !Directory.Exists(destination)) return destination;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var index = 2; ; index++) {
            destination = Path.Combine(folder, $"{baseName} ({index}){extension}");
            if (!File.Exists(destination) && !Directory.Exists(destination)) return destination;
        }
    }

    public static DataObject CreateFileDropData(IEnumerable<string> paths) {
        // Paths are made absolute before duplicates are removed, so relative and absolute forms of
        // one file collapse into one entry.
        var files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0) throw new ArgumentException("At least one file is required for drag and drop.", nameof(paths));
        var data = new DataObject();
        // FileDrop data holds a string array of full paths, the form the shell reads for dropped
        // files.
        data.SetData(DataFormats.FileDrop, files);
        return data;
    }

    public static void OpenInExplorer(string path) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        // Folders are checked first; a path that is neither a folder nor a file throws before
        // Explorer starts.
        var isDirectory = Directory.Exists(fullPath);
        if (!isDirectory && !File.Exists(fullPath))
            throw new FileNotFoundException("The selected file or folder no longer exists.", fullPath);
        // A folder opens directly, while a file opens its parent folder with that file selected.
        // The quotes keep paths with spaces intact.
        var arguments = isDirectory ? "\"" + fullPath + "\"" : "/select,\"" + fullPath + "\"";
        Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
    }
}
