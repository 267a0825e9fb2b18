/*
 * Groups empires into a team identified by an integer id. Add takes an empire out of its previous
 * team, puts it in this team's member set and points the empire's Team reference here.
 * Serialization always writes the id and, at the Detailed level only, the member empires' names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Team : ISerializable, IDeserializable
    {
        [Pure]
        public int Id => id;

        [Pure]
        public IEnumerable<Empire> Members => members;

        // Unique identifier
        internal Team(int id)
        {
            this.id = id;
        }

        public void Add(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire != null");
            // Re-adding a current member returns early, so the empire is neither removed from this
            // team nor reassigned.
            if (members.Contains(empire)) return;
            if (!(empire.Team is null))
                empire.Team.Remove(empire);
            members.Add(empire);
            empire.Team = this;
        }

        public bool Remove(Empire empire)
        {
            // Only the member set changes here; the empire's Team reference is left as it was.
            return members.Remove(empire);
        }

        #region ISerializable members

        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w != null");
            w.WriteStartObject();
            w.WritePropertyName("Id");
            w.WriteValue(id);
            if (detailLevel == SerializeLevel.Detailed)
            {
                w.WritePropertyName("Members");
                w.WriteStartArray();
                foreach (var empire in members)
                    w.WriteValue(empire.Name);
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }

        #endregion

        #region IDeserializable members

        public void Deserialize(JToken e)
        {
            Contract.Requires<ArgumentNullException>(e != null, "root != null");
            // No value is read from the token: id keeps the one given to the constructor and
            // members is left empty.
            members.Clear();
            // Handle Empires later, due to circular dependency
        }

        #endregion

        private readonly int id;
        private readonly HashSet<Empire> members = new HashSet<Empire>();
    }
}
