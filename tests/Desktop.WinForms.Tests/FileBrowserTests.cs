/*
 * Opens a thumbnail file browser on a folder with one real PNG and one PNG-named text file, and
 * checks the tile each gets. It then checks that a tile never disposes an icon handed to it.
 */
namespace Desktop.WinForms.Tests;

public class FileBrowserTests
{
	[Fact]
	public void Image_tiles_get_a_thumbnail_or_show_that_the_preview_is_unavailable()
	{
		var folder = Ui.TempFolder();
		using (var image = new Bitmap(800, 400)) image.Save(Path.Combine(folder, "a.png"), System.Drawing.Imaging.ImageFormat.Png);
		Ui.File(folder, "b.png", "not an image");
		using var app = Ui.Start();
		var browser = app.Main.OpenFileBrowser(folder);
		Assert.Equal(folder, browser.Text);
		Ui.WaitUntil(() => Ui.All<BrowserThumbnailTile>(browser).Count() == 2 && Ui.Find<Label>(Ui.All<BrowserThumbnailTile>(browser).Last()).Text.EndsWith("(preview unavailable)"));
		var tiles = Ui.All<BrowserThumbnailTile>(browser).ToArray();
		Ui.WaitUntil(() => Ui.Find<PictureBox>(tiles[0]).Image is not null);
		// The 800 by 400 source comes back as a 600 by 300 thumbnail, so its 2:1 ratio is kept.
		Assert.Equal(new Size(600, 300), Ui.Find<PictureBox>(tiles[0]).Image.Size);
		Assert.Equal("b.png (preview unavailable)", Ui.Find<Label>(tiles[1]).Text);

		// An icon stays its caller's: neither the tile's end nor a later thumbnail disposes it.
		using var icon = new Bitmap(16, 16);
		var first = new BrowserThumbnailTile(tiles[1].Entry);
		first.SetIcon(icon);
		first.Dispose();
		using var second = new BrowserThumbnailTile(tiles[1].Entry);
		second.SetIcon(icon);
		// A thumbnail that replaces the icon must leave the icon untouched, which the width check
		// below proves.
		second.SetThumbnail(new Bitmap(1, 300));
		Assert.Equal(16, icon.Width);
	}
}
