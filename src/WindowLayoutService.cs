using System.Text.Json;

namespace Desktop.WinForms;

/// <summary>
/// Remembers splitter distances that the user sets, by key, in a JSON layout file, and applies a
/// stored distance over a document's own split when the document is shown or resized.
/// </summary>
public sealed class WindowLayoutService
{
	private static readonly JsonSerializerOptions LayoutFormat = new() { WriteIndented = true };
	private readonly string _path;
	private readonly Dictionary<string, int> _distances;

	/// <param name="path">The layout file; a missing file means that nothing is stored yet.</param>
	public WindowLayoutService(string path)
	{
		_path = path;
		_distances = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path)) ?? [] : [];
	}

	/// <summary>
	/// Sets the splitter to the distance stored under the key, or to the default distance when none
	/// is stored, and applies a stored distance again after the owner's own Shown and SizeChanged
	/// handlers, which are registered first. A distance the user drags to is stored and saved.
	/// </summary>
	public void TrackSplitterDistance(Form owner, SplitContainer split, string key, int defaultDistance)
	{
		ApplyDistance(split, _distances.TryGetValue(key, out var stored) ? stored : defaultDistance);
		owner.Shown += (_, _) => ApplyStoredDistance(split, key);
		split.SizeChanged += (_, _) => ApplyStoredDistance(split, key);
		// SplitterMoved is also raised when code sets the distance; only a drag raises
		// SplitterMoving first.
		var dragging = false;
		split.SplitterMoving += (_, _) => dragging = true;
		split.SplitterMoved += (_, _) =>
		{
			if (!dragging) return;
			dragging = false;
			_distances[key] = split.SplitterDistance;
			Save();
		};
	}

	private void ApplyStoredDistance(SplitContainer split, string key)
	{
		if (_distances.TryGetValue(key, out var stored)) ApplyDistance(split, stored);
	}

	private static void ApplyDistance(SplitContainer split, int distance)
	{
		// A distance that does not fit the current width is left unapplied rather than throwing.
		if (split.IsDisposed || distance < split.Panel1MinSize || distance > split.Width - split.Panel2MinSize - split.SplitterWidth) return;
		split.SplitterDistance = distance;
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			File.WriteAllText(_path, JsonSerializer.Serialize(_distances, LayoutFormat));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Serilog.Log.Error(exception, "Could not save the window layout to {LayoutPath}", _path);
		}
	}
}
