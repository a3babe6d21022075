/*
 * Exercises the Connect button against a file server on localhost: input that is refused, shares
 * listed under a server node with the hidden one shown on demand, and an address that does not
 * answer.
 */
namespace Desktop.WinForms.Tests;

/// <summary>Connect, against the Samba server on localhost that tests/run starts (stubs/smb.conf: the shares public and admin$).</summary>
public class NetworkTests
{
	[Fact]
	public void Connect_lists_the_servers_file_shares_and_its_hidden_share_only_with_show_hidden()
	{
		using var app = Ui.Start(Ui.Settings("""{ "Servers": [ "localhost" ] }"""));
		var server = Ui.All<ComboBox>(app.Browser).Single(box => box.DropDownStyle == ComboBoxStyle.DropDown);
		server.Text = "a/b/c";
		Ui.Button(app.Browser, "Connect").PerformClick();
		// a/b/c is neither a bare server nor a server/share path, so it is refused before any
		// connection is tried.
		Assert.StartsWith("Enter a server name/IP or a UNC server/share path.", Ui.Status(app.Browser));

		server.Text = "localhost";
		Ui.Button(app.Browser, "Connect").PerformClick();
		Ui.WaitUntil(() => Children(app.Browser, "localhost").Contains("public"));
		// Without Show hidden, the share ending in $ is left out.
		Assert.Equal(["public"], Children(app.Browser, "localhost"));

		Ui.All<CheckBox>(app.Browser).Single(box => box.Text == "Show hidden").Checked = true;
		Ui.WaitUntil(() => Children(app.Browser, "localhost").Contains("admin$"));
		Assert.Equal(["admin$", "public"], Children(app.Browser, "localhost"));
	}

	[Fact]
	public void Connect_to_a_server_that_does_not_answer_leaves_the_unavailable_marker()
	{
		using var app = Ui.Start(Ui.Settings("""{ "Servers": [ "localhost" ] }"""));
		Ui.All<ComboBox>(app.Browser).Single(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = "127.0.0.2";
		Ui.Button(app.Browser, "Connect").PerformClick();
		Ui.WaitUntil(() => Ui.Status(app.Browser).StartsWith("Windows could not list shares on 127.0.0.2."));
		// The node for the silent address keeps only its Unavailable child.
		Assert.Equal(["Unavailable"], Children(app.Browser, "127.0.0.2"));
	}

	/// <summary>The texts of the nodes under a server's node, or none while the tree has no such node.</summary>
	private static string[] Children(FolderBrowserDocument browser, string server)
		=> Ui.Find<TreeView>(browser).Nodes.Cast<TreeNode>().SingleOrDefault(node => node.Text == server)?.Nodes.Cast<TreeNode>().Select(node => node.Text).ToArray() ?? [];
}
