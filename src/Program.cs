/*
 * Points the log file at the per-user application data folder and runs the main window over that
 * same folder. The log is flushed when the message loop ends, even by an exception.
 */
using Serilog;

namespace Desktop.WinForms;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		var settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Desktop.WinForms");
		Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(settingsFolder, "Desktop.WinForms.log")).CreateLogger();
		try
		{
			// Without visual styles Mono draws no list groups.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainDocument(settingsFolder));
		}
		finally
		{
			Log.CloseAndFlush();
		}
	}
}
