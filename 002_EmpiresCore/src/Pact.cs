/*
 * Holds one empire's side of a named two-party pact with every other empire. Each side keeps its
 * own Relationship toward the other, and Other reaches the matching Pact on the other empire's
 * Diplomacy, so an action can read or write both sides. Request moves the asker to Requesting;
 * Accept by the receiver sets both sides to Accepted, Decline or Withdraw returns the requester to
 * NotAccepted, and Cancel resets both sides. Each change that succeeds is announced through
 * Manager.Handle with From, With and the pact Name.
 */
using Empires.Core.Crypto;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    public sealed class Pact : IDeserializable, ISerializable, IHashable
    {
        private readonly Empire empire;
        private readonly string name;
        /// <summary>
        /// This empire's own stance toward each other empire; the other side's stance is kept in
        /// that empire's Pact of the same name.
        /// </summary>
        private readonly Dictionary<Empire, Relationship> status;

        public Pact(Empire empire, string name)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire");
            Contract.Requires<ArgumentNullException>(name != null, "name");

            status = new Dictionary<Empire, Relationship>();
            this.empire = empire;
            this.name = name;
        }

        [Pure]
        public string Name
        {
            get { return name; }
        }

        public enum Relationship
        {
            NotAccepted,
            Requesting,
            Accepted
        }

        /// <summary>
        /// Must run before status lookups involving new empires, because OurStatus indexes status
        /// directly and throws KeyNotFoundException for an empire never added. Departed empires are
        /// removed using a ToArray snapshot, and each new empire other than this one starts at
        /// NotAccepted.
        /// </summary>
        public void UpdateEmpires()
        {
            foreach (Empire other in status.Keys.Except(Game.Universe.Empires).ToArray())
            {
                status.Remove(other);
            }

            foreach (Empire other in Game.Universe.Empires.Except(status.Keys))
            {
                if (other != empire)
                {
                    status.Add(other, Relationship.NotAccepted);
                }
            }
        }

        public bool Cancel(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }
            if (empire.Diplomacy.OurStatus(with).IsUnmet())
            {
                throw new CannotHaveRelationsWithUnmet(empire, with);
            }

            // Returns false only when neither side is engaged. Otherwise both sides, including a
            // pending request from either, reset to NotAccepted.
            if (OurStatus(with).HasNotAccepted() &&
                TheirStatus(with).HasNotAccepted())
            {
                return false;
            }

            status[with] = Relationship.NotAccepted;
            Other(with).status[empire] = Relationship.NotAccepted;

            Manager.Handle("CancelPact", new Arg("From", empire), new Arg("With", with), new Arg("Name", name));
            return true;
        }

        public bool Request(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }
            if (empire.Diplomacy.OurStatus(with).IsUnmet())
            {
                throw new CannotHaveRelationsWithUnmet(empire, with);
            }

            // Only our side moves to Requesting; the pact takes effect when the other empire calls
            // Accept on its own Pact. Returns false if we are already requesting or have already
            // accepted.
            if (!OurStatus(with).HasNotAccepted())
            {
                return false;
            }

            status[with] = Relationship.Requesting;

            Manager.Handle("RequestPact", new Arg("From", empire), new Arg("With", with), new Arg("Name", name));
            return true;
        }

        public bool Accept(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");
            Contract.Requires<EmpiresException>(
                TheirStatus(with).IsRequesting(),
                "Cannot accept a pact with an empire that is not requesting.");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }
            if (empire.Diplomacy.OurStatus(with).IsUnmet())
            {
                throw new CannotHaveRelationsWithUnmet(empire, with);
            }

            if (!TheirStatus(with).IsRequesting())
            {
                return false;
            }

            // Both sides become Accepted together, so Accepted() on either empire then lists the
            // other.
            status[with] = Relationship.Accepted;
            Other(with).status[empire] = Relationship.Accepted;

            Manager.Handle("AcceptPact", new Arg("From", empire), new Arg("With", with), new Arg("Name", name));
            return true;
        }

        public bool Withdraw(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");
            Contract.Requires<EmpiresException>(
                OurStatus(with).IsRequesting(),
                "Cannot withdraw a pact offer when not requesting it.");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }
            if (empire.Diplomacy.OurStatus(with).IsUnmet())
            {
                throw new CannotHaveRelationsWithUnmet(empire, with);
            }

            if (!OurStatus(with).IsRequesting())
            {
                return false;
            }

            // Undoes our own Request; the other side's status is left unchanged.
            status[with] = Relationship.NotAccepted;

            Manager.Handle("WithdrawPact", new Arg("From", empire), new Arg("With", with), new Arg("Name", name));
            return true;
        }

        public bool Decline(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");
            Contract.Requires<EmpiresException>(
                TheirStatus(with).IsRequesting(),
                "Cannot decline a pact with an empire that is not requesting.");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }
            if (empire.Diplomacy.OurStatus(with).IsUnmet())
            {
                throw new CannotHaveRelationsWithUnmet(empire, with);
            }

            if (!TheirStatus(with).IsRequesting())
            {
                return false;
            }

            // Rejects the request by resetting the requester's side, which is the entry that held
            // Requesting; our side is unchanged.
            Other(with).status[empire] = Relationship.NotAccepted;

            Manager.Handle("DeclinePact", new Arg("From", empire), new Arg("With", with), new Arg("Name", name));
            return true;
        }

        [Pure]
        public IEnumerable<Empire> Accepted()
        {
            // Lists empires whose own side is Accepted toward us; this relies on Accept setting
            // both sides together.
            return status.Keys.Where(other => TheirStatus(other).HasAccepted());
        }

        [Pure]
        public Pact Other(Empire otherEmpire)
        {
            Contract.Requires<ArgumentNullException>(otherEmpire != null, "other");

            // Looks up the public Diplomacy property of type Pact whose name equals this pact's
            // name, then calls its getter on the other empire. If no such property exists,
            // GetProperty returns null and the chained call throws NullReferenceException.
            return (Pact) typeof(Diplomacy)
                .GetProperty(name, typeof (Pact))
                .GetGetMethod()
                .Invoke(otherEmpire.Diplomacy, null);
        }

        [Pure]
        public Relationship OurStatus(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }

            return status[with];
        }

        [Pure]
        public Relationship TheirStatus(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            return Other(with).OurStatus(empire);
        }

        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // Each property maps an empire name to a Relationship name, and ReadEnum falls back to
            // NotAccepted. Entries are merged into status rather than replacing it.
            foreach (JProperty token in ((JObject) root).Properties())
            {
                Relationship relation;
                Empire other = Game.Universe.GetEmpire(token.Name);
                GameResources.ReadEnum(token.Value, out relation, Relationship.NotAccepted);
                status[other] = relation;
            }
        }

        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();
            foreach (KeyValuePair<Empire, Relationship> pair in status)
            {
                w.WritePropertyName(pair.Key.Name);
                // Enum names are written, which is the form Deserialize reads back with ReadEnum.
                w.WriteValue(pair.Value.ToString());
            }
            w.WriteEndObject();
        }

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // The pact name is hashed first, then entries in empire-name order. Statuses are
            // hashed as their integer values, so reordering the enum members changes the hash.
            h.Update(name);
            foreach (KeyValuePair<Empire, Relationship> pair in status
                .OrderBy(pair => pair.Key.Name))
            {
                h.Update(pair.Key.Name);
                h.Update((int) pair.Value);
            }
        }

        [ContractInvariantMethod]
        private void Invariant()
        {
            Contract.Invariant(!string.IsNullOrEmpty(name));
            // Every status key must be a current universe empire, which UpdateEmpires maintains by
            // pruning departed empires.
            Contract.Invariant(Contract.ForAll(status, pair => Contract.Exists(Game.Universe.Empires, empire => empire == pair.Key)));
        }
    }
}
