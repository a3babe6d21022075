namespace Desktop.WinForms.Tests;

public class NetworkTests
{
	[Fact]
	public void Connect_ends_in_the_documents_own_status_text()
	{
		using var app = Ui.Start(Ui.Settings("""{ "Servers": [ "localhost" ] }"""));
		var server = Ui.All<ComboBox>(app.Browser).Single(box => box.DropDownStyle == ComboBoxStyle.DropDown);
		server.Text = "a/b/c";
		Ui.Button(app.Browser, "Connect").PerformClick();
		Assert.StartsWith("Enter a server name/IP or a UNC server/share path.", Ui.Status(app.Browser));

		server.Text = "localhost";
		Ui.Button(app.Browser, "Connect").PerformClick();
		Ui.WaitUntil(() => Ui.Status(app.Browser).StartsWith("Windows could not list shares on localhost."));
		var node = Ui.Find<TreeView>(app.Browser).Nodes.Cast<TreeNode>().Single(candidate => candidate.Text == "localhost");
		Assert.Equal("Unavailable", Assert.Single(node.Nodes.Cast<TreeNode>()).Text);
	}
}
