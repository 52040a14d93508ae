/*
 * Core types shared by viewer and server. Message carries a list of values that are read back in
 * order through a cursor, and Connection exchanges messages over a stream with BinaryFormatter. A
 * background thread splits incoming messages into replies, queued for Send, and requests. Requests
 * are answered through a handler, either on that thread or through a synchronization context.
 * Persistent objects are identified and compared by ObjectNumber alone. References resolve against
 * the static Internet table.
 */
using Ixdevex.Desktop;
using Ixdevex.Domain;
using Ixdevex.Lists;
using Ixdevex.UI.Desktop;
using Ixdevex.Viewer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Ixdevex {

	/// <summary>
	/// Connection.Read treats every value ordered before StartSession as a reply and the rest as
	/// requests, so a new reply type must go before it.
	/// </summary>
	enum MessageType {
		Accept, Refuse, Error, PW_GetVisibles, PW_Tree,
		// Requests: every member from here on
		StartSession, CommitRequest, PingServer, IPWindow_Show, IPWindow_AddTab, IPWindow_AddTab2, IPWindow_SplitPane, IPWindow_SplitPane2, IPWindow_RemovePane,
		IPWindow_SetFocus, IPWindow_SetFocus2, IPWindow_SetFocusToUI, IPWindow_SelectContainer, IPWindow_GetWorkspace,
		IPWindow_SetWorkspace, IPWindow_GetLayoutStyle, IPWindow_SetLayoutStyle, IPWindow_GetPane
	}

	interface IClassified {
	}

	interface IReference {
		int ObjectNumber { get; }
		Persistent DeReference(Session session);
	}

	[Serializable]
	class Message {
		public MessageType MessageType;
		public List<object> Values = new List<object>();
		/// <summary>
		/// Read cursor: values are read in the order they were appended, and reading past the end
		/// throws.
		/// </summary>
		int position;

		public Message(MessageType messageType) => MessageType = messageType;

		public void Append(object value) => Values.Add(value);
		/// <summary>
		/// Overload resolution picks this for any Persistent, so the object travels as its number
		/// only, with null sent as 0. AppendObject sends the whole object instead.
		/// </summary>
		public void Append(IReference obj) => Values.Add(new Reference(obj?.ObjectNumber ?? 0));
		public void AppendIClassified(IClassified value) => Values.Add(value);
		public void AppendObject(object obj) => Values.Add(obj);

		object Read() => Values[position++];
		public int ReadInt32() => (int)Read();
		public string ReadString() => (string)Read();
		public IClassified ReadIClassified() => (IClassified)Read();
		public Reference ReadIReference() => (Reference)Read();
		public Message ReadMessage() => (Message)Read();

		/// <summary>
		/// Expects Values[0] to hold a gzip-compressed BinaryFormatter Message; the cursor is not
		/// used.
		/// </summary>
		public Message DecompressToClone() {
			using (var zip = new GZipStream(new MemoryStream((byte[])Values[0]), CompressionMode.Decompress))
				return (Message)new BinaryFormatter().Deserialize(zip);
		}

		public override string ToString() => string.Join(" ", Values.Prepend(MessageType));
	}

	[Serializable]
	class Reference : IReference {
		public static readonly Reference Empty = new Reference(0);

		public Reference(int objectNumber) => ObjectNumber = objectNumber;

		public int ObjectNumber { get; }
		/// <summary>
		/// Looks the number up in Internet.Objects, which DeserialiseTheInternet fills; an unknown
		/// number throws KeyNotFoundException.
		/// </summary>
		public Persistent DeReference(Session session) => Internet.Objects[ObjectNumber];
		public override string ToString() => "#" + ObjectNumber;
	}

	[Serializable]
	class Persistent : IClassified, IReference {
		public Persistent(Reference thisObj = null, IReference parentObj = null) => ObjectNumber = thisObj?.ObjectNumber ?? 0;

		public int ObjectNumber { get; set; }
		public Persistent DeReference(Session session) => this;
		/// <summary>
		/// Two Persistent objects with the same number are equal whatever their subtype. Pane
		/// lookups by content and list SequenceEqual rely on this.
		/// </summary>
		public override bool Equals(object obj) => obj is Persistent p && p.ObjectNumber == ObjectNumber;
		public override int GetHashCode() => ObjectNumber;
		public override string ToString() => GetType().Name + " " + ObjectNumber;
	}

	[Serializable]
	class Environment : Persistent {
	}

	[Serializable]
	abstract class Session : Persistent {
		public static SynchronizationContext SessionThreadContext;
		public UserInterface UI;
		public Connection Connection;
		public Execution ActiveExecution = new Execution();
		public Sync EndSessionSync;
		public Environment CurrentEnvironment;
		public Package RunningPackage;
		public string UserName;

		protected Session(Reference thisObj, IReference parentObj) : base(thisObj, parentObj) {
		}

		/// <summary>
		/// Reads at the message's current cursor, so the values before the user name must already
		/// be consumed.
		/// </summary>
		public void FillFromMessage(Message message) => UserName = message.ReadString();

		public void InitialiseSession(Connection connection, UserInterface ui) {
			Connection = connection;
			UI = ui;
			SessionThreadContext = SynchronizationContext.Current;
			connection.Session = this;
		}

		public abstract ExecutionResult Commit();
		public abstract bool PingServer();
	}

	class Sync : EventWaitHandle {
		/// <summary>
		/// Starts unsignalled and, being manual reset, stays signalled once set, so every later
		/// WaitOne returns at once.
		/// </summary>
		public Sync() : base(false, EventResetMode.ManualReset) {
		}
	}

	class Connection {
		readonly Stream stream;
		readonly Func<Message, Message> handle;
		readonly BlockingCollection<Message> replies = new BlockingCollection<Message>();
		public SynchronizationContext SessionThreadContext;
		public Session Session;

		public Connection(string host, int port) : this(new TcpClient(host, port).GetStream(), null) {
		}

		public Connection(Stream stream, Func<Message, Message> handle) {
			this.stream = stream;
			// The default handler reads Session when each request arrives, not now.
			this.handle = handle ?? (request => IPWindowCaller.HandleMessage(Session, request));
			new Thread(Read) { IsBackground = true }.Start();
		}

		void Read() {
			try {
				for (;;) {
					var message = (Message)new BinaryFormatter().Deserialize(stream);
					// Replies go to the queue. Requests run on this thread when no context is set;
					// otherwise they are posted to the context, and their reply is written from
					// there.
					if (message.MessageType < MessageType.StartSession)
						replies.Add(message);
					else if (SessionThreadContext == null)
						Reply(message);
					else
						SessionThreadContext.Post(state => Reply(message), null);
				}
			} catch {
			}
			// Any exception, such as the stream closing, ends the loop. Completing the queue makes
			// a waiting or later Take throw, which Send turns into null. Setting EndSessionSync
			// releases anyone waiting on it.
			replies.CompleteAdding();
			Session?.EndSessionSync?.Set();
		}

		void Reply(Message request) => Write(handle(request));

		void Write(Message message) {
			// Locked because replies written on the reader thread and writes from Send can happen
			// at the same time.
			lock (stream)
				new BinaryFormatter().Serialize(stream, message);
		}

		public Message Send(Message message) {
			try {
				Write(message);
				// Replies are paired with requests only by the order they arrive.
				return replies.Take();
			} catch {
				return null;
			}
		}

		public void CheckForError(string action, Message message) {
			if (message.MessageType == MessageType.Error)
				throw new Exception(action + ": " + message.ReadString());
		}
	}

	class UserInterface {
		readonly Dictionary<int, DesktopWindow> windows = new Dictionary<int, DesktopWindow>();

		public DesktopWindow GetWindow(int windowID) {
			if (!windows.TryGetValue(windowID, out var window))
				windows[windowID] = window = new DesktopWindow();
			return window;
		}

		public void AddVisiblesTo(Message message) {
			// Takes every pane with content in every window, in pre-order. The count goes first,
			// so a reader knows how many values follow.
			var shown = windows.Values.SelectMany(w => w.Workspace.Root.All()).Where(p => p.Content != null).ToList();
			message.Append(shown.Count);
			shown.ForEach(p => message.AppendIClassified(p.Content));
		}
	}

}

namespace Ixdevex.Domain {

	static class The {
		public static DomainRoot Domain;
	}

	[Serializable]
	class DomainRoot : Persistent {
		public Environment SystemEnvironment;
		public Package IxdevexPackage;
	}

	[Serializable]
	class Package : Persistent {
		public Module Model, DesktopUiModule;
	}

	[Serializable]
	class Module : Persistent {
		public string AssemblyName;

		public void Load() => Assembly.Load(AssemblyName);
	}

	static class Internet {
		public static Dictionary<int, Persistent> Objects;

		public static void DeserialiseTheInternet(Message message) {
			// Duplicate object numbers throw while the dictionary is built, and Single needs
			// exactly one DomainRoot.
			Objects = ((IxdevexList)message.ReadIClassified()).ToDictionary(o => o.ObjectNumber);
			The.Domain = Objects.Values.OfType<DomainRoot>().Single();
		}
	}

	class Execution {
		public CommitData CommitData = new CommitData();
	}

	class CommitData {
		public List<Persistent> ModifiedObjects = new List<Persistent>();

		public void ClearObjectLists() => ModifiedObjects.Clear();
	}

	class ExecutionResult {
		public static readonly ExecutionResult NoActionResult = new ExecutionResult(null);
		public Exception Exception;
		public int StoredCount;

		public ExecutionResult(Exception exception) => Exception = exception;

		public static ExecutionResult CreateFromMessage(Message message) => new ExecutionResult(null) { StoredCount = message.ReadInt32() };
	}

}

namespace Ixdevex.Lists {

	interface IIxdevexList : IClassified, IList<Persistent> {
	}

	[Serializable]
	class IxdevexList : List<Persistent>, IIxdevexList {
		public IxdevexList(IEnumerable<Persistent> objects) : base(objects) {
		}

		public override string ToString() => string.Join(",", this);
	}

}

namespace Ixdevex.Util {

	static class Logger {
		public static void LogInfo(string text) => Console.WriteLine(text);
	}

	static class TreeSerialiser {
		public static Message Serialise(Workspace root, Message message) {
			// Writes each pane in pre-order as its ID and child count, which is enough to rebuild
			// the tree. For example, p2 3 s 2 main 0 n 0 p1 0 t 0.
			message = message ?? new Message(MessageType.PW_Tree);
			foreach (Pane pane in root.Root.All()) {
				message.Append(pane.ID);
				message.Append(pane.Panes.Count);
			}
			return message;
		}
	}

}
