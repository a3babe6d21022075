/*
 * Starts the application over a chosen settings folder or a prepared settings.json and checks what
 * MainDocument keeps there. Favorites and the last folder survive a restart, configured servers
 * and cleanup rules reach the browser, and a malformed file is reported in the status.
 */
namespace Desktop.WinForms.Tests;

public class MainDocumentTests
{
	[Fact]
	public void An_added_favourite_shows_in_the_bar_and_after_a_restart()
	{
		var settings = Ui.TempFolder();
		var folder = Path.Combine(Ui.TempFolder(), "Projects");
		Directory.CreateDirectory(folder);
		using (var first = Ui.Start(settings))
		{
			Assert.Equal("No folder favorites saved", Ui.Favorites(first.Browser).Controls[0].Text);
			first.Main.AddToFavorites(folder);
			// The bar updates without a restart because AddToFavorites refreshes every open folder
			// browser.
			Ui.WaitUntil(() => Ui.Favorites(first.Browser).Controls[0].Text == "Projects");
		}

		using var second = Ui.Start(settings);
		// After the restart the bar holds only the one saved favorite, and clicking it browses
		// that folder.
		var button = Assert.IsType<Button>(Assert.Single(Ui.Favorites(second.Browser).Controls.Cast<Control>()));
		button.PerformClick();
		Ui.WaitForList(second.Browser, folder);
	}

	[Fact]
	public void The_configured_servers_fill_the_server_box()
	{
		using var app = Ui.Start(Ui.Settings("""{ "Servers": [ "localhost", "127.0.0.1" ] }"""));
		var servers = Ui.All<ComboBox>(app.Browser).Single(box => box.DropDownStyle == ComboBoxStyle.DropDown);
		// Each configured server is listed with a \\ prefix added.
		Assert.Equal([@"\\localhost", @"\\127.0.0.1"], servers.Items.Cast<string>());
	}

	[Fact]
	public void A_malformed_settings_file_shows_as_the_documents_status()
	{
		using var app = Ui.Start(Ui.Settings("{ \"Servers\": [ "), ready: _ => true);
		Ui.Pump(1000);
		Ui.Button(app.Browser, "Find servers").PerformClick();
		// The malformed JSON reaches the browser as a failed server load, not as an exception.
		Ui.WaitUntil(() => Ui.Status(app.Browser).StartsWith("Could not load configured servers:"));
	}

	[Fact]
	public void Clean_garbage_files_deletes_only_the_enabled_rules_matches_in_the_selected_folder()
	{
		var settings = Ui.Settings("""
			{ "CleanupRules": [
			  { "Name": "Thumbnails", "Pattern": "Thumbs.db", "Enabled": true },
			  { "Name": "Temporary", "Pattern": "*.TMP", "Enabled": true },
			  { "Name": "Logs", "Pattern": "*.log", "Enabled": false } ] }
			""");
		var folder = Ui.TempFolder();
		// The patterns match ignoring case, since *.TMP removes a.tmp, and only the selected
		// folder is cleaned, so sub/b.tmp survives; keep.log stays because its rule is disabled.
		foreach (var name in new[] { "Thumbs.db", "a.tmp", "keep.log", "keep.txt", "sub/b.tmp" }) Ui.File(folder, name);
		using var app = Ui.Start(settings);
		Ui.Browse(app.Browser, folder);
		Ui.Button(app.Browser, "Clean garbage files").PerformClick();
		Ui.WaitUntil(() => Ui.Names(app.Browser).Length == 3);
		Assert.Equal(["sub", "keep.log", "keep.txt"], Ui.Names(app.Browser));
		Assert.True(File.Exists(Path.Combine(folder, "sub", "b.tmp")));
	}

	[Fact]
	public void The_last_selected_folder_is_restored_at_the_next_start()
	{
		var settings = Ui.TempFolder();
		var folder = Ui.TempFolder();
		// Browsing writes LastFolder through the folder-selection callback, and the second start
		// reads it back.
		using (var first = Ui.Start(settings)) Ui.Browse(first.Browser, folder);
		using var second = Ui.Start(settings);
		Ui.WaitForList(second.Browser, folder);
		Assert.Equal(folder, Ui.Find<TreeView>(second.Browser).SelectedNode.Tag);
	}
}
