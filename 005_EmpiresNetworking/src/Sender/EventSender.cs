/*
 * Wraps an object and extra arguments into a named event, writes it as BSON to memory and sends
 * the bytes over the connection fixed at construction. Send builds the arguments and SendEvent
 * serializes them.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Empires.Core.Event;
using Empires.Networking.Connection;
using Newtonsoft.Json.Bson;

namespace Empires.Networking.Sender
{
	public sealed class EventSender
	{
		private readonly ClientConnection conn;

		public EventSender(ClientConnection conn)
		{
			Contract.Requires<ArgumentNullException>(conn != null);

			this.conn = conn;
		}

		public void Send<T>(T obj, string name, params object[] args)
		{
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(name));
			Contract.Requires<ArgumentNullException>(args != null);
			Contract.Requires<ArgumentNullException>(Contract.ForAll(args, a => a != null));

			// The object sits in slot 0 under key "o" and extras follow as "1", "2", and so on;
			// two extras give keys o, 1, 2.
			var eventArgs = new Arg[args.Length + 1];
			eventArgs[0] = new Arg("o", obj);
			for (var i = 0; i < args.Length; i++)
			{
				eventArgs[i + 1] = new Arg((i + 1).ToString(), args[i]);
			}

			SendEvent(name, eventArgs);
		}

		private void SendEvent(string name, params Arg[] args)
		{
			using (var stream = new MemoryStream())
			using (var writer = new BsonWriter(stream))
			{
				Communications.WriteGameEvent(writer, name, args);

				// ToArray copies only the bytes written, not the stream's whole buffer.
				var buffer = stream.ToArray();
				conn.Send(buffer);
			}
		}
	}
}
