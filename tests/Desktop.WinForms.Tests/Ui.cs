using System.Diagnostics;

namespace Desktop.WinForms.Tests;

/// <summary>Drives the program's windows from a test: pumps the message loop and finds controls as a user would.</summary>
internal static class Ui
{
	public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException("The window did not reach the expected state.");
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	public static void Pump(int milliseconds = 300) => Assert.Throws<TimeoutException>(() => WaitUntil(() => false, milliseconds));

	public static IEnumerable<T> All<T>(Control root) where T : Control
		=> root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(All<T>(child)));

	public static T Find<T>(Control root) where T : Control => All<T>(root).First();

	public static Button Button(Control root, string text) => All<Button>(root).First(button => button.Text == text);

	public static string Status(Control root) => Find<StatusStrip>(root).Items[0].Text;

	public static string TempFolder()
	{
		var folder = Path.Combine(Path.GetTempPath(), "dwf-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	/// <summary>Starts the main window over a fresh settings folder, as Program does, and waits for its folder browser.</summary>
	public static (MainDocument Main, FolderBrowserDocument Browser) Start(string? settingsFolder = null)
	{
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		var main = new MainDocument(settingsFolder ?? TempFolder());
		main.Show();
		WaitUntil(() => main.MdiChildren.OfType<FolderBrowserDocument>().Any(browser => Favorites(browser).Controls.Count > 0));
		return (main, main.MdiChildren.OfType<FolderBrowserDocument>().First());
	}

	/// <summary>Selects the folder in the browser's tree and waits for its list.</summary>
	public static void Browse(FolderBrowserDocument browser, string folder)
	{
		var navigation = browser.NavigateToFolderAsync(folder);
		WaitUntil(() => navigation.IsCompleted && Status(browser).StartsWith(folder + " — "));
		navigation.GetAwaiter().GetResult();
	}

	/// <summary>The favourites bar, filled last when a folder browser is shown.</summary>
	public static FlowLayoutPanel Favorites(FolderBrowserDocument browser) => Button(browser, "Manage...").Parent.Controls.OfType<FlowLayoutPanel>().Single();

	public static ListView List(FolderBrowserDocument browser) => Find<CheckboxOnlyListView>(browser);
}
