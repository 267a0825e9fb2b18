/*
 * Moves game events to and from JSON. WriteGameEvent wraps an event as an object whose Type is
 * GameEvent and whose Event property is filled by NetworkConversion, then flushes the writer.
 * ConvertToGameEvent turns a parsed event element back into a GameEvent tied to the socket it came
 * from. The overloads taking an event or a params array all pass through to the IEnumerable form.
 */
using Empires.Core.Event;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Sockets;

namespace Empires.Networking
{
    public static class Communications
    {
        public static void WriteGameEvent(JsonWriter w, GameEvent e)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            Contract.Requires<ArgumentNullException>(e != null);

            WriteGameEvent(w, e.Name, e.Args);
        }

        public static void WriteGameEvent(JsonWriter w, string name, params Arg[] args)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            Contract.Requires<ArgumentNullException>(name != null);
            Contract.Requires<ArgumentNullException>(args != null);

            WriteGameEvent(w, name, (IEnumerable<Arg>)args);
        }

        public static void WriteGameEvent(JsonWriter w, string name, IEnumerable<Arg> args)
        {
            Contract.Requires<ArgumentNullException>(w != null);
            Contract.Requires<ArgumentNullException>(name != null);
            Contract.Requires<ArgumentNullException>(args != null);

            w.WriteStartObject();
            w.WritePropertyName("Type");
            w.WriteValue("GameEvent");
            w.WritePropertyName("Event");
            NetworkConversion.ConvertFromEventArgs(w, name, args);
            w.WriteEndObject();
            // Flush passes the written object on to the underlying stream before the call returns.
            w.Flush();
        }

        public static GameEvent ConvertToGameEvent(Socket socket, JObject eventElement)
        {
            Contract.Requires<ArgumentNullException>(eventElement != null, "socket");

            IEnumerable<JProperty> properties = eventElement.Properties();

            if (!properties.Any())
            {
                throw new Exception("Invalid event element");
            }

            // Only the first property counts: its name is the event name and its value must be a
            // JObject of arguments, or the cast throws. Any further properties are ignored.
            JProperty prop = properties.First();
            string name = prop.Name;
            ArgDictionary args = NetworkConversion.ConvertToEventArgs((JObject)prop.Value);

            return new GameEvent(name, args, socket);
        }
    }
}
