/*
 * Builds the MDI main window, which opens folder browsers from its menu and its Load event, opens
 * thumbnail file browsers for folders, and opens files through the shell. Each folder browser gets
 * callbacks into this window. Its settings reads run on the thread pool through ReadSettingsAsync,
 * and favorites and the last folder are written through UpdateSettings, which reads, changes and
 * rewrites the whole JSON file each time. ReadSettings seeds the settings folder from the
 * settings.json beside the assembly on first use. A file browser reloads its tiles when a finished
 * transfer touches its folder, and each load gets a fresh FileBrowserThumbnailService whose
 * results ApplyThumbnail hands to the tiles.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Serilog;

namespace Desktop.WinForms;

/// <summary>
/// Main window: an MDI container that hosts the folder browsers and their thumbnails file
/// browsers, and keeps the user's settings.json beside the window layout and the log.
/// </summary>
public sealed partial class MainDocument : Form
{
	/// <summary>
	/// Indented output keeps the rewritten settings.json readable. Reading uses the default
	/// options, so property names in the file must match in case.
	/// </summary>
	private static readonly JsonSerializerOptions SettingsFormat = new() { WriteIndented = true };
	private readonly string _settingsPath;
	private readonly WindowLayoutService _layout;

	/// <param name="settingsFolder">Holds settings.json, made from the shipped copy when missing, and layout.json.</param>
	public MainDocument(string settingsFolder)
	{
		_settingsPath = Path.Combine(settingsFolder, "settings.json");
		_layout = new WindowLayoutService(Path.Combine(settingsFolder, "layout.json"));
		Text = "Desktop.WinForms";
		Size = new Size(1280, 860);
		IsMdiContainer = true;
		var menu = new MenuStrip();
		menu.Items.Add(new ToolStripMenuItem("New Folder Browser", null, (_, _) => OpenFolderBrowser()));
		MainMenuStrip = menu;
		Controls.Add(menu);
		// The first folder browser opens when the form first loads; the menu item opens more, each
		// an independent MDI child.
		Load += (_, _) => OpenFolderBrowser();
	}

	internal FolderBrowserDocument OpenFolderBrowser()
	{
		string? lastFolder = null;
		// A missing or unreadable settings file only leaves the browser without an initial folder;
		// other exception types still propagate.
		try { lastFolder = ReadSettings().LastFolder; }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
			Log.Error(exception, "Could not read the last folder from {SettingsPath}", _settingsPath);
		}
		// The providers reread settings.json on every call, so a browser sees favorites, servers
		// and cleanup rules as they are on disk now, not as they were when it opened. A folder
		// selection rewrites the file at once, and that is what the next start restores.
		var document = new FolderBrowserDocument(
			_layout,
			OpenFile,
			folder => OpenFileBrowser(folder),
			addToFavorites: AddToFavorites,
			favoritesProvider: async cancellationToken => (await ReadSettingsAsync(cancellationToken)).Favorites,
			serverProvider: async cancellationToken => (await ReadSettingsAsync(cancellationToken)).Servers,
			initialFolder: lastFolder,
			folderSelectionChanged: folder => UpdateSettings(settings => settings.LastFolder = folder),
			cleanupRulesProvider: async cancellationToken => (await ReadSettingsAsync(cancellationToken)).CleanupRules) { MdiParent = this };
		document.Show();
		return document;
	}

	internal void AddToFavorites(string folder)
	{
		// Nothing is refreshed when the write failed. On success every open folder browser reloads
		// its favorites, and the caller does not wait for it. The name stored is the path's last
		// segment, for example Projects for a folder ending in \Projects, and no duplicate check
		// is made, so adding a folder twice stores it twice.
		if (!UpdateSettings(settings => settings.Favorites.Add(new(BrowserFileSystem.GetPathLeaf(folder), folder)))) return;
		foreach (var document in MdiChildren.OfType<FolderBrowserDocument>()) _ = document.RefreshFavoritesAsync();
	}

	/// <summary>
	/// Runs the blocking read on the thread pool; the token can only stop a read that has not
	/// started yet.
	/// </summary>
	private Task<Settings> ReadSettingsAsync(CancellationToken cancellationToken) => Task.Run(ReadSettings, cancellationToken);

	private Settings ReadSettings()
	{
		// On first use, the settings.json shipped beside the assembly is copied in. If that copy
		// is absent, File.Copy throws an IOException, which callers catch.
		if (!File.Exists(_settingsPath))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
			File.Copy(Path.Combine(Path.GetDirectoryName(typeof(MainDocument).Assembly.Location)!, "settings.json"), _settingsPath);
		}
		// A file holding the JSON literal null deserializes to null and is turned into a
		// JsonException, so callers handle it like any malformed file.
		return JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settingsPath)) ?? throw new JsonException($"{_settingsPath} holds no settings.");
	}

	/// <summary>
	/// Returns false, after logging, when the file cannot be read, parsed or written. The change is
	/// always applied to a fresh read of the file.
	/// </summary>
	private bool UpdateSettings(Action<Settings> change)
	{
		try
		{
			var settings = ReadSettings();
			change(settings);
			File.WriteAllText(_settingsPath, JsonSerializer.Serialize(settings, SettingsFormat));
			return true;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
		{
			Log.Error(exception, "Could not update {SettingsPath}", _settingsPath);
			return false;
		}
	}

	private static void OpenFile(string path)
	{
		// The path is quoted so a name with spaces stays one argument. The started process, if
		// any, is disposed at once because nothing waits on it.
		try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true })?.Dispose(); }
		catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
		{
			Log.Error(exception, "Could not open {FilePath}", path);
		}
	}

	/// <summary>Opens a thumbnails file browser over the folder, with one tile for each entry.</summary>
	internal Form OpenFileBrowser(string folder)
	{
		var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
		var browser = new Form { Text = folder, Size = new Size(900, 650), MdiParent = this };
		browser.Controls.Add(panel);
		// Shared by LoadAsync, reloads and the close handler; it always holds the service of the
		// latest load.
		FileBrowserThumbnailService? service = null;

		// Each call disposes the previous service, reads the folder off the UI thread, rebuilds
		// the tiles, and gives non-image tiles their shell icon. It then applies decoded
		// thumbnails as the service yields them, back on the UI thread.
		async Task LoadAsync()
		{
			// A reload replaces the earlier tiles, and the service that was decoding for them.
			if (service is not null) await service.DisposeAsync();
			// The new service is recorded before the first await, so a later reload or the close
			// handler can dispose it.
			var current = service = new FileBrowserThumbnailService(CancellationToken.None);
			// Cancellation after this load's own service was disposed ends the load quietly, and
			// folder read failures are logged; other exceptions leave LoadAsync.
			try
			{
				var entries = await Task.Run(() => BrowserFileSystem.ReadEntries(folder, false, false, current.CancellationToken), current.CancellationToken);
				// A load superseded while it read stops before it touches the panel. If a transfer
				// starts a second LoadAsync during the read, service now holds the second service,
				// so the first load returns here.
				if (browser.IsDisposed || !ReferenceEquals(service, current)) return;
				// Old tiles are disposed, not only removed, and this also frees their icon bitmaps
				// through the Disposed handlers below. ToArray copies the collection because
				// disposing a control removes it from Controls.
				foreach (Control old in panel.Controls.Cast<Control>().ToArray()) old.Dispose();
				var tiles = entries.Select(entry => CreateTile(entry, panel)).ToArray();
				panel.Controls.AddRange(tiles);
				// Only image entries go to the service for thumbnails; every other entry gets its
				// shell icon at once.
				var images = tiles.Where(tile => tile.Entry.Category == BrowserFileCategory.Images).ToArray();
				foreach (var tile in tiles.Except(images))
				{
					using var icon = BrowserFileSystem.GetIcon(tile.Entry.Path, tile.Entry.IsDirectory);
					// The tile leaves its icon to the caller, so the bitmap goes when the tile does.
					var image = icon.ToBitmap();
					tile.SetIcon(image);
					tile.Disposed += (_, _) => image.Dispose();
				}
				// Processing starts before the results are read, so tiles update as results
				// arrive; awaiting processing afterwards rethrows any failure it had.
				var processing = current.ProcessAsync(images);
				await foreach (var result in current.Results.ReadAllAsync(current.CancellationToken)) ApplyThumbnail(result);
				await processing;
			}
			catch (OperationCanceledException) when (current.CancellationToken.IsCancellationRequested)
			{
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
			{
				Log.Error(exception, "Could not read {Folder} for the file browser", folder);
			}
		}

		// A copy or move into or out of this folder reloads the tiles, as the folder browser refreshes.
		EventHandler<FileTransferCompletedEventArgs> transferred = async (_, e) =>
		{
			// The folder is compared, ignoring case, with the destination and with each source's
			// parent, so a move out of this folder also reloads it. For a source C:\a\x.png and
			// the folder C:\A, GetDirectoryName gives C:\a, which matches.
			if (string.Equals(e.Destination, folder, StringComparison.OrdinalIgnoreCase) || e.SourcePaths.Any(path => string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase)))
				await LoadAsync();
		};
		// The event is static, so the handler has to be removed on close, or a closed browser
		// would keep reloading.
		FileTransferNotifications.Completed += transferred;
		browser.FormClosed += async (_, _) =>
		{
			// Unsubscribing first stops a late transfer from starting a load after the close.
			FileTransferNotifications.Completed -= transferred;
			// Disposing cancels the service's decoding and waits for its workers.
			if (service is not null) await service.DisposeAsync();
		};
		browser.Show();
		// The first load is not awaited; tiles appear once the folder has been read.
		_ = LoadAsync();
		return browser;
	}

	private BrowserThumbnailTile CreateTile(BrowserFileEntry entry, FlowLayoutPanel panel)
	{
		var tile = new BrowserThumbnailTile(entry);
		// Selecting a tile clears the selection of every other tile in the same panel.
		tile.Selected += (_, _) => { foreach (var other in panel.Controls.OfType<BrowserThumbnailTile>().Where(other => other != tile)) other.SetSelected(false); };
		tile.Activated += (_, _) => OpenEntry(entry);
		tile.ContextRequested += (_, _) =>
		{
			var menu = new ContextMenuStrip();
			menu.Items.Add("Open", null, (_, _) => OpenEntry(entry));
			menu.Items.Add("Open in Explorer", null, (_, _) => OpenInExplorer(entry.Path));
			BrowserContextMenu.ShowTemporary(tile, menu, tile.PointToClient(MousePosition));
		};
		tile.DragRequested += (_, _) =>
		{
			// The checked files travel together; with none checked, the dragged tile goes alone.
			var files = panel.Controls.OfType<BrowserThumbnailTile>().Where(other => other.IsChecked && !other.Entry.IsDirectory).Select(other => other.Entry.Path).ToArray();
			// With a.png and b.png checked, dragging c.png drags a.png and b.png; checked folders
			// are always left out.
			tile.DoDragDrop(BrowserFileSystem.CreateFileDropData(files.Length > 0 ? files : [entry.Path]), DragDropEffects.Copy | DragDropEffects.Move);
		};
		return tile;
	}

	private void OpenEntry(BrowserFileEntry entry)
	{
		// Folders open in another file browser; files open through the shell.
		if (entry.IsDirectory) OpenFileBrowser(entry.Path);
		else OpenFile(entry.Path);
	}

	private static void OpenInExplorer(string path)
	{
		try { BrowserFileSystem.OpenInExplorer(path); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception or InvalidOperationException)
		{
			Log.Error(exception, "Could not open {Path} in Windows Explorer", path);
		}
	}

	/// <summary>The single consumer's side of a thumbnail result: the tile takes the bitmap, or it is disposed.</summary>
	private static void ApplyThumbnail(FileBrowserThumbnailResult result)
	{
		// A tile disposed before its thumbnail arrived cannot take the bitmap, so it is freed
		// here. A null image shows the error's message, or an empty message when there is no
		// error.
		if (result.Placeholder.IsDisposed) result.Image?.Dispose();
		else if (result.Image is not null) result.Placeholder.SetThumbnail(result.Image);
		else result.Placeholder.SetThumbnailError(result.Error?.Message ?? string.Empty);
	}

	/// <summary>
	/// The shape of settings.json. Properties absent from the file keep their empty lists, so a
	/// file holding {} gives no servers, favorites or rules and no last folder. Each favorite is
	/// stored as Key, the shown name, and Value, the path.
	/// </summary>
	private sealed class Settings
	{
		public List<string> Servers { get; set; } = [];
		public List<KeyValuePair<string, string>> Favorites { get; set; } = [];
		public List<FileCleanupRule> CleanupRules { get; set; } = [];
		public string? LastFolder { get; set; }
	}
}
