/*
 * Shows a one-use context menu and disposes it after it closes, posting the disposal onto the
 * owner control's thread.
 */
namespace Desktop.WinForms;
using System.Drawing;
using System.Windows.Forms;
using Serilog;

internal static class BrowserContextMenu {
    public static void ShowTemporary(Control owner, ContextMenuStrip menu, Point location) {
        menu.Closed += (_, _) => ScheduleDispose(owner, menu);
        menu.Show(owner, location);
    }

    private static void ScheduleDispose(Control owner, ContextMenuStrip menu) {
        if (owner.IsDisposed || !owner.IsHandleCreated) return;
        try {
            // Disposal is deferred through BeginInvoke so the Closed event finishes first. The
            // IsDisposed check skips a second disposal. An owner whose handle is gone throws, and
            // that is only logged.
            owner.BeginInvoke((Action)(() => { if (!menu.IsDisposed) menu.Dispose(); }));
        } catch (InvalidOperationException error) {
            Log.Debug(error, "Could not defer disposal of a closed browser context menu");
        }
    }
}
