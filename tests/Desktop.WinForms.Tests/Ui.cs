using System.Diagnostics;
using System.Reflection;

namespace Desktop.WinForms.Tests;

/// <summary>Drives the program's windows from a test: pumps the message loop and finds controls as a user would.</summary>
internal static class Ui
{
	private static readonly string Root = Path.Combine(Path.GetTempPath(), "dwf-tests-" + Process.GetCurrentProcess().Id);

	static Ui() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };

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

	public static void Pump(int milliseconds = 300)
	{
		var clock = Stopwatch.StartNew();
		while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
	}

	public static IEnumerable<T> All<T>(Control root) where T : Control
		=> root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(All<T>(child)));

	public static T Find<T>(Control root) where T : Control => All<T>(root).First();

	public static Button Button(Control root, string text) => All<Button>(root).First(button => button.Text == text);

	public static string Status(Control root) => Find<StatusStrip>(root).Items[0].Text;

	/// <summary>Raises a control's protected On… method, as Windows Forms does for user input.</summary>
	public static void Raise(Control control, string method, EventArgs e)
		=> control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, [e.GetType()], null)!.Invoke(control, [e]);

	public static string TempFolder()
	{
		var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	public static string File(string folder, string name, string text = "x")
	{
		var path = Path.Combine(folder, name);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		System.IO.File.WriteAllText(path, text);
		return path;
	}

	/// <summary>A settings folder whose settings.json holds the given text.</summary>
	public static string Settings(string json)
	{
		var folder = TempFolder();
		File(folder, "settings.json", json);
		return folder;
	}

	/// <summary>Starts the main window over a settings folder, as Program does, and waits for its folder browser to be ready (by default, its favourites bar filled, the last step of its start).</summary>
	public static App Start(string? settingsFolder = null, Func<FolderBrowserDocument, bool>? ready = null)
	{
		WindowsFormsSynchronizationContext.AutoInstall = false;
		SynchronizationContext.SetSynchronizationContext(new TestThreadContext());
		// The pointer is parked off the window, where the display's own pointer events cannot move
		// over the lists and undo the ones a test raises.
		Cursor.Position = new Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Bottom - 1);
		var main = new MainDocument(settingsFolder ?? TempFolder());
		main.Show();
		WaitUntil(() => main.MdiChildren.OfType<FolderBrowserDocument>().Any(ready ?? (browser => Favorites(browser).Controls.Count > 0)));
		return new App(main, main.MdiChildren.OfType<FolderBrowserDocument>().First());
	}

	/// <summary>Selects the folder in the browser's tree and waits for its list.</summary>
	public static void Browse(FolderBrowserDocument browser, string folder)
	{
		var navigation = browser.NavigateToFolderAsync(folder);
		WaitUntil(() => navigation.IsCompleted && Status(browser).StartsWith(folder + " — "));
		navigation.GetAwaiter().GetResult();
	}

	/// <summary>Waits for the list to settle after an action that refreshes it.</summary>
	public static void WaitForList(FolderBrowserDocument browser, string folder) => WaitUntil(() => Status(browser).StartsWith(folder + " — "));

	/// <summary>The favourites bar, filled last when a folder browser is shown.</summary>
	public static FlowLayoutPanel Favorites(FolderBrowserDocument browser) => Button(browser, "Manage...").Parent.Controls.OfType<FlowLayoutPanel>().Single();

	public static ListView List(FolderBrowserDocument browser) => Find<CheckboxOnlyListView>(browser);

	public static string[] Names(FolderBrowserDocument browser) => List(browser).Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();

	/// <summary>Posts continuations to the thread that runs the test. Mono's WindowsFormsSynchronizationContext posts them all to one control, made on the first thread that used it, and xunit may run a later test on another thread, whose message loop would never see them.</summary>
	private sealed class TestThreadContext : SynchronizationContext
	{
		private readonly Control _control = new();

		public TestThreadContext() => _control.CreateControl();

		public override void Post(SendOrPostCallback callback, object? state) => _control.BeginInvoke(callback, state);

		public override void Send(SendOrPostCallback callback, object? state) => _control.Invoke(callback, state);
	}

	public sealed class App(MainDocument main, FolderBrowserDocument browser) : IDisposable
	{
		public MainDocument Main { get; } = main;

		public FolderBrowserDocument Browser { get; } = browser;

		public void Dispose()
		{
			Main.Close();
			Main.Dispose();
			Pump(50);
		}
	}
}
