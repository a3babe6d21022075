/*
 * Builds a Windows Forms folder browser with a drive and UNC folder tree beside a checkbox file
 * list, plus filters, a favorites bar, a server connector and hover previews for images. Each tree
 * node keeps its full path in Tag and starts with a "Loading..." placeholder child.
 * LoadChildrenAsync swaps that placeholder for real subfolders, or for an "Unavailable" marker
 * when listing fails. Selecting a node sets _selectedFolder, and RefreshAsync then reads that
 * folder on a worker thread and refills the list, with _refreshId used to drop stale results.
 * Favorites, special folders, typed servers and the restored last folder all walk the tree through
 * RestoreFolderSelectionAsync and then rely on the tree's selection handler.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;

namespace Desktop.WinForms;

/// <summary>
/// Document form that owns the browser controls; the host supplies file and folder opening, menus,
/// favorites, servers and cleanup rules as delegates.
/// </summary>
public sealed class FolderBrowserDocument : Form
{
	private readonly Action<string> _openFile;
	private readonly Action<string> _openFolder;
	/// <summary>
	/// Receives the exception and a short description of the failed action; when none is given, the
	/// constructor falls back to a Serilog error entry.
	/// </summary>
	private readonly Action<Exception, string> _report;
	/// <summary>
	/// Both menu factories build a context menu for a path; when a factory is absent or returns a
	/// disposed menu, the mouse-up handlers build a small fallback menu.
	/// </summary>
	private readonly Func<string, ContextMenuStrip> _folderMenuFactory;
	private readonly Func<string, ContextMenuStrip> _fileMenuFactory;
	private readonly Action<string> _addToFavorites;
	/// <summary>
	/// Each pair is shown as one favorites button, with Key as the button text and Value as the
	/// folder path it navigates to.
	/// </summary>
	private readonly Func<CancellationToken, Task<IReadOnlyList<KeyValuePair<string, string>>>> _favoritesProvider;
	/// <summary>
	/// Returns bare server names; every consumer prefixes them with two backslashes before they
	/// reach the Server dropdown.
	/// </summary>
	private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> _serverProvider;
	private readonly Action _openFavoritesManager;
	private readonly Action _openServerSettings;
	private readonly string? _initialFolder;
	/// <summary>
	/// Called with the path on every tree selection that has a string Tag, before the file list is
	/// refreshed.
	/// </summary>
	private readonly Action<string>? _folderSelectionChanged;
	/// <summary>
	/// When null, the cleanup toolbar button is disabled and CleanGarbageFilesAsync returns
	/// immediately.
	/// </summary>
	private readonly Func<CancellationToken, Task<IReadOnlyList<FileCleanupRule>>>? _cleanupRulesProvider;
	/// <summary>
	/// Holds the favorite buttons in one non-wrapping row that scrolls horizontally when there are
	/// too many.
	/// </summary>
	private readonly FlowLayoutPanel _favoriteItems = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, FlowDirection = FlowDirection.LeftToRight };
	private readonly ComboBox _specialFolders = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
	/// <summary>
	/// Editable so a user can type an address that is not in the list; the items are UNC server
	/// prefixes from settings and discovery.
	/// </summary>
	private readonly ComboBox _serverAddress = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 190, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems, AccessibleDescription = "Select a discovered server or type a server name, IP address, or \\\\server\\share path." };
	private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true };
	private readonly CheckboxOnlyListView _list = new() { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, ShowItemToolTips = true };
	/// <summary>
	/// Shared by the tree and the list, keyed by fixed names ("drive", "network", "folder", "file")
	/// plus one lowercase extension key for each file type that EnsureIcon meets.
	/// </summary>
	private readonly ImageList _icons = new() { ImageSize = new(20, 20), ColorDepth = ColorDepth.Depth32Bit };
	private readonly CheckBox _hidden = new() { Text = "Show hidden", AutoSize = true };
	private readonly CheckBox _system = new() { Text = "Show system", AutoSize = true };
	private readonly ComboBox _typeFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
	private readonly ToolStripStatusLabel _status = new("Ready") { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
	/// <summary>
	/// Its token goes to every provider call and worker task; FormClosed cancels it, which the
	/// catch filters treat as a quiet end rather than an error.
	/// </summary>
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Path of the tree node last selected; null until the first selection, and the target folder
	/// for refreshes, cleanup and drops onto the list.
	/// </summary>
	private string? _selectedFolder;
	/// <summary>
	/// Image path whose preview is pending or shown, so mouse moves within the same item do nothing
	/// and a thumbnail that finishes late for another item is dropped.
	/// </summary>
	private string? _hoveredImagePath;
	/// <summary>
	/// Cancels the delay and decode of the current hover preview; ShowImageHoverPreviewAsync
	/// disposes it only while it is still the current source.
	/// </summary>
	private CancellationTokenSource? _thumbnailLoadCancellation;
	private ImageThumbnailToolTip? _thumbnailPopup;
	/// <summary>
	/// Each RefreshAsync takes the next id and applies its result only if no later refresh has
	/// started; if refresh 3 finishes after refresh 4 has begun, 3 != 4 and its entries are
	/// dropped.
	/// </summary>
	private int _refreshId;
	/// <summary>
	/// -1 means no column is sorted yet, so the first click on any column sorts ascending.
	/// </summary>
	private int _sortColumn = -1;
	private bool _sortAscending = true;

	/// <summary>
	/// Only layout, openFile and openFolder are required; each optional delegate that is left null
	/// disables its button or leaves out its menu item.
	/// </summary>
	public FolderBrowserDocument(WindowLayoutService layout, Action<string> openFile, Action<string> openFolder, Action<Exception, string>? exceptionReporter = null, Func<string, ContextMenuStrip>? folderMenuFactory = null, Func<string, ContextMenuStrip>? fileMenuFactory = null, Action<string>? addToFavorites = null, Func<CancellationToken, Task<IReadOnlyList<KeyValuePair<string, string>>>>? favoritesProvider = null, Func<CancellationToken, Task<IReadOnlyList<string>>>? serverProvider = null, Action? openFavoritesManager = null, Action? openServerSettings = null, string? initialFolder = null, Action<string>? folderSelectionChanged = null, Func<CancellationToken, Task<IReadOnlyList<FileCleanupRule>>>? cleanupRulesProvider = null)
	{
		ArgumentNullException.ThrowIfNull(layout);
		_openFile = openFile ?? throw new ArgumentNullException(nameof(openFile));
		_openFolder = openFolder ?? throw new ArgumentNullException(nameof(openFolder));
		_report = exceptionReporter ?? ((exception, action) => Serilog.Log.Error(exception, "Action {Action} failed", action));
		_folderMenuFactory = folderMenuFactory;
		_fileMenuFactory = fileMenuFactory;
		_addToFavorites = addToFavorites;
		_favoritesProvider = favoritesProvider;
		_serverProvider = serverProvider;
		_openFavoritesManager = openFavoritesManager;
		_openServerSettings = openServerSettings;
		_initialFolder = initialFolder;
		_folderSelectionChanged = folderSelectionChanged;
		_cleanupRulesProvider = cleanupRulesProvider;
		Text = "Folder Browser";
		Size = new Size(1200, 800);
		MinimumSize = new Size(760, 500);
		// Registers the fixed image keys that tree nodes and EnsureIcon look up by name; "folder"
		// and "file" being present means EnsureIcon never fetches icons for directories or
		// extensionless files.
		_icons.Images.Add("drive", SystemIcons.WinLogo);
		_icons.Images.Add("network", SystemIcons.Application);
		_icons.Images.Add("folder", SystemIcons.WinLogo);
		_icons.Images.Add("file", SystemIcons.Application);
		_tree.ImageList = _icons;
		_list.SmallImageList = _icons;
		// Nodes that keep the default selected image would switch to the folder picture; the
		// selection handler copies each node's own image index over it.
		_tree.SelectedImageKey = "folder";
		// The starting size gives the container a width before it is shown; the real splitter
		// position is set on Shown and on every resize.
		var split = new SplitContainer { Size = new Size(1200, 700), Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Panel1MinSize = 180, Panel2MinSize = 360 };
		split.Panel1.Controls.Add(_tree);
		split.Panel2.Controls.Add(_list);
		var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6) };
		var settingsButton = CreateButton("Server settings...", (_, _) => _openServerSettings?.Invoke());
		settingsButton.Enabled = _openServerSettings is not null;
		var cleanupButton = CreateButton("Clean garbage files", async (_, _) => await CleanGarbageFilesAsync());
		cleanupButton.Enabled = _cleanupRulesProvider is not null;
		cleanupButton.AccessibleDescription = "Delete files matching enabled garbage-file rules from the currently selected folder only.";
		// The toolbar wraps, so these controls flow left to right in this order and move to
		// further rows when the window is narrow.
		toolbar.Controls.AddRange([_hidden, _system, new Label { Text = "File type:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) }, _typeFilter, CreateColumnSelector(_list), CreateButton("Select all", (_, _) => SetAllChecked(true)), CreateButton("Unselect all", (_, _) => SetAllChecked(false)), CreateButton("Refresh", async (_, _) => await ReloadTreeAsync()), cleanupButton, new Label { Text = "Special folders:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) }, _specialFolders, new Label { Text = "Server:", AutoSize = true, Margin = new Padding(10, 5, 2, 0) }, _serverAddress, CreateButton("Find servers", async (_, _) => await DiscoverNetworkServersAsync()), CreateButton("Connect", async (_, _) => await ConnectToServerAsync()), settingsButton]);
		PopulateSpecialFolders();
		_specialFolders.SelectedIndexChanged += async (_, _) => await NavigateToSpecialFolderAsync();
		// Pressing Enter in the Server box connects, and SuppressKeyPress keeps the key from being
		// passed on to the combo box.
		_serverAddress.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ConnectToServerAsync(); } };
		// The item order must match the index mapping in SelectedCategory, where index 0 means
		// every type and 8 means Other.
		_typeFilter.Items.AddRange(["All types", "Images", "3D Models", "Documents", "Video", "Audio", "Archives", "Code", "Other"]);
		_typeFilter.SelectedIndex = 0;
		var favoriteBar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4, 2, 4, 2) };
		var favoriteLabel = new Label { Text = "Favorites", AutoSize = true, Dock = DockStyle.Left, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Padding = new Padding(2, 0, 8, 0) };
		var manageButton = CreateButton("Manage...", (_, _) => _openFavoritesManager?.Invoke());
		manageButton.Dock = DockStyle.Right;
		manageButton.Enabled = _openFavoritesManager is not null;
		// WinForms docks the most recently added control first, so the label takes the left edge,
		// Manage takes the right, and the favorites row fills what remains.
		favoriteBar.Controls.Add(_favoriteItems);
		favoriteBar.Controls.Add(manageButton);
		favoriteBar.Controls.Add(favoriteLabel);
		var status = new StatusStrip();
		status.Items.Add(_status);
		var browseTab = new TabPage("Browse");
		// For the same docking reason, the status strip and toolbar are laid out first, the
		// favorites bar sits below the toolbar, and the split fills the rest.
		browseTab.Controls.Add(split);
		browseTab.Controls.Add(favoriteBar);
		browseTab.Controls.Add(toolbar);
		browseTab.Controls.Add(status);
		var aboutTab = new TabPage("About");
		aboutTab.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(18), Text = "Browse local, removable, and mapped network drives in the folder tree. The Favorites bar shows saved folder shortcuts; selecting one navigates this tree and collapses unrelated branches. Use Manage to organize favorites into pages. Use Special folders for common Windows locations. The editable Server dropdown is populated from your configured servers and may be supplemented by Windows network discovery. Select a server or type a DNS name, IP, or UNC server/share path, then Connect. Use Find servers to refresh discovery, and Server settings to add or remove servers manually. The default list includes 192.168.178.120, 192.168.178.130, 192.168.178.140, fileserver-a.example, and fileserver-b.example. Network discovery depends on Windows visibility and permissions. Share listing uses Windows server-share enumeration and falls back to network-resource enumeration. If both methods are denied, enter a full UNC path such as \\\\server\\share to open a known share directly using your Windows account. The adjacent file list groups entries by folder or file category. Hover over an image file to preview it as a 400-pixel-high thumbnail; the image-only preview closes after 15 seconds, when you move to another file, when the list loses focus, or when the document is deactivated. Use Clean garbage files to delete enabled filename-rule matches from the selected folder only; configure rules in Tools > Garbage File Cleanup Settings. Use the filters to include hidden/system entries or limit file types. Select or clear all checkboxes with the list actions, and drag checked files to another browser document to copy or move them. Right-click a folder to add it to Favorites. Double-click a file to open its dedicated document and double-click a folder to open a separate file browser." });
		var tabs = new TabControl { Dock = DockStyle.Fill };
		tabs.TabPages.AddRange([browseTab, aboutTab]);
		Controls.Add(tabs);
		_list.Columns.Add("Name", 270);
		_list.Columns.Add("Type", 95);
		_list.Columns.Add("Size", 100, HorizontalAlignment.Right);
		_list.Columns.Add("Modified", 155);
		_list.Columns.Add("Created", 155);
		_list.Columns.Add("Attributes", 110);
		_list.Columns.Add("Path", 240);
		// Created, Attributes and Path start at width 0 and are therefore hidden until the Columns
		// menu gives them a width.
		foreach (ColumnHeader column in _list.Columns)
		{
			column.Width = column.Text switch { "Name" => 270, "Type" => 95, "Size" => 100, "Modified" => 155, _ => 0 };
		}
		_list.ColumnClick += (_, e) => SortList(e.Column);
		// Folder children are read only when a node is first expanded; LoadChildrenAsync returns
		// at once for nodes that no longer hold a placeholder.
		_tree.BeforeExpand += async (_, e) => { if (e.Node is not null) await LoadChildrenAsync(e.Node); };
		// Order matters here: record the folder, notify the host, keep the node's own icon while
		// selected, collapse other branches, expand this node to load its subfolders, then refresh
		// the file list.
		_tree.AfterSelect += async (_, e) => { if (e.Node is not null && e.Node.Tag is string path) { _selectedFolder = path; _folderSelectionChanged?.Invoke(path); e.Node.SelectedImageIndex = e.Node.ImageIndex; CollapseUnrelatedBranches(e.Node); e.Node.Expand(); await RefreshAsync(); } };
		// A double-click opens a separate browser only for a node whose path exists as a
		// directory.
		_tree.NodeMouseDoubleClick += (_, e) => { if (e.Node?.Tag is string path && Directory.Exists(path)) _openFolder(path); };
		_list.ItemActivate += (_, _) => OpenSelected();
		_list.ItemDrag += (_, e) => BeginFileDrag(e);
		_list.AllowDrop = true;
		// Only file drops are accepted on the list; any other payload shows the no-drop cursor.
		_list.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
		_list.DragDrop += (_, e) => ReceiveFiles(e);
		_tree.AllowDrop = true;
		_tree.DragEnter += (_, e) => SetTreeDropEffect(e);
		_tree.DragOver += (_, e) => SetTreeDropEffect(e);
		_tree.DragDrop += (_, e) => ReceiveFilesOnTree(e);
		// The hover preview is closed whenever the list or the window loses focus or the form is
		// hidden, so no popup outlives its context.
		_list.LostFocus += (_, _) => HideImageHoverPreview();
		Deactivate += (_, _) => HideImageHoverPreview();
		VisibleChanged += (_, _) => { if (!Visible) HideImageHoverPreview(); };
		_list.MouseMove += OnFileListMouseMove;
		_list.MouseUp += OnListMouseUp;
		_tree.MouseUp += OnTreeMouseUp;
		// Hidden and system settings also filter folders in the tree, so they rebuild the tree;
		// the type filter affects only files and just reloads the list.
		_hidden.CheckedChanged += async (_, _) => await ReloadTreeAsync();
		_system.CheckedChanged += async (_, _) => await ReloadTreeAsync();
		_typeFilter.SelectedIndexChanged += async (_, _) => await RefreshAsync();
		// On first show: size the splitter, add the drives, select the first drive, load server
		// suggestions, try the requested start folder, then build the favorites bar; a start
		// folder that cannot be reached is reported without stopping the rest.
		Shown += async (_, _) => { SetInitialSplitter(split); PopulateDrives(); if (_tree.Nodes.Count > 0) _tree.SelectedNode = _tree.Nodes[0]; await LoadConfiguredServersAsync(); if (!string.IsNullOrWhiteSpace(_initialFolder) && Directory.Exists(_initialFolder)) { try { await NavigateToFolderAsync(_initialFolder); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception) { _status.Text = $"Could not restore the last folder: {exception.Message}"; _report(exception, "Restore last Folder Browser location"); } } await RefreshFavoritesAsync(); };
		// Each resize puts the splitter back to 30 percent of the width.
		split.SizeChanged += (_, _) => SetSplitter(split, 0.30);
		layout.TrackSplitterDistance(this, split, "FolderBrowserDocument.Folders", 300);
		// The event is static, so the handler is removed on close; otherwise the closed form would
		// still be referenced and refreshed after transfers.
		FileTransferNotifications.Completed += OnFileTransferCompleted;
		FormClosed += (_, _) => { FileTransferNotifications.Completed -= OnFileTransferCompleted; HideImageHoverPreview(); _lifetime.Cancel(); _lifetime.Dispose(); _icons.Dispose(); };
	}

	private static Button CreateButton(string label, EventHandler handler)
	{
		var button = new Button { Text = label, AutoSize = true };
		button.Click += handler;
		return button;
	}

	/// <summary>
	/// Lists every Environment.SpecialFolder value that resolves to an existing directory and
	/// groups them by full path, so aliases such as Desktop and DesktopDirectory give one entry.
	/// Within a group, candidates are ordered by the position of a matching label in preferred and
	/// then by name, and the first is kept. Entries follow displayOrder, unlisted labels get rank
	/// 100, and ties sort by name.
	/// </summary>
	private void PopulateSpecialFolders()
	{
		string[] preferred = ["UserProfile", "Desktop", "DesktopDirectory", "Personal", "MyDocuments", "Downloads", "MyPictures", "MyMusic", "MyVideos", "Favorites", "CommonDocuments"];
		string[] displayOrder = ["User profile", "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites", "Public documents"];
		var order = displayOrder.Select((name, index) => (name, index)).ToDictionary(item => item.name, item => item.index, StringComparer.OrdinalIgnoreCase);
		foreach (var option in Enum.GetNames<Environment.SpecialFolder>().Select(name => (Name: name, Folder: Enum.Parse<Environment.SpecialFolder>(name))).Select(item => new SpecialFolderOption(GetSpecialFolderLabel(item.Name), Environment.GetFolderPath(item.Folder))).Where(item => !string.IsNullOrWhiteSpace(item.Path) && Directory.Exists(item.Path)).GroupBy(item => Path.GetFullPath(item.Path), StringComparer.OrdinalIgnoreCase).Select(group => group.OrderBy(item => Array.FindIndex(preferred, name => string.Equals(GetSpecialFolderLabel(name), item.Name, StringComparison.OrdinalIgnoreCase))).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).First()).OrderBy(item => order.GetValueOrDefault(item.Name, 100)).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			_specialFolders.Items.Add(option);
		}
	}

	/// <summary>
	/// Turns enum names into display labels, mapping aliases to the same label; any name not listed
	/// is shown unchanged.
	/// </summary>
	private static string GetSpecialFolderLabel(string name) => name switch
	{
		"UserProfile" => "User profile",
		"Desktop" or "DesktopDirectory" => "Desktop",
		"MyDocuments" or "Personal" => "Documents",
		"MyPictures" => "Pictures",
		"MyMusic" => "Music",
		"MyVideos" => "Videos",
		"CommonDocuments" => "Public documents",
		_ => name
	};

	/// <summary>
	/// Runs on every change of the dropdown selection and navigates the tree to that folder.
	/// </summary>
	private async Task NavigateToSpecialFolderAsync()
	{
		if (_specialFolders.SelectedItem is not SpecialFolderOption option)
			return;

		try
		{
			await RestoreFolderSelectionAsync(option.Path);
			// RestoreFolderSelectionAsync stops silently when a segment is missing, so this check
			// turns a partial walk into an error that is shown and reported.
			if (_tree.SelectedNode?.Tag is not string selectedTag || !string.Equals(selectedTag, option.Path, StringComparison.OrdinalIgnoreCase))
				throw new DirectoryNotFoundException($"The special folder could not be located in the tree: {option.Path}");
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			_status.Text = $"Could not open {option.Name}: {exception.Message}";
			_report(exception, "Open special folder");
		}
	}

	/// <summary>
	/// Public so the host can rebuild the bar after favorites change; old buttons are disposed
	/// before Controls.Clear because Clear only removes them from the panel.
	/// </summary>
	public async Task RefreshFavoritesAsync()
	{
		if (_favoritesProvider is null) return;
		try
		{
			var favorites = await _favoritesProvider(_lifetime.Token);
			// The provider call may finish after the form has closed, in which case nothing is
			// rebuilt.
			if (IsDisposed) return;
			foreach (Control control in _favoriteItems.Controls.Cast<Control>().ToArray()) control.Dispose();
			_favoriteItems.Controls.Clear();
			// With no favorites the bar shows a hint label instead of staying blank.
			if (favorites.Count == 0)
			{
				_favoriteItems.Controls.Add(new Label { Text = "No folder favorites saved", AutoSize = true, Padding = new Padding(4, 6, 4, 0) });
				return;
			}
			foreach (var favorite in favorites)
			{
				// Each button captures its own favorite's path, so clicking it navigates there
				// through OpenFavoriteAsync.
				var button = CreateButton(favorite.Key, async (_, _) => await OpenFavoriteAsync(favorite.Value));
				button.AccessibleDescription = favorite.Value;
				button.Margin = new Padding(2, 1, 2, 1);
				_favoriteItems.Controls.Add(button);
			}
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			_status.Text = $"Could not load folder favorites: {exception.Message}";
			_report(exception, "Load folder favorites bar");
		}
	}

	/// <summary>
	/// Wraps navigation so a favorite whose folder is gone or cannot be read only updates the
	/// status and reports instead of throwing from a click handler.
	/// </summary>
	private async Task OpenFavoriteAsync(string path)
	{
		try { await NavigateToFolderAsync(path); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
		{
			_status.Text = $"Could not open favorite: {exception.Message}";
			_report(exception, "Open folder favorite");
		}
	}

	/// <summary>
	/// Replaces the dropdown items with the configured servers as UNC prefixes, keeping whatever
	/// text the user has typed, and shows how many were loaded.
	/// </summary>
	public async Task LoadConfiguredServersAsync()
	{
		if (_serverProvider is null) return;
		try
		{
			var servers = await _serverProvider(_lifetime.Token);
			if (IsDisposed) return;
			ReplaceServerSuggestions(servers.Select(server => $"\\\\{server}"));
			_status.Text = $"Loaded {servers.Count:N0} configured server(s). Select one or type a server/share path.";
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
		{
			_status.Text = $"Could not load network server settings: {exception.Message}";
			_report(exception, "Load network server settings");
		}
	}

	/// <summary>
	/// Merges configured servers with Windows discovery; a discovery failure is logged as a warning
	/// and treated as an empty result, so configured servers are still listed.
	/// </summary>
	private async Task DiscoverNetworkServersAsync()
	{
		_status.Text = "Searching Windows network discovery...";
		try
		{
			var configured = _serverProvider is null ? [] : await _serverProvider(_lifetime.Token);
			string[] discovered;
			try
			{
				discovered = await Task.Run(() => BrowserFileSystem.DiscoverNetworkServers(_lifetime.Token), _lifetime.Token);
			}
			catch (Win32Exception exception)
			{
				discovered = [];
				Serilog.Log.Warning(exception, "Windows network discovery could not list servers");
				_status.Text = $"Windows did not report servers ({exception.Message}); showing configured servers instead.";
			}
			if (IsDisposed) return;
			// Configured names are prefixed here, discovered entries are used as returned, and
			// case-insensitive Distinct drops a server that appears in both.
			var servers = configured.Select(server => $"\\\\{server}").Concat(discovered).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			ReplaceServerSuggestions(servers);
			// Chooses the status from the counts; with 2 configured and 0 discovered servers the
			// middle message reads "found none; showing 2 configured server(s)".
			if (discovered.Length > 0) _status.Text = $"Windows found {discovered.Length:N0} server(s); {configured.Count:N0} configured server(s) are also listed.";
			else if (configured.Count > 0) _status.Text = $"Windows network discovery found none; showing {configured.Count:N0} configured server(s).";
			else _status.Text = "Windows network discovery found no servers; use Server settings to add them manually.";
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
		{
			_status.Text = $"Could not load configured servers: {exception.Message}";
			_report(exception, "Find network servers");
		}
	}

	/// <summary>
	/// Saves the typed text first and puts it back after replacing the items, so refreshing
	/// suggestions does not discard what the user typed.
	/// </summary>
	private void ReplaceServerSuggestions(IEnumerable<string> servers)
	{
		var text = _serverAddress.Text;
		// BeginUpdate and EndUpdate hold redrawing until all items are added.
		_serverAddress.BeginUpdate();
		try
		{
			_serverAddress.Items.Clear();
			_serverAddress.Items.AddRange(servers.Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
		}
		finally { _serverAddress.EndUpdate(); }
		_serverAddress.Text = text;
	}

	/// <summary>
	/// Public entry point used for favorites and the restored start folder; it adds the drives if
	/// the tree is still empty, walks the tree to the path, and throws DirectoryNotFoundException
	/// when the walk ends elsewhere.
	/// </summary>
	public async Task NavigateToFolderAsync(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		if (_tree.Nodes.Count == 0) PopulateDrives();
		// UNC paths only lose trailing backslashes, so "\\host\docs\" becomes "\\host\docs"; local
		// paths go through Path.GetFullPath, which resolves segments such as "..".
		var normalized = path.StartsWith(@"\\", StringComparison.Ordinal) ? path.TrimEnd('\\') : Path.GetFullPath(path);
		await RestoreFolderSelectionAsync(path);
		if (_tree.SelectedNode?.Tag is not string selectedTag || !string.Equals(NormalizeFolderPath(selectedTag), NormalizeFolderPath(normalized), StringComparison.OrdinalIgnoreCase))
			throw new DirectoryNotFoundException($"The favorite folder could not be located in the tree: {path}");
		// Refreshes explicitly as well, covering a target that was already selected; if the
		// selection handler also refreshes, _refreshId keeps only the later result.
		await RefreshAsync();
		Activate();
	}

	/// <summary>
	/// Same normalization as in NavigateToFolderAsync, so tree tags and requested paths compare in
	/// one form.
	/// </summary>
	private static string NormalizeFolderPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal) ? path.TrimEnd('\\') : Path.GetFullPath(path);

	/// <summary>
	/// Accepts "server", "\\server" or "server\share" in any mix of slashes; input that is empty
	/// after trimming spaces and slashes is ignored.
	/// </summary>
	private async Task ConnectToServerAsync()
	{
		var input = _serverAddress.Text.Trim().Trim('\\', '/');
		if (input.Length == 0)
			return;
		// Splitting "\\host\docs/" after trimming gives ["host", "docs"], so one part means a
		// server and two mean a share; any other count is rejected with a status message and a
		// report.
		var parts = input.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length is not (1 or 2))
		{
			var exception = new ArgumentException("Enter a server name/IP or a UNC server/share path.", nameof(input));
			_status.Text = exception.Message;
			_report(exception, "Connect to network server");
			return;
		}

		var server = parts[0];
		// The server must be an IPv4 address or a DNS-style host name; IPv6 literals and other
		// forms are rejected.
		if (!(System.Net.IPAddress.TryParse(server, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) && Uri.CheckHostName(server) != UriHostNameType.Dns)
		{
			var exception = new ArgumentException("Enter a server name/IP or a UNC server/share path.", nameof(input));
			_status.Text = exception.Message;
			_report(exception, "Connect to network server");
			return;
		}

		var serverPath = $@"\\{server}";
		var shareName = parts.Length == 2 ? parts[1] : null;
		try
		{
			// Children are not loaded here because a typed share is opened directly, without first
			// listing every share on the server.
			var serverNode = await GetOrCreateServerNodeAsync(serverPath, loadChildren: false);
			var targetNode = serverNode;
			if (shareName is null)
			{
				// With no share given, the server's shares are listed now so a failed listing can
				// be detected before anything is selected.
				await LoadChildrenAsync(serverNode);
				if (serverNode.Nodes.Cast<TreeNode>().Any(child => child.Text == "Unavailable") ) // LoadChildrenAsync leaves this sentinel for ordinary directory-access failures, including denied server roots.
				{
					_status.Text = $"Windows could not list shares on {server}. Enter a known UNC path such as \\\\{server}\\share, or manage servers in Server settings.";
					return;
				}
			}
			else
			{
				var sharePath = Path.Combine(serverPath, shareName);
				// An earlier failed share listing may have left an "Unavailable" marker; it is
				// removed so the new share node does not sit beside a stale error.
				foreach (var staleChild in serverNode.Nodes.Cast<TreeNode>().Where(child => child.Text == "Unavailable").ToArray()) staleChild.Remove();
				targetNode = GetOrCreateDirectoryNode(serverNode, sharePath, "network");
			}
			_tree.SelectedNode = targetNode; // The tree's selection handler loads the selected directory's children and refreshes the file pane.
			targetNode.Expand();
			await RefreshAsync();
			_status.Text = shareName is null ? $"Shares on {server}" : $"Browsing {serverPath}\\{shareName}";
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
		{
			_status.Text = $"Could not connect to {server}: {exception.Message}";
			_report(exception, "Connect to network server");
		}
	}

	/// <summary>
	/// Looks only among top-level nodes, so server nodes sit at the root next to the drives; a new
	/// node gets a placeholder child so it can be expanded later.
	/// </summary>
	private async Task<TreeNode> GetOrCreateServerNodeAsync(string serverPath, bool loadChildren = true)
	{ // A UNC server is not a directory, but its Tag can reuse the normal child loading and navigation paths.
		var node = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(candidate => candidate.Tag is string tag && string.Equals(tag, serverPath, StringComparison.OrdinalIgnoreCase));
		if (node is not null)
		{
			if (loadChildren) await LoadChildrenAsync(node);
			return node;
		}
		var serverName = serverPath.TrimStart('\\');
		node = new TreeNode(serverName, _icons.Images.IndexOfKey("network"), _icons.Images.IndexOfKey("network")) { Tag = serverPath, ToolTipText = serverPath };
		node.Nodes.Add(new TreeNode("Loading..."));
		_tree.Nodes.Add(node);
		if (loadChildren) await LoadChildrenAsync(node);
		return node;
	}

	/// <summary>
	/// Reuses a child whose normalized path matches, otherwise adds one with a placeholder so its
	/// subfolders load when it is expanded.
	/// </summary>
	private TreeNode GetOrCreateDirectoryNode(TreeNode parent, string path, string imageKey)
	{
		var existing = parent.Nodes.Cast<TreeNode>().FirstOrDefault(candidate => candidate.Tag is string tag && string.Equals(NormalizeFolderPath(tag), NormalizeFolderPath(path), StringComparison.OrdinalIgnoreCase));
		if (existing is not null) return existing;
		var node = new TreeNode(BrowserFileSystem.GetPathLeaf(path), _icons.Images.IndexOfKey(imageKey), _icons.Images.IndexOfKey(imageKey)) { Tag = path, ToolTipText = path };
		node.Nodes.Add(new TreeNode("Loading..."));
		parent.Nodes.Add(node);
		return node;
	}

	private static void SetInitialSplitter(SplitContainer split) => SetSplitter(split, 0.30);

	/// <summary>
	/// Does nothing while the container is too narrow for both minimum panel sizes; otherwise the
	/// target is clamped, so at width 1000 with a 4-pixel splitter the target 300 lies within [180,
	/// 636] and is used as is.
	/// </summary>
	private static void SetSplitter(SplitContainer split, double ratio)
	{
		if (split.IsDisposed || split.Width <= split.Panel1MinSize + split.Panel2MinSize + split.SplitterWidth) return;
		var target = (int)Math.Round(split.ClientSize.Width * ratio);
		split.SplitterDistance = Math.Clamp(target, split.Panel1MinSize, split.ClientSize.Width - split.Panel2MinSize - split.SplitterWidth);
	}

	/// <summary>
	/// Rebuilds the root level from the logical drives in name order, which also removes any server
	/// nodes added earlier; a drive that throws while being inspected is skipped with a debug log
	/// entry.
	/// </summary>
	private void PopulateDrives()
	{
		_tree.BeginUpdate();
		try
		{
			_tree.Nodes.Clear();
			foreach (var path in Environment.GetLogicalDrives().OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
			{
				try
				{
					var drive = new DriveInfo(path);
					var imageKey = drive.DriveType == DriveType.Network ? "network" : "drive";
					var node = new TreeNode(path, _icons.Images.IndexOfKey(imageKey), _icons.Images.IndexOfKey(imageKey)) { Tag = path, ToolTipText = path };
					node.Nodes.Add(new TreeNode("Loading..."));
					_tree.Nodes.Add(node);
				}
				catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
				{
					Serilog.Log.Debug(exception, "Drive {DrivePath} is unavailable", path);
				}
			}
		}
		finally { _tree.EndUpdate(); }
	}

	/// <summary>
	/// Rebuilds the tree and then tries to reach the previous folder again; if that fails the first
	/// root is selected, and the list is always refreshed at the end because the filters may have
	/// changed.
	/// </summary>
	private async Task ReloadTreeAsync()
	{
		var selected = _selectedFolder;
		PopulateDrives();
		if (selected is not null) await RestoreFolderSelectionAsync(selected);
		if (_tree.SelectedNode is null && _tree.Nodes.Count > 0)
			_tree.SelectedNode = _tree.Nodes[0];
		await RefreshAsync();
	}

	/// <summary>
	/// Walks the tree to a path one segment at a time, loading children as needed, and stops
	/// silently at the first missing segment, leaving the earlier selection in place. Callers that
	/// need the exact folder compare the selected node afterwards.
	/// </summary>
	private async Task RestoreFolderSelectionAsync(string path)
	{
		if (path.StartsWith(@"\\", StringComparison.Ordinal))
		{ // Navigate the UNC server and then each share/child segment by loading the tree as folders are expanded.
			// For "\\host\docs\a" the segments are ["host", "docs", "a"]; the server's children
			// are loaded only when the path names the server alone.
			var segments = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
			if (segments.Length == 0) return;
			var serverPath = $@"\\{segments[0]}";
			var current = await GetOrCreateServerNodeAsync(serverPath, loadChildren: segments.Length == 1);
			for (var index = 1; index < segments.Length; index++)
			{
				// The share at index 1 is found or created without listing the server; deeper
				// levels load the current node's children before searching them.
				if (index > 1) await LoadChildrenAsync(current);
				var expectedPath = Path.Combine(current.Tag as string ?? serverPath, segments[index]);
				var next = current.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(NormalizeFolderPath(tag), NormalizeFolderPath(expectedPath), StringComparison.OrdinalIgnoreCase));
				if (next is null && index == 1) // A server can expose readable UNC roots before directory enumeration of that root is permitted.
				{
					foreach (var sentinel in current.Nodes.Cast<TreeNode>().Where(child => child.Text == "Unavailable").ToArray()) sentinel.Remove();
					next = GetOrCreateDirectoryNode(current, expectedPath, "network");
				}
				if (next is null) return;
				current.Expand();
				current = next;
			}
			_tree.SelectedNode = current;
			return;
		}
		// For a local path the root, such as "C:\", must match a drive node's tag exactly; a path
		// on a drive that is not in the tree leaves the selection unchanged.
		var root = Path.GetPathRoot(path);
		var local = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(tag, root, StringComparison.OrdinalIgnoreCase));
		if (local is null) return;
		// "C:\Users\me" relative to "C:\" gives "Users\me", which is walked as two segments; a
		// path that is the root itself gives ".".
		var relative = Path.GetRelativePath(root!, path);
		if (relative != ".")
		{
			foreach (var segment in relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
			{
				await LoadChildrenAsync(local);
				// Local children are matched by leaf name, case-insensitively, with any trailing
				// separator ignored.
				var next = local.Nodes.Cast<TreeNode>().FirstOrDefault(node => node.Tag is string tag && string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(tag)), segment, StringComparison.OrdinalIgnoreCase));
				if (next is null) return;
				local.Expand();
				local = next;
			}
		}
		_tree.SelectedNode = local; // The tree's selection handler loads this directory's children, so don't preload them here.
	}

	/// <summary>
	/// Loads a node's subfolders once: it runs only while the "Loading..." placeholder is present
	/// and reads the directories on a worker thread. Checkbox states are captured on the UI thread
	/// before the worker starts.
	/// </summary>
	private async Task LoadChildrenAsync(TreeNode node)
	{
		if (node.Tag is not string path || !node.Nodes.Cast<TreeNode>().Any(child => child.Text == "Loading..."))
			return;
		try
		{
			var includeHidden = _hidden.Checked;
			var includeSystem = _system.Checked;
			// Server roots list shares, where hidden shares are dropped unless hidden items are
			// shown; under ordinary folders, reparse points are skipped and the hidden and system
			// settings decide visibility.
			var names = await Task.Run(() => BrowserFileSystem.EnumerateDirectories(path).Where(directory => { if (BrowserFileSystem.IsServerRoot(path)) return includeHidden || !BrowserFileSystem.IsHiddenServerShare(path, directory); var attributes = File.GetAttributes(directory); return (attributes & FileAttributes.ReparsePoint) == 0 && BrowserFileSystem.IsVisible(attributes, includeHidden, includeSystem); }).OrderBy(directory => directory, StringComparer.OrdinalIgnoreCase).ToArray(), _lifetime.Token);
			if (IsDisposed || node.TreeView != _tree) return; // Do not mutate a tree that has been rebuilt from manually typed/drive navigation while this I/O was running.
			// A concurrent load of the same node (an expand beside a navigation) may have filled it
			// already; replacing its children would detach the nodes that navigation is walking.
			if (!node.Nodes.Cast<TreeNode>().Any(child => child.Text == "Loading...")) return;
			node.Nodes.Clear();
			foreach (var childPath in names)
			{
				string childName = BrowserFileSystem.GetPathLeaf(childPath);
				// Children of a server root are shares and get the network icon; everything deeper
				// gets the folder icon.
				var imageKey = BrowserFileSystem.IsServerRoot(path) ? "network" : "folder";
				var child = new TreeNode(childName, _icons.Images.IndexOfKey(imageKey), _icons.Images.IndexOfKey(imageKey)) { Tag = childPath, ToolTipText = childPath };
				child.Nodes.Add(new TreeNode("Loading..."));
				node.Nodes.Add(child);
			}
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception)
		{
			// A failure for a node that is no longer in this tree, after a rebuild, is ignored.
			if (node.TreeView != _tree) return;
			// The placeholder is replaced by a single red "Unavailable" marker whose tooltip
			// carries the error, so later load calls see no placeholder and do not retry.
			foreach (var sentinel in node.Nodes.Cast<TreeNode>().Where(child => child.Text == "Loading...").ToArray()) sentinel.Remove();
			if (!node.Nodes.Cast<TreeNode>().Any(child => child.Text == "Unavailable")) node.Nodes.Add(new TreeNode("Unavailable") { ToolTipText = exception.Message, ForeColor = Color.Firebrick });
			// A denied share listing on a server is expected, so it only gets a status hint and a
			// warning log entry instead of a report.
			if (BrowserFileSystem.IsServerRoot(path))
			{
				_status.Text = $"Could not list shares on {path}. Enter a known UNC share path directly. {exception.Message}";
				Serilog.Log.Warning(exception, "Could not enumerate shares on server {ServerPath}", path);
				return;
			}
			_report(exception, "Read folder tree");
		}
	}

	/// <summary>
	/// Collapses every node in the whole tree except the selected node and its ancestors, so only
	/// the path to the selection stays open.
	/// </summary>
	private void CollapseUnrelatedBranches(TreeNode selected)
	{
		var ancestors = new HashSet<TreeNode>();
		// Walks up from the selection to collect the chain of ancestors that must stay expanded.
		for (var parent = selected.Parent; parent is not null; parent = parent.Parent) { ancestors.Add(parent); }
		foreach (TreeNode node in _tree.Nodes) CollapseOutside(node, selected, ancestors);

		static void CollapseOutside(TreeNode node, TreeNode selected, HashSet<TreeNode> ancestors)
		{
			if (node != selected && !ancestors.Contains(node)) node.Collapse();
			foreach (TreeNode child in node.Nodes) CollapseOutside(child, selected, ancestors);
		}
	}

	/// <summary>
	/// Public refresh for the host; it rebuilds the whole tree rather than only the list.
	/// </summary>
	public Task RefreshContentsAsync() => ReloadTreeAsync();

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// F5 starts a full reload without waiting for it and reports the key as handled so it goes
		// no further.
		if (keyData == Keys.F5)
		{
			_ = ReloadTreeAsync();
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	/// <summary>
	/// Deletes files in the selected folder that match the provider's rules, then reports how many
	/// went and how many failed.
	/// </summary>
	private async Task CleanGarbageFilesAsync()
	{
		if (_cleanupRulesProvider is null || string.IsNullOrWhiteSpace(_selectedFolder)) return;
		// The folder is captured because the selection can change during the awaits; the list is
		// refreshed afterwards only if that same folder is still selected.
		var folder = _selectedFolder;
		try
		{
			var rules = await _cleanupRulesProvider(_lifetime.Token);
			var result = await FileBrowserCleanupService.DeleteMatchingFilesAsync(folder, rules, _lifetime.Token);
			_status.Text = $"Removed {result.DeletedCount:N0} garbage file(s) from {folder}; {result.Failures.Count:N0} could not be deleted.";
			// Failures are gathered into one AggregateException, each wrapped as an IOException
			// whose message is the file's path, so a single report covers them all.
			if (result.Failures.Count > 0) _report(new AggregateException("Some matching files could not be deleted.", result.Failures.Select(item => new IOException(item.Path, item.Exception))), "Clean garbage files");
			if (string.Equals(folder, _selectedFolder, StringComparison.OrdinalIgnoreCase)) await RefreshAsync();
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or JsonException or InvalidOperationException)
		{
			_status.Text = $"Could not clean garbage files: {exception.Message}";
			_report(exception, "Clean garbage files");
		}
	}

	/// <summary>
	/// Reads the selected folder's entries on a worker thread and refills the grouped list. Folders
	/// are always shown; a file is shown when the filter is All or its category flags overlap the
	/// filter. Groups are created in the order their first entry appears, with a "Folders" group
	/// for directories.
	/// </summary>
	private async Task RefreshAsync()
	{
		if (string.IsNullOrWhiteSpace(_selectedFolder)) return;
		// Any open preview belongs to items that are about to be removed, so it is closed first.
		HideImageHoverPreview();
		var request = ++_refreshId;
		var folder = _selectedFolder;
		_status.Text = $"Loading {folder}...";
		try
		{
			// The checkbox states are read here on the UI thread, not by the worker.
			var includeHidden = _hidden.Checked;
			var includeSystem = _system.Checked;
			var entries = await Task.Run(() => BrowserFileSystem.ReadEntries(folder, includeHidden, includeSystem, _lifetime.Token), _lifetime.Token);
			// Results are applied only for the newest request and only while the form exists.
			if (IsDisposed || request != _refreshId) return;
			var filter = SelectedCategory();
			_list.BeginUpdate();
			try
			{
				_list.Items.Clear(); _list.Groups.Clear();
				var groups = new Dictionary<string, ListViewGroup>(StringComparer.OrdinalIgnoreCase);
				foreach (var entry in entries.Where(item => item.IsDirectory || filter == BrowserFileCategory.All || (item.Category & filter) != 0))
				{
					var groupName = entry.IsDirectory ? "Folders" : BrowserFileSystem.CategoryName(entry.Category);
					if (!groups.TryGetValue(groupName, out var group)) { group = new ListViewGroup(groupName, HorizontalAlignment.Left); groups.Add(groupName, group); _list.Groups.Add(group); }
					var size = BrowserFileSystem.FormatSize(entry.Size);
					// Image items get an empty tooltip, leaving the hover thumbnail as their only
					// popup.
					var item = new ListViewItem(entry.Name, EnsureIcon(entry.Path, entry.IsDirectory)) { Tag = entry, Group = group, ToolTipText = BrowserFileSystem.GetCategory(entry.Path) == BrowserFileCategory.Images ? string.Empty : entry.Path };
					// Sub-items must follow the column order Type, Size, Modified, Created,
					// Attributes, Path, and DateTime.MinValue dates show as blank.
					item.SubItems.Add(entry.Type); item.SubItems.Add(size); item.SubItems.Add(entry.Modified == DateTime.MinValue ? string.Empty : entry.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture)); item.SubItems.Add(entry.Created == DateTime.MinValue ? string.Empty : entry.Created.ToString("g", System.Globalization.CultureInfo.CurrentCulture)); item.SubItems.Add(entry.Attributes.ToString()); item.SubItems.Add(entry.Path);
					_list.Items.Add(item);
				}
			}
			finally { _list.EndUpdate(); }
			_status.Text = $"{folder} — {_list.Items.Count:N0} items";
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception)
		{
			// A failure of a refresh that has since been replaced is ignored, like a stale
			// success.
			if (request != _refreshId || IsDisposed) return;
			if (BrowserFileSystem.IsServerRoot(folder))
			{
				_status.Text = $"Windows could not list shares on {folder}. Enter a known UNC path such as \\\\server\\share. {exception.Message}";
				Serilog.Log.Warning(exception, "Could not list server shares at {ServerPath}", folder);
				return;
			}
			_status.Text = $"Cannot read folder: {exception.Message}";
			_report(exception, "Read folder contents");
		}
	}

	/// <summary>
	/// Starts a preview only when the pointer moves onto a different image file; moving within the
	/// same item does nothing, and leaving it closes any preview.
	/// </summary>
	private void OnFileListMouseMove(object? sender, MouseEventArgs e)
	{
		var imagePath = _list.GetItemAt(e.X, e.Y)?.Tag is BrowserFileEntry { IsDirectory: false, Category: BrowserFileCategory.Images } entry ? entry.Path : null;
		if (string.Equals(imagePath, _hoveredImagePath, StringComparison.OrdinalIgnoreCase)) return;
		HideImageHoverPreview();
		if (imagePath is null || IsDisposed) return;
		_hoveredImagePath = imagePath;
		var cancellation = new CancellationTokenSource();
		_thumbnailLoadCancellation = cancellation;
		// The popup is placed 18 pixels right of and below the pointer, in screen coordinates.
		var screenLocation = _list.PointToScreen(new(e.X + 18, e.Y + 18));
		_ = ShowImageHoverPreviewAsync(imagePath, screenLocation, cancellation);
	}

	/// <summary>
	/// Waits, decodes the thumbnail off the UI thread, and shows it only if the request was not
	/// cancelled and the pointer is still over the same image. Decode errors are logged as warnings
	/// and shutdown races end quietly.
	/// </summary>
	private async Task ShowImageHoverPreviewAsync(string path, Point location, CancellationTokenSource cancellation)
	{
		Bitmap? thumbnail = null;
		var cancellationToken = cancellation.Token;
		try
		{	// A short delay keeps rapid pointer movement from repeatedly decoding intermediate thumbnails.
			await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
			// Decoding runs on a worker so large images do not block the UI thread.
			thumbnail = await Task.Run(() => CreateThumbnail(path), cancellationToken);
			if (cancellationToken.IsCancellationRequested || IsDisposed || !string.Equals(path, _hoveredImagePath, StringComparison.OrdinalIgnoreCase))
				return;
			var owner = FindForm();
			if (owner is null || owner.IsDisposed)
				return;
			// The popup takes over the bitmap; if any step fails before this, the finally block
			// disposes the bitmap instead.
			var popup = new ImageThumbnailToolTip(thumbnail, location);
			thumbnail = null; // Ownership has moved to the popup.
			_thumbnailPopup = popup;
			popup.Show(owner);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
		catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested || IsDisposed || Disposing) { }
		catch (InvalidOperationException) when (cancellationToken.IsCancellationRequested || IsDisposed || Disposing) { } // A worker returning after its owner handle was destroyed should end quietly.
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
		{	// A malformed image should not interrupt browsing.
			Serilog.Log.Warning(exception, "Unable to create image hover thumbnail for {ImagePath}", path);
		}
		finally
		{
			thumbnail?.Dispose();
			// The source is disposed here only if it is still the current one; otherwise
			// HideImageHoverPreview has already cancelled, disposed and replaced it.
			if (ReferenceEquals(_thumbnailLoadCancellation, cancellation))
			{
				_thumbnailLoadCancellation = null;
				cancellation.Dispose();
			}
		}
	}

	/// <summary>
	/// Scales the image to 400 pixels high while keeping its aspect ratio: 1600x1200 gives
	/// round(1600 * 400 / 1200) = 533 pixels wide, and very narrow images keep a width of at least
	/// 1.
	/// </summary>
	private static Bitmap CreateThumbnail(string path)
	{	// Shared read/write/delete access lets an image that another process has open be read.
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		using var image = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
		var width = Math.Max(1, (int)Math.Round(image.Width * (400d / image.Height)));
		var thumbnail = new Bitmap(width, 400, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
		try
		{
			using var graphics = Graphics.FromImage(thumbnail);
			graphics.CompositingMode = CompositingMode.SourceCopy; // Replace every pixel rather than alpha-blending into the transient Bitmap's uninitialized backing store.
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; // High-quality bicubic interpolation gives a smooth thumbnail when scaling to a 400px height.
			graphics.PixelOffsetMode = PixelOffsetMode.HighQuality; // Better pixel alignment for high-quality icon/image rendering
			graphics.SmoothingMode = SmoothingMode.HighQuality; // High-quality smoothing for any rendered outlines
			graphics.DrawImage(image, new Rectangle(0, 0, width, 400));
			return thumbnail;
		}
		catch
		{
			// The bitmap is disposed only on failure; on success the caller owns it.
			thumbnail.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Clears the hover state, cancels and disposes any pending load, and closes the popup; it can
	/// be called repeatedly, since each step checks for an existing object first.
	/// </summary>
	private void HideImageHoverPreview()
	{
		_hoveredImagePath = null;
		_thumbnailLoadCancellation?.Cancel();
		_thumbnailLoadCancellation?.Dispose();
		_thumbnailLoadCancellation = null;
		var popup = _thumbnailPopup;
		// The field is cleared before closing, so a later call finds no popup to close again.
		_thumbnailPopup = null;
		if (popup is not null && !popup.IsDisposed)
			popup.Close();
	}

	/// <summary>
	/// Clicking the same column flips the direction and a new column starts ascending; column 2
	/// clicked twice sorts ascending then descending, and column 3 after that sorts ascending.
	/// </summary>
	private void SortList(int column)
	{
		_sortAscending = _sortColumn == column ? !_sortAscending : true;
		_sortColumn = column;
		// Assigning a new comparer makes the list re-sort at once.
		_list.ListViewItemSorter = new BrowserListViewComparer(column, _sortAscending);
	}

	/// <summary>
	/// Returns the image key for an entry, fetching and storing a shell icon only the first time an
	/// extension is seen; every ".JPG" and ".jpg" file shares one key.
	/// </summary>
	private string EnsureIcon(string path, bool directory)
	{
		var key = directory ? "folder" : Path.GetExtension(path).ToLowerInvariant();
		if (string.IsNullOrEmpty(key)) key = "file";
		if (!_icons.Images.ContainsKey(key))
		{
			using (var icon = BrowserFileSystem.GetIcon(path, directory)) _icons.Images.Add(key, icon);
		}
		return key;
	}

	/// <summary>
	/// Builds a fresh menu on every click from the current column widths; Name is skipped so it can
	/// never be hidden.
	/// </summary>
	private static Button CreateColumnSelector(ListView list)
	{
		var button = new Button { Text = "Columns", AutoSize = true };
		button.Click += (_, _) =>
		{
			var menu = new ContextMenuStrip();
			foreach (var column in list.Columns.Cast<ColumnHeader>().Skip(1))
			{
				var item = new ToolStripMenuItem(column.Text) { CheckOnClick = true, Checked = column.Width > 0 };
				// Checking a column gives it at least 110 pixels, and unchecking sets its width to
				// 0 to hide it.
				item.CheckedChanged += (_, _) => column.Width = item.Checked ? Math.Max(110, column.Width) : 0;
				menu.Items.Add(item);
			}
			BrowserContextMenu.ShowTemporary(button, menu, new Point(0, button.Height));
		};
		return button;
	}

	/// <summary>
	/// Refreshes when files were copied or moved into the current folder, or when any source file
	/// came from it, since a move removes files there.
	/// </summary>
	private async void OnFileTransferCompleted(object? sender, FileTransferCompletedEventArgs e)
	{
		if (string.Equals(_selectedFolder, e.Destination, StringComparison.OrdinalIgnoreCase) || e.SourcePaths.Any(path => string.Equals(Path.GetDirectoryName(path), _selectedFolder, StringComparison.OrdinalIgnoreCase)))
			await RefreshAsync();
	}

	/// <summary>
	/// Maps the type filter index to a category; indices 0 and any unexpected value mean every
	/// type.
	/// </summary>
	private BrowserFileCategory SelectedCategory() => _typeFilter.SelectedIndex switch
	{
		1 => BrowserFileCategory.Images, 2 => BrowserFileCategory.Models, 3 => BrowserFileCategory.Documents, 4 => BrowserFileCategory.Video, 5 => BrowserFileCategory.Audio, 6 => BrowserFileCategory.Archives, 7 => BrowserFileCategory.Code, 8 => BrowserFileCategory.Other, _ => BrowserFileCategory.All
	};

	/// <summary>
	/// Acts on the first selected item only: folders open a new browser and files open their own
	/// document.
	/// </summary>
	private void OpenSelected()
	{
		if (_list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not BrowserFileEntry entry) return;
		if (entry.IsDirectory) _openFolder(entry.Path);
		else _openFile(entry.Path);
	}

	/// <summary>
	/// Drags every checked or selected file, without duplicates; folders are left out, and no drag
	/// starts if no file remains.
	/// </summary>
	private void BeginFileDrag(ItemDragEventArgs e)
	{
		var paths = _list.Items.Cast<ListViewItem>().Where(item => item.Checked || item.Selected).Select(item => item.Tag).OfType<BrowserFileEntry>().Where(item => !item.IsDirectory).Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		if (paths.Length > 0)
			_list.DoDragDrop(BrowserFileSystem.CreateFileDropData(paths), DragDropEffects.Copy | DragDropEffects.Move);
	}

	/// <summary>
	/// Files dropped on the list go to the current folder through the transfer prompt, which
	/// decides between copy and move.
	/// </summary>
	private void ReceiveFiles(DragEventArgs e)
	{
		if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || string.IsNullOrWhiteSpace(_selectedFolder)) return;
		OpenTransferPrompt(paths, _selectedFolder);
	}

	/// <summary>
	/// Runs on drag enter and on every drag move, so the cursor follows the node under the pointer;
	/// a drop is allowed only over a node whose path is an existing directory.
	/// </summary>
	private void SetTreeDropEffect(DragEventArgs e)
	{
		if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true)
		{
			e.Effect = DragDropEffects.None;
			return;
		}
		// Drag coordinates are in screen space and are converted before hit-testing the tree.
		var point = _tree.PointToClient(new Point(e.X, e.Y));
		var node = _tree.GetNodeAt(point);
		e.Effect = node?.Tag is string path && Directory.Exists(path) ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
	}

	/// <summary>
	/// Checks the node under the drop point again and ignores drops that do not land on an existing
	/// directory.
	/// </summary>
	private void ReceiveFilesOnTree(DragEventArgs e)
	{
		if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths)
			return;
		var point = _tree.PointToClient(new Point(e.X, e.Y));
		var destination = _tree.GetNodeAt(point)?.Tag as string;
		if (destination is not null && Directory.Exists(destination))
			OpenTransferPrompt(paths, destination);
	}

	/// <summary>
	/// Right-click menu for a list entry: the host's menu when a factory supplies one, otherwise
	/// open items built here, with favorites and Explorer items appended in either case.
	/// </summary>
	private void OnListMouseUp(object? sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Right) return;
		var item = _list.GetItemAt(e.X, e.Y);
		if (item?.Tag is not BrowserFileEntry entry) return;
		var menu = entry.IsDirectory ? _folderMenuFactory?.Invoke(entry.Path) : _fileMenuFactory?.Invoke(entry.Path);
		if (menu?.IsDisposed == true) menu = null; // Never pass an abandoned or disposed menu to Show.
		var themedMenu = menu ?? new ContextMenuStrip();
		if (menu is null)
		{
			themedMenu.Items.Add(entry.IsDirectory ? "Open folder browser" : "Open file", null, (_, _) => { if (entry.IsDirectory) _openFolder(entry.Path); else _openFile(entry.Path); });
			if (!entry.IsDirectory) themedMenu.Items.Add("Open containing folder", null, (_, _) => _openFolder(Path.GetDirectoryName(entry.Path)!));
		}
		if (entry.IsDirectory && _addToFavorites is not null) themedMenu.Items.Add("Add folder to favorites", null, (_, _) => _addToFavorites(entry.Path));
		themedMenu.Items.Add("Open in Explorer", null, (_, _) => OpenInExplorer(entry.Path));
		BrowserContextMenu.ShowTemporary(_list, themedMenu, e.Location);
	}

	/// <summary>
	/// Builds the menu for the node under the pointer, which may differ from the selected node.
	/// </summary>
	private void OnTreeMouseUp(object? sender, MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Right) return;
		var node = _tree.GetNodeAt(e.Location);
		if (node?.Tag is not string path) return;
		var menu = _folderMenuFactory?.Invoke(path);
		if (menu?.IsDisposed == true) menu = null; // Never pass an abandoned or disposed menu to Show.
		var themedMenu = menu ?? new ContextMenuStrip();
		if (menu is null) themedMenu.Items.Add("Open in file browser", null, (_, _) => _openFolder(path));
		if (_addToFavorites is not null) themedMenu.Items.Add("Add folder to favorites", null, (_, _) => _addToFavorites(path));
		themedMenu.Items.Add("Open in Explorer", null, (_, _) => OpenInExplorer(path));
		BrowserContextMenu.ShowTemporary(_tree, themedMenu, e.Location);
	}

	/// <summary>
	/// Explorer launch failures are reported rather than thrown into the menu click.
	/// </summary>
	private void OpenInExplorer(string path)
	{
		try { BrowserFileSystem.OpenInExplorer(path); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception or InvalidOperationException) { _report(exception, "Open selected path in Windows Explorer"); }
	}

	private void SetAllChecked(bool isChecked) { foreach (ListViewItem item in _list.Items) item.Checked = isChecked; }

	/// <summary>
	/// Opens the copy/move prompt as an MDI child of the same parent as this document; errors while
	/// building it are reported.
	/// </summary>
	private void OpenTransferPrompt(IEnumerable<string> paths, string destination)
	{
		try
		{
			var document = new FileTransferPromptDocument(paths, destination, _report) { MdiParent = MdiParent };
			document.Show();
			document.Activate();
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { _report(exception, "Prepare file transfer"); }
	}

	/// <summary>
	/// ToString returns the label so the Special folders dropdown shows Name rather than the
	/// record's default text.
	/// </summary>
	private sealed record SpecialFolderOption(string Name, string Path) { public override string ToString() => Name; }
}
