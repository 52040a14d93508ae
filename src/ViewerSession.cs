/*
 * Runs a viewer session against a server: StartNewSession sends the package and environment
 * references, builds the session from the reply, rebuilds the domain from the stored live internet
 * message, then picks the current environment and running package. Commit sends the execution's
 * modified objects and turns the reply into an ExecutionResult, and PingServer checks that the
 * server answers. The static liveInternet is shared by all sessions but is read from the reply
 * only for system sessions, so a non-system session depends on it having been set earlier, by a
 * system session or through the setter.
 */
using Ixdevex;
using Ixdevex.Domain;
using Ixdevex.Util;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Ixdevex.Viewer {

	[Serializable]
	class ViewerSession : Session {

		#region Class variables

		const string ViewerError = "Not allowed in Viewer";
		/// <summary>
		/// Set only by StartNewSession, from whether the package reference was empty.
		/// </summary>
		bool isSystemSession;
		static Message liveInternet;

		#endregion


		#region Construction

		/// <summary>
		/// Called by Session prior to FillFromMessage()
		/// </summary>
		internal ViewerSession(Reference thisObj, IReference parentObj) : base(thisObj, parentObj) {
		}

		#endregion


		#region Instance properties

		internal bool IsSystemSession {
			get { return isSystemSession; }
		}

		internal static Message LiveInternet {
			get { return liveInternet; }
			set { liveInternet = value; }
		}

		#endregion


		#region Other methods

		internal static void StartNewSession(Connection connection, UserInterface ui, Reference packageRef, Reference environmentRef, Sync endSessionSync) {
			// An empty package reference marks a system session, which runs the Ixdevex package
			// and skips loading package models.
			bool isSystemSession = packageRef == Reference.Empty;
			Message startMessage = new Message(MessageType.StartSession);
			startMessage.Append(packageRef);
			startMessage.Append(environmentRef);
			// Unlike Commit, a missing reply or a refusal here throws instead of returning a
			// result.
			Message returnMessage = connection.Send(startMessage);
			if (returnMessage == null || returnMessage.MessageType == MessageType.Refuse)
				throw new Exception("Server refused new session");
			connection.CheckForError("StartNewSession", returnMessage);
			// The reply is read in sequence: session reference, parent reference, the session's
			// own fields, then the live internet for system sessions.
			Reference newSessionRef = returnMessage.ReadIReference();
			Reference parentRef = returnMessage.ReadIReference();
			ViewerSession session = new ViewerSession(newSessionRef, parentRef);
			session.isSystemSession = isSystemSession;
			session.EndSessionSync = endSessionSync;
			session.FillFromMessage(returnMessage);
			if (isSystemSession) liveInternet = returnMessage.ReadMessage();
			session.InitialiseSession(connection, ui);
			connection.SessionThreadContext = SessionThreadContext;
			Internet.DeserialiseTheInternet(liveInternet.DecompressToClone());
			// An empty environment reference falls back to the domain's system environment.
			session.CurrentEnvironment = environmentRef != Reference.Empty ? (Environment)environmentRef.DeReference(null) : The.Domain.SystemEnvironment;
			Package runningPackage = isSystemSession ? The.Domain.IxdevexPackage : (Package)packageRef.DeReference(null);
			session.RunningPackage = runningPackage;
			if (!isSystemSession) {
				runningPackage.Model.Load();
				runningPackage.DesktopUiModule.Load();
			}
			Logger.LogInfo("Session started: " + session.ObjectNumber);
		}

		public override ExecutionResult Commit() {
			CommitData cData = ActiveExecution.CommitData;
			if (cData.ModifiedObjects.Count == 0)
				return ExecutionResult.NoActionResult;				// No modified objects - no commit required

			var message = new Message(MessageType.CommitRequest);
			foreach (Persistent obj in cData.ModifiedObjects)
				message.AppendObject(obj);

			Message returnMessage = Connection.Send(message);
			if (returnMessage == null || returnMessage.MessageType == MessageType.Refuse)
				return ExecutionResult.NoActionResult;				// Nothing done and execution continues
			try {
				// If this throws, the object lists are not cleared and the exception becomes a
				// failed ExecutionResult.
				Connection.CheckForError("Commit", returnMessage);
				cData.ClearObjectLists();							// Also flushes cData.ModifiedObjects
				return ExecutionResult.CreateFromMessage(returnMessage);
			} catch (Exception e) {
				return new ExecutionResult(e);						// Fails in some way at Server 
			}
		}

		public override bool PingServer() {
			var message = new Message(MessageType.PingServer);
			Message returnMessage = Connection.Send(message);
			// A missing reply or any reply type other than Accept yields false.
			return returnMessage != null && returnMessage.MessageType == MessageType.Accept;
		}

		#endregion

	}

}
