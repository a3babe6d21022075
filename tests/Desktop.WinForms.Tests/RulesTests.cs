/*
 * Checks the static helpers behind browsing and cleanup without opening a window: cleanup
 * refusals, file categories, size formatting, collision-free names, UNC parsing and drop data.
 */
using System.Globalization;

namespace Desktop.WinForms.Tests;

public class RulesTests
{
	[Fact]
	public async Task Cleanup_refuses_a_missing_folder_and_disabled_rules_delete_nothing()
	{
		var folder = Ui.TempFolder();
		// The missing folder is reported when the call is made, not through the returned task,
		// which is why a plain lambda catches it.
		Assert.Throws<DirectoryNotFoundException>(() => { _ = FileBrowserCleanupService.DeleteMatchingFilesAsync(Path.Combine(folder, "missing"), []); });
		var file = Ui.File(folder, "Thumbs.db");
		var result = await FileBrowserCleanupService.DeleteMatchingFilesAsync(folder, [new FileCleanupRule("Thumbnails", "Thumbs.db", Enabled: false)]);
		Assert.Equal(0, result.DeletedCount);
		Assert.True(File.Exists(file));
	}

	[Fact]
	public void File_categories_check_models_first_and_put_files_without_extension_in_other()
	{
		Assert.Equal(BrowserFileCategory.Models, BrowserFileSystem.GetCategory("scene.OBJ"));
		// An upper-case extension still matches, and .x counts as a model.
		Assert.Equal(BrowserFileCategory.Models, BrowserFileSystem.GetCategory("mesh.x"));
		Assert.Equal(BrowserFileCategory.Documents, BrowserFileSystem.GetCategory("data.json"));
		Assert.Equal(BrowserFileCategory.Code, BrowserFileSystem.GetCategory("tool.cs"));
		Assert.Equal(BrowserFileCategory.Other, BrowserFileSystem.GetCategory("README"));
	}

	[Fact]
	public void Sizes_are_formatted_in_base_1024_units()
	{
		var culture = CultureInfo.CurrentCulture;
		// The invariant culture fixes the separators, and the finally block restores the culture
		// so other tests keep their formatting.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		try
		{
			// 1023 stays in bytes, 1536 / 1024 gives 1.5 KB, 1048576 is 1024 squared and gives
			// 1.00 MB, 3L << 30 gives 3.00 GB, and null gives an empty string.
			Assert.Equal(["", "1,023 B", "1.5 KB", "1.00 MB", "3.00 GB"], new long?[] { null, 1023, 1536, 1048576, 3L << 30 }.Select(BrowserFileSystem.FormatSize));
		}
		finally { CultureInfo.CurrentCulture = culture; }
	}

	[Fact]
	public void A_taken_name_gets_the_first_free_numbered_suffix_whether_a_file_or_a_folder_holds_it()
	{
		var folder = Ui.TempFolder();
		Assert.Equal(Path.Combine(folder, "a.txt"), BrowserFileSystem.GetNonCollidingPath(folder, "a.txt"));
		Ui.File(folder, "a.txt");
		// A folder named a (2).txt also takes that name, so the suffix moves on to 3.
		Directory.CreateDirectory(Path.Combine(folder, "a (2).txt"));
		Assert.Equal(Path.Combine(folder, "a (3).txt"), BrowserFileSystem.GetNonCollidingPath(folder, "a.txt"));
	}

	[Fact]
	public void Server_roots_and_path_leaves_are_read_from_unc_paths()
	{
		Assert.True(BrowserFileSystem.IsServerRoot(@"\\srv"));
		Assert.True(BrowserFileSystem.IsServerRoot(@"\\srv\"));
		// Only \\server, with or without a trailing separator, is a server root; a share path or a
		// drive root is not.
		Assert.False(BrowserFileSystem.IsServerRoot(@"\\srv\share"));
		Assert.False(BrowserFileSystem.IsServerRoot(@"C:\"));
		Assert.Equal("docs", BrowserFileSystem.GetPathLeaf(@"\\srv\docs\"));
		// Trailing separators are ignored and either slash works; a path without separators is its
		// own leaf.
		Assert.Equal("b", BrowserFileSystem.GetPathLeaf("/a/b/"));
		Assert.Equal("plain", BrowserFileSystem.GetPathLeaf("plain"));
	}

	[Fact]
	public void Drop_data_holds_each_file_once_and_needs_at_least_one()
	{
		var folder = Ui.TempFolder();
		var data = BrowserFileSystem.CreateFileDropData([Path.Combine(folder, "a.txt"), Path.Combine(folder, "A.TXT"), Path.Combine(folder, "b.txt")]);
		// Duplicates are compared ignoring case, and the first spelling and the original order are
		// kept.
		Assert.Equal([Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.txt")], (string[])data.GetData(DataFormats.FileDrop));
		Assert.Throws<ArgumentException>(() => BrowserFileSystem.CreateFileDropData([]));
	}
}
