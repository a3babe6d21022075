namespace Desktop.WinForms.Tests;

public class CheckboxOnlyListViewTests
{
	[Fact]
	public void Select_all_and_unselect_all_set_every_check()
	{
		var folder = Ui.TempFolder();
		File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
		File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
		var (main, browser) = Ui.Start();
		using (main)
		{
			Ui.Browse(browser, folder);
			var list = Ui.List(browser);
			Ui.Button(browser, "Select all").PerformClick();
			Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.True(item.Checked));
			Ui.Button(browser, "Unselect all").PerformClick();
			Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.False(item.Checked));
		}
	}
}
