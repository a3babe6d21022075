namespace Desktop.WinForms;

/// <summary>
/// A list view whose item checks change only through a click on the item's check box or through
/// code. A click or double-click elsewhere on a row selects or activates it and leaves its check
/// as it was.
/// </summary>
internal sealed class CheckboxOnlyListView : ListView
{
	private bool _undoing;

	protected override void OnItemChecked(ItemCheckedEventArgs e)
	{
		// A change made while a mouse button is down comes from a click; one that is not on the
		// item's check box is undone. Code sets checks with no button held. Mono ignores a
		// NewValue changed in ItemCheck, so the change is undone here, after it is made.
		if (!_undoing && MouseButtons != MouseButtons.None && HitTest(PointToClient(MousePosition)).Location != ListViewHitTestLocations.StateImage)
		{
			_undoing = true;
			try { e.Item.Checked = !e.Item.Checked; }
			finally { _undoing = false; }
			return;
		}
		base.OnItemChecked(e);
	}
}
