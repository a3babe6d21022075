using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Desktop.WinForms;

/// <summary>Tile control that raises selection, activation, context and drag requests to its document.</summary>
internal sealed class BrowserThumbnailTile : Panel
{
	private readonly PictureBox _picture = new()
	{
		SizeMode = PictureBoxSizeMode.Normal,
		BackColor = SystemColors.Window,
	};
	private readonly CheckBox _check = new() { AutoSize = true };
	private readonly Label _name = new()
	{
		AutoEllipsis = true,
		TextAlign = ContentAlignment.MiddleLeft,
	};
	private Image? _icon;
	private Point _dragOrigin;
	private bool _dragStarted;

	internal BrowserThumbnailTile(BrowserFileEntry entry)
	{
		Entry = entry;
		BorderStyle = BorderStyle.FixedSingle;
		BackColor = SystemColors.Control;
		Margin = new Padding(6);
		if (entry.Category == BrowserFileCategory.Images)
		{
			Size = new Size(180, 350);
			_picture.SetBounds(6, 6, 166, 300);
			_name.SetBounds(34, 310, 134, 34);
			_check.SetBounds(6, 310, 22, 24);
		}
		else
		{
			Size = new Size(190, 92);
			_picture.SetBounds(8, 8, 48, 48);
			_name.SetBounds(64, 8, 116, 56);
			_check.SetBounds(8, 62, 22, 24);
		}
		_name.Text = entry.Name;
		_name.AccessibleDescription = entry.Path;
		_check.AccessibleName = "Select " + entry.Name;
		Controls.AddRange(new Control[] { _picture, _name, _check });
		UpdateSelectionColor();
		HookMouseEvents(this);
	}

	internal BrowserFileEntry Entry { get; }

	/// <summary>
	/// The table-tile mark is a writable row-selection UI, not metadata. Hiding the property
	/// from the designer keeps persistence isolation intact without adding a serializable flag.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	internal bool IsChecked
	{
		get => _check.Checked;
		set => _check.Checked = value;
	}

	internal bool IsSelected { get; private set; }

	internal event EventHandler? Selected;

	internal event EventHandler? Activated;

	internal event EventHandler? ContextRequested;

	internal event EventHandler? DragRequested;

	internal void SetThumbnail(Image image)
	{
		Image? old = _picture.Image;
		_picture.Image = image;
		// Explorer's Thumbnails mode keeps all single-column tiles aligned. Grow only images
		// wider than the reserved frame instead of shrinking the common landscape thumbnails.
		int width = image.Width;
		Size = new Size(Math.Max(180, width + 14), 350);
		// The picture is centred horizontally; with a width of 300, for example, the tile grows to
		// 314 and the image starts at (client width − 300) / 2.
		_picture.SetBounds((ClientSize.Width - width) / 2, 6, width, image.Height);
		_name.SetBounds(34, 310, ClientSize.Width - 42, 34);
		_check.SetBounds(6, 310, 22, 24);
		// The old image is disposed only after the PictureBox has moved to the new one, so it
		// never paints a disposed bitmap; an icon from SetIcon stays with its caller.
		if (!ReferenceEquals(old, _icon)) old?.Dispose();
	}

	internal void SetIcon(Image image)
	{
		// Icons are shown centered at their own size rather than scaled to the tile frame.
		_picture.SizeMode = PictureBoxSizeMode.CenterImage;
		// The previous image is not disposed here, so ownership of icon images stays with the
		// caller.
		_picture.Image = _icon = image;
	}

	internal void SetThumbnailError(string message)
	{
		AccessibleDescription = Entry.Path + " — " + message;
		_name.Text = Entry.Name + " (preview unavailable)";
		_picture.BackColor = SystemColors.ControlLight;
	}

	internal void SetSelected(bool selected)
	{
		IsSelected = selected;
		UpdateSelectionColor();
	}

	internal static Bitmap CreateThumbnail(string path, int height)
	{
		using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
		using Image original = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
		// Width keeps the aspect ratio at a fixed height: a 4000×3000 image at height 300 gives
		// width 400; Math.Max keeps very tall images at least 1 pixel wide.
		int width = Math.Max(1, (int)Math.Round(original.Width * (double)height / original.Height));
		Bitmap scaled = new(width, height, PixelFormat.Format32bppPArgb);
		try
		{
			using Graphics graphics = Graphics.FromImage(scaled);
			// SourceCopy writes pixels directly instead of blending them onto the new bitmap's
			// transparent background.
			graphics.CompositingMode = CompositingMode.SourceCopy;
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
			graphics.SmoothingMode = SmoothingMode.HighQuality;
			graphics.DrawImage(original, new Rectangle(0, 0, width, height));
			return scaled;
		}
		catch
		{
			scaled.Dispose();
			throw;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			Image? thumbnail = _picture.Image;
			_picture.Image = null;
			if (!ReferenceEquals(thumbnail, _icon)) thumbnail?.Dispose();
		}

		base.Dispose(disposing);
	}

	private void HookMouseEvents(Control control)
	{
		// The checkbox is left out so clicking it toggles the mark without also selecting the tile
		// or starting a drag; its children are not walked.
		if (!ReferenceEquals(control, _check))
		{
			control.MouseDown += (_, e) =>
			{
				_dragOrigin = control.PointToScreen(e.Location);
				_dragStarted = false;
				if (e.Button == MouseButtons.Left)
				{
					Selected?.Invoke(this, EventArgs.Empty);
					SetSelected(true);
				}
			};
			control.MouseMove += (_, e) =>
			{
				if (_dragStarted || e.Button != MouseButtons.Left)
				{
					return;
				}

				Point current = control.PointToScreen(e.Location);
				Rectangle threshold = new(_dragOrigin, Size.Empty);
				// A drag starts only after the pointer leaves the system drag rectangle around the
				// press point, so small jitter during a click is ignored.
				threshold.Inflate(SystemInformation.DragSize);
				if (threshold.Contains(current))
				{
					return;
				}

				_dragStarted = true;
				DragRequested?.Invoke(this, EventArgs.Empty);
			};
			control.MouseDoubleClick += (_, e) =>
			{
				if (e.Button == MouseButtons.Left)
				{
					Activated?.Invoke(this, EventArgs.Empty);
				}
			};
			control.MouseUp += (_, e) =>
			{
				if (e.Button == MouseButtons.Right)
				{
					ContextRequested?.Invoke(this, EventArgs.Empty);
				}
			};
		}

		foreach (Control child in control.Controls)
		{
			HookMouseEvents(child);
		}
	}

	private void UpdateSelectionColor()
	{
		BackColor = IsSelected ? SystemColors.Highlight : SystemColors.Control;
	}
}
