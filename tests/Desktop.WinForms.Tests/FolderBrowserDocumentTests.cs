/*
 * Drives a FolderBrowserDocument through its own controls and checks listing order, grouping,
 * filters, sorting, refresh, special folders, the image preview and drag-and-drop transfers. For
 * F5, ProcessCmdKey is called through reflection.
 */
using System.Reflection;

namespace Desktop.WinForms.Tests;

public class FolderBrowserDocumentTests
{
	[Fact]
	public void Browsing_a_folder_lists_subfolders_then_files_grouped_by_category_with_sizes()
	{
		var folder = Ui.TempFolder();
		Directory.CreateDirectory(Path.Combine(folder, "zeta"));
		Directory.CreateDirectory(Path.Combine(folder, "Alpha"));
		Ui.File(folder, "b.txt", "hello");
		Ui.File(folder, "a.png");
		Ui.File(folder, "c.zip", new string('z', 1536));
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		var items = Ui.List(app.Browser).Items.Cast<ListViewItem>().ToArray();
		// Folders come first, ordered ignoring case, so Alpha precedes zeta; files follow grouped
		// by category.
		Assert.Equal(["Alpha", "zeta", "a.png", "b.txt", "c.zip"], items.Select(item => item.Text));
		Assert.Equal(["Folders", "Folders", "Images", "Documents", "Archives"], items.Select(item => item.Group.Header));
		// Folders have an empty size cell. hello is 5 bytes, and 1536 bytes show as 1.5 KB, since
		// 1536 / 1024 = 1.5.
		Assert.Equal(["", "", "1 B", "5 B", "1.5 KB"], items.Select(item => item.SubItems[2].Text));
		Assert.Equal($"{folder} — 5 items", Ui.Status(app.Browser));
	}

	[Fact]
	public void The_type_filter_and_show_hidden_choose_what_is_listed()
	{
		var folder = Ui.TempFolder();
		Directory.CreateDirectory(Path.Combine(folder, "sub"));
		foreach (var name in new[] { "a.png", "b.txt", ".secret" }) Ui.File(folder, name);
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		// The dot-named file stays out of the list until Show hidden is checked.
		Assert.Equal(["sub", "a.png", "b.txt"], Ui.Names(app.Browser));

		var filter = Ui.All<ComboBox>(app.Browser).Single(box => box.Items.Contains("Images"));
		filter.SelectedItem = "Images";
		Ui.WaitUntil(() => Ui.Names(app.Browser).Length == 2);
		// Under the Images filter the subfolder is still listed.
		Assert.Equal(["sub", "a.png"], Ui.Names(app.Browser));

		filter.SelectedItem = "All types";
		Ui.All<CheckBox>(app.Browser).Single(box => box.Text == "Show hidden").Checked = true;
		Ui.WaitUntil(() => Ui.Names(app.Browser).Contains(".secret"));
		// Changing the filter and Show hidden keeps the browsed folder selected in the tree.
		Assert.Equal(folder, Ui.Find<TreeView>(app.Browser).SelectedNode.Tag);
	}

	[Fact]
	public void Clicking_the_size_column_sorts_folders_first_then_by_size_and_again_reverses()
	{
		var folder = Ui.TempFolder();
		Directory.CreateDirectory(Path.Combine(folder, "sub"));
		Ui.File(folder, "big.txt", "123456");
		Ui.File(folder, "small.txt", "1");
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		var list = Ui.List(app.Browser);
		// Column 2 is the size column. Ascending puts the folder first, then 1 byte before 6
		// bytes, and a second click reverses the whole order, folder last.
		Ui.Raise(list, "OnColumnClick", new ColumnClickEventArgs(2));
		Assert.Equal(["sub", "small.txt", "big.txt"], Ui.Names(app.Browser));
		Ui.Raise(list, "OnColumnClick", new ColumnClickEventArgs(2));
		Assert.Equal(["big.txt", "small.txt", "sub"], Ui.Names(app.Browser));
	}

	[Fact]
	public void Refresh_and_F5_list_new_files_and_keep_the_folder_selected()
	{
		var folder = Ui.TempFolder();
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		Ui.File(folder, "new.txt");
		Ui.Button(app.Browser, "Refresh").PerformClick();
		Ui.WaitUntil(() => Ui.Names(app.Browser).Contains("new.txt"));
		Assert.Equal(folder, Ui.Find<TreeView>(app.Browser).SelectedNode.Tag);

		Ui.File(folder, "newer.txt");
		// F5 has no button, so the non-public ProcessCmdKey is invoked directly; it returns true
		// when it handled the key.
		var processKey = typeof(FolderBrowserDocument).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;
		Assert.True((bool)processKey.Invoke(app.Browser, [new Message(), Keys.F5]));
		Ui.WaitUntil(() => Ui.Names(app.Browser).Contains("newer.txt"));
		Assert.Equal(folder, Ui.Find<TreeView>(app.Browser).SelectedNode.Tag);
	}

	[Fact]
	public void Choosing_a_special_folder_selects_it_in_the_tree()
	{
		var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		using var app = Ui.Start();
		var special = Ui.All<ComboBox>(app.Browser).Single(box => box.Items.Cast<object>().Any(item => item.ToString() == "User profile"));
		special.SelectedItem = special.Items.Cast<object>().First(item => item.ToString() == "User profile");
		// SelectedNode can be null until the tree reaches the profile folder, hence the
		// null-conditional.
		Ui.WaitUntil(() => Equals(Ui.Find<TreeView>(app.Browser).SelectedNode?.Tag, profile));
	}

	[Fact]
	public void Resting_on_an_image_opens_a_400_pixel_high_preview_and_moving_off_closes_it()
	{
		var folder = Ui.TempFolder();
		using (var image = new Bitmap(300, 200)) image.Save(Path.Combine(folder, "a.png"), System.Drawing.Imaging.ImageFormat.Png);
		using var app = Ui.Start();
		Ui.Browse(app.Browser, folder);
		var list = Ui.List(app.Browser);
		var bounds = list.Items[0].Bounds;
		// The first move rests inside the first item; the second goes near the list's bottom edge,
		// away from the only item.
		Ui.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, bounds.X + 20, bounds.Y + bounds.Height / 2, 0));
		Ui.WaitUntil(() => Application.OpenForms.OfType<ImageThumbnailToolTip>().Any());
		var popup = Application.OpenForms.OfType<ImageThumbnailToolTip>().Single();
		// A 300 by 200 image previewed 400 pixels high scales its width to 600.
		Assert.Equal(new Size(600, 400), popup.ClientSize);
		Ui.Raise(list, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, bounds.X + 20, list.ClientSize.Height - 5, 0));
		Ui.WaitUntil(() => popup.IsDisposed);
	}

	[Fact]
	public void Dropped_files_are_copied_or_moved_through_the_prompt()
	{
		var source = Ui.TempFolder();
		var destination = Ui.TempFolder();
		// Large enough that the copy still runs when the prompt's button is clicked a second time.
		var photo = Ui.File(source, "photo.png", new string('n', 32 << 20));
		var notes = Ui.File(source, "notes.txt");
		Ui.File(destination, "photo.png", "old");
		using var app = Ui.Start();
		Ui.Browse(app.Browser, destination);

		// Move takes notes.txt out of the source folder.
		Drop(app.Browser, notes, "Move").PerformClick();
		Ui.WaitUntil(() => Ui.Names(app.Browser).Contains("notes.txt"));
		Assert.False(File.Exists(notes));

		// A second click while the copy runs starts no second transfer; a prompt that has closed takes no click.
		var published = 0;
		EventHandler<FileTransferCompletedEventArgs> count = (_, _) => published++;
		FileTransferNotifications.Completed += count;
		// The destination already holds a photo.png, so the copy lands under the first free
		// numbered name, photo (2).png.
		var copy = Drop(app.Browser, photo);
		copy.PerformClick();
		// The prompt can already be disposed after the first click, and then the second click is
		// skipped.
		if (!copy.IsDisposed) copy.PerformClick();
		Ui.WaitUntil(() => Ui.Names(app.Browser).Contains("photo (2).png"));
		Ui.Pump();
		FileTransferNotifications.Completed -= count;
		// Exactly one completion notification shows that the second click started no transfer.
		Assert.Equal(1, published);
		Assert.Equal(File.ReadAllText(photo), File.ReadAllText(Path.Combine(destination, "photo (2).png")));
		// A copy leaves the source in place.
		Assert.True(File.Exists(photo));

		// A file that already lives in the destination is refused. The folder still holds
		// photo.png, photo (2).png and notes.txt.
		var refused = Drop(app.Browser, Path.Combine(destination, "photo.png"));
		refused.PerformClick();
		Ui.WaitUntil(() => Ui.All<Label>(refused.FindForm()).Any(label => label.Text == "Transfer failed: The file is already in the destination folder: photo.png"));
		Assert.Equal(3, Directory.GetFiles(destination).Length);
	}

	/// <summary>Drops the file on the browser's list, as a drag from another window does, and returns the prompt's button.</summary>
	private static Button Drop(FolderBrowserDocument browser, string path, string button = "Copy")
	{
		// Prompts already visible are recorded, so the one this drop opens can be told apart from
		// them.
		var open = Application.OpenForms.OfType<FileTransferPromptDocument>().Where(prompt => prompt.Visible).ToArray();
		Ui.Raise(Ui.List(browser), "OnDragDrop", new DragEventArgs(BrowserFileSystem.CreateFileDropData([path]), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Copy));
		return Ui.Button(Application.OpenForms.OfType<FileTransferPromptDocument>().Single(prompt => prompt.Visible && !open.Contains(prompt)), button);
	}
}
