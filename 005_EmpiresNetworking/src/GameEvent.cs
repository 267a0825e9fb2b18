/*
 * Immutable record of a named game event, its argument dictionary and the socket it came from;
 * only the name must be non-null.
 */
using System;
using System.Diagnostics.Contracts;
using System.Net.Sockets;
using Empires.Core.Event;

namespace Empires.Networking
{
	public sealed class GameEvent
	{
		public string Name { get; private set; }
		public ArgDictionary Args { get; private set; }
		public Socket From { get; private set; }

		public GameEvent(string name, ArgDictionary args, Socket from)
		{
			Contract.Requires<ArgumentNullException>(name != null);

			Name = name;
			Args = args;
			From = from;
		}
	}
}
