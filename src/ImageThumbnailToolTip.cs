/*
 * Shows a bitmap at its natural size in a borderless, topmost window that takes no focus and
 * closes itself 15 seconds after appearing. The window owns the bitmap and disposes it with
 * itself, and its position is clamped into the working area of the screen containing the requested
 * point.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop.WinForms;

internal sealed class ImageThumbnailToolTip : Form
{
        private readonly Bitmap _thumbnail;
        private readonly PictureBox _pictureBox;
        private readonly System.Windows.Forms.Timer _autoCloseTimer = new()
        {
            Interval = 15000
        };

        public ImageThumbnailToolTip(Bitmap thumbnail, Point location)
        {
            // From here the window owns the bitmap, so callers must not dispose or reuse it.
            _thumbnail = thumbnail ?? throw new ArgumentNullException(nameof(thumbnail));
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = thumbnail.Size;
            Location = FitToWorkingArea(location, thumbnail.Size);

            _pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                Image = thumbnail,
                SizeMode = PictureBoxSizeMode.Normal,
                BackColor = Color.White
            };
            Controls.Add(_pictureBox);

            _autoCloseTimer.Tick += (_, _) => Close();
            // Starting on Shown makes the 15-second countdown begin only once the window is
            // visible.
            Shown += (_, _) => _autoCloseTimer.Start();
        }

        protected override bool ShowWithoutActivation => true;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _autoCloseTimer.Stop();
                _autoCloseTimer.Dispose();
                // Detaching the image before disposing it keeps the picture box from drawing a
                // disposed bitmap.
                _pictureBox.Image = null;
                _thumbnail.Dispose();
            }

            base.Dispose(disposing);
        }

        private static Point FitToWorkingArea(Point location, Size size)
        {
            Rectangle workingArea = Screen.FromPoint(location).WorkingArea;
            // Example: area 0–1920 wide, width 300, X 1800 clamps to 1620; Math.Max pins an
            // oversized image to the left edge.
            int left = Math.Clamp(location.X, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - size.Width));
            int top = Math.Clamp(location.Y, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - size.Height));
            return new Point(left, top);
        }
}
