/*
 * Runs the viewer against an in-process Server on a port the OS picks. Most facts share one server
 * and session, so each WindowRequests row uses its own window number to keep pane state apart.
 * Requests are written as text, prefixed with IPWindow_ and parsed by Server.Request.
 */
using Ixdevex;
using Ixdevex.Domain;
using Ixdevex.Stubs;
using Ixdevex.Viewer;
using System;
using System.Linq;
using Xunit;

public class ViewerTests {
	static readonly Server viewerServer = new Server(0);
	static readonly Session viewer = Start(viewerServer);

	static Session Start(Server server) {
		var connection = new Connection("127.0.0.1", server.Port);
		ViewerSession.StartNewSession(connection, new UserInterface(), Reference.Empty, Reference.Empty, null);
		return connection.Session;
	}

	[Fact]
	public void SystemSession() => Assert.Equal("Environment 2 Package 3", viewer.CurrentEnvironment + " " + viewer.RunningPackage);

	[Fact]
	public void PackageSessionLoadsModulesOrIsRefused() {
		Connection connection = Start(new Server(0)).Connection;
		ViewerSession.StartNewSession(connection, null, new Reference(5), new Reference(4), null);
		Assert.Equal("Environment 4 Package 5", connection.Session.CurrentEnvironment + " " + connection.Session.RunningPackage);
		Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "System.Transactions");
		// Object 4 is an Environment, not a Package, so the server refuses.
		Assert.Equal("Server refused new session", Assert.Throws<Exception>(() => ViewerSession.StartNewSession(connection, null, new Reference(4), null, null)).Message);
	}

	[Fact]
	public void CommitStoresOrKeepsModifiedObjects() {
		var modified = viewer.ActiveExecution.CommitData.ModifiedObjects;
		Assert.Same(ExecutionResult.NoActionResult, viewer.Commit());
		// Object 10 is a stored LayoutStyle, while 99 is unknown. The Single check shows the
		// successful commit emptied the list and the failed one left 99 in it.
		modified.Add(new Persistent { ObjectNumber = 10 });
		Assert.Equal(1, viewer.Commit().StoredCount);
		modified.Add(new Persistent { ObjectNumber = 99 });
		Assert.Equal("Commit: Persistent 99 is not stored", viewer.Commit().Exception.Message);
		Assert.Single(modified);
	}

	[Fact]
	public void PingFailsOnceServerStops() {
		var server = new Server(0);
		Session session = Start(server);
		Assert.True(session.PingServer());
		server.Stop();
		Assert.False(session.PingServer());
	}

	[Theory]
	[InlineData("Show 1 @7 #8 v", "Module 7")]
	[InlineData("AddTab 2 main|AddTab2 2 p1 t|SplitPane 2 t 1|SplitPane2 2 main n s 1|RemovePane 2 p4|GetWorkspace 2",
		"p1||p4|||p2 3 s 2 main 0 n 0 p1 0 t 0")]
	[InlineData("Show 3 @5 #8 v|AddTab 3 main|Show 3 @4,5 #8 v|SetFocus 3 #5|SetFocus2 3 #4 @4,5|GetPane 3 p1|SetFocusToUI 3 main|SetFocus 3 #5|SelectContainer 3|SetFocus 3 #5",
		"|p1||True|True|5 Environment 4||False||True")]
	[InlineData("SetWorkspace 4 #9|GetWorkspace 4", "|home 0")]
	[InlineData("SetLayoutStyle 5 #10|GetLayoutStyle 5", "|#10")]
	public void WindowRequests(string requests, string replies) {
		string[] expected = replies.Split('|');
		var actual = requests.Split('|').Select(r => string.Join(" ", viewerServer.Request("IPWindow_" + r).Values));
		// Each actual reply becomes its expected fragment when it contains it, so expected strings
		// need only be substrings.
		Assert.Equal(expected, actual.Zip(expected, (a, e) => a.Contains(e) ? e : a));
	}

	[Fact]
	public void OtherMessageTypeGetsNoReply() => Assert.Null(IPWindowCaller.HandleMessage(viewer, new Message(MessageType.PingServer)));
}
