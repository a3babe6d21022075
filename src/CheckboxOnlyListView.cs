namespace Desktop.WinForms;

/// <summary>
/// A list view whose item checks change only through a click on the item's check box or through
/// code. A click or double-click elsewhere on a row selects or activates it and leaves its check
/// as it was.
/// </summary>
internal sealed class CheckboxOnlyListView : ListView
{
	protected override void OnItemCheck(ItemCheckEventArgs ice)
	{
		// A change made while a mouse button is down comes from a click; it is kept only when the
		// pointer is on the item's check box. Code sets checks with no button held.
		if (MouseButtons != MouseButtons.None && HitTest(PointToClient(MousePosition)).Location != ListViewHitTestLocations.StateImage)
			ice.NewValue = ice.CurrentValue;
		base.OnItemCheck(ice);
	}
}
