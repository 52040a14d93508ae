/*
 * Viewer entry point: connects to the host and port in the first two arguments and starts a
 * session. When more arguments follow, it starts a second session from those object numbers. It
 * then pumps window messages until endSessionSync is set.
 */
using System.Threading;
using System.Windows.Forms;

namespace Ixdevex.Viewer {

	static class Program {
		internal static void Main(string[] args) {
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			var connection = new Connection(args[0], int.Parse(args[1]));
			var ui = new UserInterface();
			var endSessionSync = new Sync();
			ViewerSession.StartNewSession(connection, ui, Reference.Empty, Reference.Empty, endSessionSync);
			if (args.Length > 2)
				ViewerSession.StartNewSession(connection, ui, new Reference(int.Parse(args[2])), args.Length > 3 ? new Reference(int.Parse(args[3])) : Reference.Empty, endSessionSync);
			while (!endSessionSync.WaitOne(50))
				Application.DoEvents();
		}
	}

}
