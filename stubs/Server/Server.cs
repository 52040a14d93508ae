// Stand-in for the Ixdevex server, which is not part of this project
using Ixdevex.Desktop;
using Ixdevex.Domain;
using Ixdevex.Lists;
using Ixdevex.UI.Desktop;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace Ixdevex.Stubs {

	class Server {
		public readonly Dictionary<int, Persistent> Objects = new Dictionary<int, Persistent>();
		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
		readonly TcpListener listener;
		Stream client;
		Connection viewer;
		int lastNumber;

		public Server(int port) {
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			var root = new DomainRoot { SystemEnvironment = new Environment(), IxdevexPackage = new Package() };
			var package = new Package {
				Model = new Module { AssemblyName = "Viewer" },
				DesktopUiModule = new Module { AssemblyName = "System.Transactions, PublicKeyToken=b77a5c561934e089" }
			};
			foreach (var obj in new Persistent[] { root, root.SystemEnvironment, root.IxdevexPackage, new Environment(), package,
					package.Model, package.DesktopUiModule, new Layout(), new Workspace { Root = new Pane { ID = "home" } }, new LayoutStyle() })
				Objects[obj.ObjectNumber = ++lastNumber] = obj;
			listener.BeginAcceptTcpClient(accepted => viewer = new Connection(client = listener.EndAcceptTcpClient(accepted).GetStream(), Answer), null);
		}

		static void Main(string[] args) {
			var server = new Server(int.Parse(args[0]));
			server.Objects.Values.ToList().ForEach(Console.WriteLine);
			for (string line; (line = Console.ReadLine()) != null;)
				Console.WriteLine(server.Request(line));
		}

		public Message Request(string line) {
			string[] words = line.Split(' ');
			var request = new Message((MessageType)Enum.Parse(typeof(MessageType), words[0]));
			foreach (string word in words.Skip(1)) {
				var objects = word.Substring(1).Split(',').Select(n => Objects[int.Parse(n)]);
				if (word[0] == '#')
					request.Append(objects.Single());
				else if (word[0] != '@')
					request.Append(int.TryParse(word, out int number) ? (object)number : word);
				else
					request.AppendObject(word.Contains(",") ? new IxdevexList(objects) : (object)objects.Single());
			}
			return viewer.Send(request);
		}

		public void Stop() {
			listener.Stop();
			client.Close();
		}

		Message Answer(Message request) {
			var reply = new Message(MessageType.Accept);
			var objects = request.Values.OfType<Persistent>().ToList();
			var unknown = objects.Find(o => !Objects.ContainsKey(o.ObjectNumber));
			if (unknown != null)
				return new Message(MessageType.Error) { Values = { unknown + " is not stored" } };
			if (request.MessageType == MessageType.CommitRequest) {
				objects.ForEach(o => Objects[o.ObjectNumber] = o);
				reply.Append(objects.Count);
			} else if (request.MessageType == MessageType.StartSession) {
				int package = request.ReadIReference().ObjectNumber;
				if (package > 0 && !(Objects.TryGetValue(package, out var obj) && obj is Package))
					return new Message(MessageType.Refuse);
				reply.Values.AddRange(new object[] { new Reference(++lastNumber), new Reference(1), System.Environment.UserName });
				if (package == 0) {
					var bytes = new MemoryStream();
					using (var zip = new GZipStream(bytes, CompressionMode.Compress))
						new BinaryFormatter().Serialize(zip, new Message(MessageType.Accept) { Values = { new IxdevexList(Objects.Values) } });
					reply.AppendObject(new Message(MessageType.Accept) { Values = { bytes.ToArray() } });
				}
			}
			return reply;
		}
	}

}
