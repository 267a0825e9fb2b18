/*
 * Defines named relation types loaded from a JSON array file. Each has a name, a message, a
 * numeric value, and rules for whether it can be forgotten and after how many turns. LoadAll adds
 * one instance per array element to the shared items collection, and the implicit string
 * conversion resolves a name through Obtain.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Relation : NamedResource<Relation>
    {
        #region Relation Logic

        private readonly string name;
        private readonly string message;
        private readonly int value;
        private readonly int turnsToForget;
        private readonly bool isForgettable;
        /// <summary>
        /// An optional rule read from the file. When it is absent it stays null, and CanForget then
        /// treats every pair of empires as able to forget.
        /// </summary>
        private readonly Func<Empire, Empire, bool> canForget;

        [Pure]
        public static implicit operator Relation(string name)
        {
            return Obtain(name);
        }
        #endregion Relation Logic

        #region Relation Properties

        [Pure]
        public override string Name
        {
            get { return name; }
        }

        [Pure]
        public int Value
        {
            get { return value; }
        }

        [Pure]
        public bool IsForgettable
        {
            get { return isForgettable; }
        }

        [Pure]
        public int TurnsToForget
        {
            get { return turnsToForget; }
        }

        [Pure]
        public string Message
        {
            get { return message; }
        }

        public bool CanForget(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null);
            Contract.Requires<ArgumentNullException>(to != null);
            // A null rule means yes, so only relations that define CanForget can refuse.
            return canForget != null ? canForget(from, to) : true;
        }
        #endregion Relation Properties

        #region Relation Construction and Loading

        private Relation(JToken child)
        {
            name = (string)child["Name"];
            if (name == null)
            {
                // Name is the only field checked here. Message may stay null, and Value is cast
                // directly with no default, unlike the fields read through GameResources.Read.
                throw new EmpiresException("A Relation must have a name");
            }

            message = (string)child["Message"];
            value = (int)child["Value"];

            // Missing entries fall back to not forgettable and zero turns.
            GameResources.Read(child, "IsForgettable", out isForgettable, false);
            GameResources.Read(child, "TurnsToForget", out turnsToForget, 0);
            GameResources.Read(child, "CanForget", out canForget);
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                // The file must hold a JSON array at the top level, and each element becomes one
                // Relation.
                var jlist = JArray.Load(reader);
                foreach (var child in jlist)
                {
                    items.Add(new Relation(child));
                }
            }
        }
        #endregion Relation Construction and Loading
    }
}
