namespace Desktop.WinForms.Tests;

public class WindowLayoutServiceTests
{
	[Fact]
	public void A_dragged_splitter_distance_is_applied_to_the_next_folder_browser()
	{
		var settings = Ui.TempFolder();
		int width;
		using (var first = Ui.Start(settings))
		{
			var split = Ui.Find<SplitContainer>(first.Browser);
			width = split.ClientSize.Width;
			// With nothing stored, the document's own 30% split stands and nothing is saved.
			Assert.InRange(split.SplitterDistance, (int)(width * 0.3) - 2, (int)(width * 0.3) + 2);
			Assert.False(File.Exists(Path.Combine(settings, "layout.json")));
			// A drag raises SplitterMoving before the distance changes.
			split.OnSplitterMoving(new SplitterCancelEventArgs(0, 0, 0, 0));
			split.SplitterDistance = 420;
		}

		using var second = Ui.Start(settings);
		var restored = Ui.Find<SplitContainer>(second.Browser);
		Assert.Equal(width, restored.ClientSize.Width);
		Assert.Equal(420, restored.SplitterDistance);
	}
}
