namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Event;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// A single entry in a timeline.
    /// </summary>
    [Pure]
    public sealed class TimelineEntry : ISerializable, IHashable
    {
        /// <summary>
        /// Entries are only built by Timeline.Record and by deserialization, so callers cannot
        /// invent IDs or turns.
        /// </summary>
        internal TimelineEntry(int id, int turn, string type, string message, Empire with, bool otherPlayerEvent)
        {
            this.id = id;
            this.turn = turn;
            this.otherPlayerEvent = otherPlayerEvent;
            this.with = with;
            this.type = type;
            this.message = message;
        }

        #region Properties

        /// <summary>
        /// Gets the ID of this entry.
        /// </summary>
        public int ID => id;

        /// <summary>
        /// Gets the turn that this entry was recorded on.
        /// </summary>
        public int Turn => turn;

        /// <summary>
        /// Gets a value indicating whether this event was recorded on behalf of another empire.
        /// </summary>
        public bool OtherPlayerEvent => otherPlayerEvent;

        /// <summary>
        /// Gets the empire this event is for.
        /// </summary>
        public Empire With => with;

        /// <summary>
        /// Gets the type of event.
        /// </summary>
        public string Type => type;

        /// <summary>
        /// Gets the message of this event.
        /// </summary>
        public string Message => message;

        #endregion

        #region Methods

        /// <summary>
        /// Deserializes a timeline entry from a JSON object.
        /// </summary>
        /// <param name="child">The JSON object.</param>
        internal TimelineEntry(JToken child)
        {
            // The keys read here must match the property names written by Serialize; renaming one
            // side breaks loading of saved games.
            this.id = (int)child["ID"];
            this.turn = (int)child["Turn"];
            this.type = (string)child["Type"];
            this.message = (string)child["Message"];
            // The empire is looked up by name, so the universe's empires must be loaded before any
            // timeline is deserialized.
            this.with = Game.Universe.GetEmpire((string)child["With"]);
            // The key is stored as "OPEvent", not "OtherPlayerEvent", to match what Serialize
            // writes.
            this.otherPlayerEvent = (bool)child["OPEvent"];
        }

        /// <summary>
        /// Serializes this object.
        /// </summary>
        /// <param name="w">The JSON writer.</param>
        /// <param name="detailLevel">The level of detail to serialize at.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            // Detail level is ignored; every field is written at every level so the entry
            // round-trips through the JSON constructor.
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("ID");
            w.WriteValue(this.id);

            w.WritePropertyName("Turn");
            w.WriteValue(this.turn);

            w.WritePropertyName("Type");
            w.WriteValue(this.type);

            w.WritePropertyName("Message");
            w.WriteValue(this.message);

            w.WritePropertyName("With");
            // Only the empire's name is stored, so on load the entry points at whichever empire
            // now has that name.
            w.WriteValue(this.with.Name);

            w.WritePropertyName("OPEvent");
            w.WriteValue(this.otherPlayerEvent);

            w.WriteEndObject();
        }

        /// <summary>
        /// Updates <paramref name="h"/> with the hash of this object's 
        /// current state.
        /// </summary>
        /// <param name="h">The hasher.</param>
        public void Hash(Hasher h)
        {
            // The ID is not hashed. Two timelines with the same events in the same order hash
            // alike, and the list order already fixes each entry's position.
            Contract.Requires<ArgumentNullException>(h != null);

            h.Update(this.turn);
            h.Update(this.type);
            h.Update(this.message);
            // The empire is hashed by name, matching how it is saved, so a reloaded entry hashes
            // the same as the original.
            h.Update(this.with.Name);
            h.Update(this.otherPlayerEvent);
        }

        #endregion

        #region Fields

        private readonly int id;
        private readonly int turn;
        private readonly bool otherPlayerEvent;
        private readonly Empire with;
        private readonly string type;
        private readonly string message;

        #endregion
    }

    /// <summary>
    /// A timeline for an empire, containing information about all of the
    /// notable events that the empire has participated in over time.
    /// </summary>
    [Pure]
    public sealed class Timeline : IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Initializes a new Timeline with the specified empire.
        /// </summary>
        /// <param name="empire">The empire who owns this timeline.</param>
        public Timeline(Empire empire)
        {
            // The owner is used as the default "with" empire, so it must exist before anything is
            // recorded.
            Contract.Requires<ArgumentNullException>(empire != null);

            this.entries = new List<TimelineEntry>();
            // A sorted set keeps each type once and in a fixed order, so the hash of Types does
            // not depend on the order events arrived in.
            this.types = new SortedSet<string>();
            this.empire = empire;
        }

        #region Properties

        /// <summary>
        /// Gets the list of events in this timeline.
        /// </summary>
        public IReadOnlyList<TimelineEntry> Entries => this.entries;

        /// <summary>
        /// Gets the list of event types that appear in this timeline.
        /// </summary>
        public IEnumerable<string> Types => this.types;

        /// <summary>
        /// Gets the empire who owns this timeline.
        /// </summary>
        public Empire Empire => this.empire;

        #endregion

        /// <summary>
        /// Records the specified event. If the event involves another empire,
        /// it is also recorded in that empire's timeline.
        /// </summary>
        /// <param name="type">The type of event.</param>
        /// <param name="message">The message of the event.</param>
        /// <param name="with">
        /// The relevant empire, <c>null</c> if the event refers to a solo occurrence.
        /// </param>
        public void Record(string type, string message, Empire with = null)
        {
            // A solo event is stored as being "with" the owner itself, so With is never null on an
            // entry and Serialize can always read With.Name.
            if (with == null)
                with = this.empire;

            Record(type, message, with, false);
        }

        /// <summary>
        /// The "other" flag marks the mirrored copy of an event that another empire recorded, and
        /// it stops that copy from being mirrored back.
        /// </summary>
        void Record(string type, string message, Empire with, bool other)
        {
            // The ID is the entry's index in this timeline, so IDs count up from 0 with no gaps.
            // The mirrored copy gets its own index in the other timeline.
            var entry = new TimelineEntry(this.entries.Count, Game.TurnCount, type, message, with, other);
            this.entries.Add(entry);
            this.types.Add(type);

            // Handlers run after the entry and its type are stored, so they see the updated
            // timeline. The mirrored copy raises its own event on the other timeline.
            Manager.Handle("TimelineRecordAdded",
                new Arg("Timeline", this),
                new Arg("Entry", entry));

            // The copy is recorded with other = true, so the partner's timeline does not record it
            // again; the recursion stops after one step.
            if (with != empire && !other)
                with.Timeline.Record(type, message, with: empire, other: true);
        }

        /// <summary>
        /// Deserialize this object from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object to deserialize from.</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Both collections are cleared first, so loading replaces the timeline rather than
            // adding to it.
            entries.Clear();
            types.Clear();

            // The root is expected to be the JSON array written by Serialize. Types is rebuilt
            // from the entries, since it is not saved on its own.
            foreach (var child in root)
            {
                var entry = new TimelineEntry(child);
                entries.Add(entry);
                types.Add(entry.Type);
            }
        }

        /// <summary>
        /// Serializes this object to a JSON object.
        /// </summary>
        /// <param name="w">The JSON writer.</param>
        /// <param name="detailLevel">The level of detail to serialize at.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartArray();

            foreach (var entry in entries)
                entry.Serialize(w, detailLevel);

            w.WriteEndArray();
        }

        /// <summary>
        /// Updates <paramref name="h"/> with the hash of this object's 
        /// current state.
        /// </summary>
        /// <param name="h">The hasher.</param>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // Entries are hashed in list order and then the sorted types, so two timelines with
            // the same events in a different order hash differently.
            h.UpdateMany(this.entries);
            h.UpdateMany(this.types);
        }

        #region Fields

        readonly Empire empire;
        readonly List<TimelineEntry> entries;
        readonly SortedSet<string> types;

        #endregion
    }
}
