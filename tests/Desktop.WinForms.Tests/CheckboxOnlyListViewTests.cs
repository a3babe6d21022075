/*
 * Checks that the browser's Select all and Unselect all buttons set, and then clear, the check on
 * every listed item of a two-file folder.
 */
namespace Desktop.WinForms.Tests;

public class CheckboxOnlyListViewTests
{
	[Fact]
	public void Select_all_and_unselect_all_set_every_check()
	{
		var folder = Ui.TempFolder();
		Ui.File(folder, "a.txt");
		Ui.File(folder, "b.txt");
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		var list = Ui.List(app.Browser);
		Ui.Button(app.Browser, "Select all").PerformClick();
		Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.True(item.Checked));
		Ui.Button(app.Browser, "Unselect all").PerformClick();
		Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.False(item.Checked));
	}
}
