/*
 * Tracks one empire's standing toward every other empire and owns its four named pacts plus a
 * diplomatic relations object. Standings live in a dictionary keyed by empire. Meet, DeclareWar
 * and AcceptPeace write both sides at once by reaching into the other empire's Diplomacy, while
 * RequestPeace changes only this side. UpdateEmpires has to run whenever the universe's empire
 * list changes, because OurStatus indexes the dictionary directly and throws for keys it lacks.
 * State round-trips through Serialize and Deserialize as one JSON object, and Hash feeds the pacts
 * and then the standings sorted by empire name.
 */
namespace Empires.Core {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;

    using Empires.Core.Crypto;
    using Empires.Core.Event;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public sealed class Diplomacy : IHashable {
        /// <summary>
        /// WarRequestingPeace is only ever set on the requesting side's own entry; the other side
        /// keeps its value until it calls AcceptPeace.
        /// </summary>
        public enum Relationship {
            Unmet,
            Peace,
            War,
            WarRequestingPeace,
        }

        private readonly Empire empire;
        private readonly Pact border;
        private readonly Pact defensive;
        private readonly Pact los;
        private readonly Pact research;
        private readonly Diplomatic relations;
        /// <summary>
        /// UpdateEmpires never adds this.empire as a key, so the owner has no entry for itself.
        /// </summary>
        private readonly Dictionary<Empire, Relationship> status;

        [Pure]
        public Pact Border {
            get {
                return this.border;
            }
        }

        [Pure]
        public Pact Defensive {
            get {
                return this.defensive;
            }
        }

        [Pure]
        public Pact LOS {
            get {
                return this.los;
            }
        }

        [Pure]
        public Pact Research {
            get {
                return this.research;
            }
        }

        [Pure]
        public Diplomatic Relations {
            get {
                return this.relations;
            }
        }

        public Diplomacy(Empire empire) {
            Contract.Requires<ArgumentNullException>(empire != null);

            this.status = new Dictionary<Empire, Relationship>();

            this.empire = empire;
            this.border = new Pact(empire, "Border");
            this.defensive = new Pact(empire, "Defensive");
            this.los = new Pact(empire, "LOS");
            this.research = new Pact(empire, "Research");
            this.relations = new Diplomatic(empire);
        }

        public void UpdateEmpires() {
            // ToArray copies the keys first so that entries can be removed without changing the
            // dictionary while its key collection is being enumerated.
            foreach (Empire em in status.Keys.ToArray().Except(Game.Universe.Empires)) {
                this.status.Remove(em);
            }
            foreach (Empire em in Game.Universe.Empires.Except(this.status.Keys)) {
                // Newly seen empires start as Unmet; the owner is skipped, and OurStatus rejects
                // it separately.
                if (em != this.empire) {
                    this.status.Add(em, Relationship.Unmet);
                }
            }
            // Each pact and the relations object refresh their own empire lists after the
            // standings are brought up to date.
            this.border.UpdateEmpires();
            this.defensive.UpdateEmpires();
            this.los.UpdateEmpires();
            this.research.UpdateEmpires();
            this.relations.UpdateEmpires();
        }

        [Pure]
        public Relationship OurStatus(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);

            if (with == this.empire) {
                throw new CannotHaveRelationsWithSelf(this.empire);
            }
            // Throws KeyNotFoundException for an empire that neither UpdateEmpires nor Deserialize
            // has added yet.
            return this.status[with];
        }

        [Pure]
        public Relationship TheirStatus(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);

            // Reads the other empire's table. For example, right after this side calls
            // RequestPeace, OurStatus gives WarRequestingPeace while TheirStatus still gives War.
            return with.Diplomacy.OurStatus(this.empire);
        }

        [Pure]
        public IEnumerable<Empire> Unmet() {
            return this.status.Keys.Where(em => this.OurStatus(em).IsUnmet());
        }

        [Pure]
        public IEnumerable<Empire> Peaceful() {
            // An empire is listed only when both directions report peace, so a one-sided standing
            // excludes it.
            return this.status.Keys.Where(em => this.OurStatus(em).IsAtPeace() && this.TheirStatus(em).IsAtPeace());
        }

        [Pure]
        public IEnumerable<Empire> Enemies() {
            // Either direction being at war is enough to list the empire.
            return this.status.Keys.Where(em => this.TheirStatus(em).IsAtWar() || this.OurStatus(em).IsAtWar());
        }

        public bool Meet(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);
            Contract.Ensures(this.OurStatus(with) != Relationship.Unmet || !Contract.OldValue(this.OurStatus(with)).IsUnmet());
            Contract.EnsuresOnThrow<InvalidOperationException>(false);

            if (with == this.empire) {
                throw new CannotHaveRelationsWithSelf(this.empire);
            }

            // Only an unmet pair changes: both tables become Peace and a Meet event fires. Meeting
            // an empire that is already met returns false and raises no event.
            if (this.OurStatus(with).IsUnmet()) {
                this.status[with] = Relationship.Peace;
                with.Diplomacy.status[this.empire] = Relationship.Peace;
                Manager.Handle("Meet", new Arg("From", this.empire), new Arg("With", with));
                return true;
            }
            return false;
        }

        public bool DeclareWar(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);
            // Only CannotHaveRelationsWithUnmet is an expected throw, and only when the pair had
            // not met.
            Contract.EnsuresOnThrow<CannotHaveRelationsWithUnmet>(!Contract.OldValue(this.OurStatus(with)).IsUnmet());
            Contract.EnsuresOnThrow<InvalidOperationException>(false);

            if (with == this.empire) {
                throw new CannotHaveRelationsWithSelf(this.empire);
            }
            if (this.OurStatus(with).IsUnmet()) {
                throw new CannotHaveRelationsWithUnmet(this.empire, with);
            }

            // War is written to both tables unless both sides already count as at war. In that
            // case the call returns false and raises no event.
            if (!this.OurStatus(with).IsAtWar() || !this.TheirStatus(with).IsAtWar()) {
                this.status[with] = Relationship.War;
                with.Diplomacy.status[this.empire] = Relationship.War;
                Manager.Handle("DeclareWar", new Arg("From", this.empire), new Arg("With", with));
                return true;
            }
            return false;
        }

        public bool RequestPeace(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);
            Contract.EnsuresOnThrow<CannotHaveRelationsWithUnmet>(!Contract.OldValue(this.OurStatus(with)).IsUnmet());
            Contract.EnsuresOnThrow<InvalidOperationException>(false);

            if (with == this.empire) {
                throw new CannotHaveRelationsWithSelf(this.empire);
            }
            if (this.OurStatus(with).IsUnmet()) {
                throw new CannotHaveRelationsWithUnmet(this.empire, with);
            }

            // Succeeds only while the other side reports war. Only this side's entry becomes
            // WarRequestingPeace; the other table is left unchanged until AcceptPeace.
            if (this.TheirStatus(with).IsAtWar()) {
                this.status[with] = Relationship.WarRequestingPeace;
                Manager.Handle("RequestPeace", new Arg("From", this.empire), new Arg("With", with));
                return true;
            }
            return false;
        }

        public bool AcceptPeace(Empire with) {
            Contract.Requires<ArgumentNullException>(with != null);
            Contract.EnsuresOnThrow<CannotHaveRelationsWithUnmet>(!Contract.OldValue(this.OurStatus(with)).IsUnmet());
            Contract.EnsuresOnThrow<InvalidOperationException>(false);

            if (with == this.empire) {
                throw new CannotHaveRelationsWithSelf(this.empire);
            }
            if (this.OurStatus(with).IsUnmet()) {
                throw new CannotHaveRelationsWithUnmet(this.empire, with);
            }

            // Peace is restored only if the other side has a pending request. Both tables are then
            // set back to Peace.
            if (this.TheirStatus(with).IsAtWarRequestingPeace()) {
                this.status[with] = Relationship.Peace;
                with.Diplomacy.status[this.empire] = Relationship.Peace;
                Manager.Handle("AcceptPeace", new Arg("From", this.empire), new Arg("With", with));
                return true;
            }
            return false;
        }

        public void Deserialize(JToken root) {
            // Expects root["Diplomacy"] to map empire names to enum names, as Serialize writes
            // them. Entries are assigned by indexer, so existing keys are overwritten and empires
            // missing from the JSON keep their current standing.
            foreach (JProperty pair in ((JObject)root["Diplomacy"]).Properties()) {
                Empire key = Game.Universe.GetEmpire(pair.Name);
                Relationship relation;
                GameResources.ReadEnum(pair.Value, out relation, Relationship.Unmet);
                this.status[key] = relation;
            }
            // The sub-objects are read under the same property names that Serialize writes.
            this.border.Deserialize(root["Border"]);
            this.defensive.Deserialize(root["Defensive"]);
            this.los.Deserialize(root["LOS"]);
            this.research.Deserialize(root["Research"]);
            this.relations.Deserialize(root["Relations"]);
        }

        public void Serialize(JsonWriter w, SerializeLevel detailLevel) {
            // The layout is {"Diplomacy": {name: "War", ...}, "Border": ..., "Defensive": ...,
            // "LOS": ..., "Research": ..., "Relations": ...}. detailLevel is passed only to the
            // sub-objects; the standings are always written in full.
            w.WriteStartObject();
            w.WritePropertyName("Diplomacy");
            w.WriteStartObject();
            foreach (KeyValuePair<Empire, Relationship> pair in this.status) {
                w.WritePropertyName(pair.Key.Name);
                // Standings are written by enum name, so renaming an enum member breaks reading
                // older saves.
                w.WriteValue(pair.Value.ToString());
            }
            w.WriteEndObject();
            w.WritePropertyName("Border");
            this.border.Serialize(w, detailLevel);
            w.WritePropertyName("Defensive");
            this.defensive.Serialize(w, detailLevel);
            w.WritePropertyName("LOS");
            this.los.Serialize(w, detailLevel);
            w.WritePropertyName("Research");
            this.research.Serialize(w, detailLevel);
            w.WritePropertyName("Relations");
            this.relations.Serialize(w, detailLevel);
            w.WriteEndObject();
        }

        public void Hash(Hasher h) {
            Contract.Requires<ArgumentNullException>(h != null);
            // The postcondition states a mirror rule: whenever two empires track each other, this
            // side's OurStatus equals the other's TheirStatus, and the reverse holds as well.
            Contract.Ensures(Contract.ForAll(Game.Universe.Empires,
                em => !this.status.Keys.Contains(em) || !em.Diplomacy.status.Keys.Contains(this.empire)
                    || (this.OurStatus(em) == em.Diplomacy.TheirStatus(this.empire) && this.TheirStatus(em) == em.Diplomacy.OurStatus(this.empire))));

            h.Update(this.border);
            h.Update(this.defensive);
            h.Update(this.los);
            h.Update(this.research);
            h.Update(this.relations);
            // Sorting by name makes the hash independent of dictionary order, so equal states hash
            // alike. Standings are hashed as integers, so reordering the enum members changes
            // every hash.
            foreach (KeyValuePair<Empire, Relationship> pair in this.status.OrderBy(pair => pair.Key.Name)) {
                h.Update(pair.Key.Name);
                h.Update((int)pair.Value);
            }
        }
    }
}
