/*
 * Tracks one empire's diplomatic memory of every other empire: the Relation values recorded toward
 * each one and, for forgettable relations, a countdown in turns. OurRelationship adds those values
 * to the other empire's trait modifiers to get a score, and ToLevel turns that score into a named
 * band. Record adds relations and starts countdowns, ForgetAtEndTurn ticks the countdowns and
 * drops expired relations, and UpdateEmpires removes empires that have left the universe.
 * Serialize, Deserialize and Hash cover both maps, so both are saved, restored and hashed
 * together.
 */
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Utils.Collections;

namespace Empires.Core
{
    public sealed class Diplomatic : IHashable
    {
        private readonly Empire empire;
        /// <summary>
        /// Every relation recorded toward each other empire; one empire key can hold several
        /// Relation values.
        /// </summary>
        private readonly MultiValueDictionary<Empire, Relation> relations;
        /// <summary>
        /// Remaining turns per forgettable relation, grouped by the other empire; only relations
        /// recorded with IsForgettable get an entry here.
        /// </summary>
        private readonly Dictionary<Empire, Dictionary<Relation, int>> forgetting;

        /// <summary>
        /// Maps a relationship score to a band. A score of 8 or more is Friendly, 3 to 7 is
        /// Pleased, -3 to -7 is Wary, -8 or less is Angry, and -2 to 2 is Neutral; for example, 5
        /// gives Pleased and -9 gives Angry.
        /// </summary>
        [Pure]
        public static DiplomaticLevel ToLevel(int level)
        {
            if (level >= 8)
            {
                return DiplomaticLevel.Friendly;
            }
            if (level >= 3)
            {
                return DiplomaticLevel.Pleased;
            }
            if (level <= -8)
            {
                return DiplomaticLevel.Angry;
            }
            if (level <= -3)
            {
                return DiplomaticLevel.Wary;
            }
            return DiplomaticLevel.Neutral;
        }

        public Diplomatic(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null, "empire");

            relations = new MultiValueDictionary<Empire, Relation>();
            forgetting = new Dictionary<Empire, Dictionary<Relation, int>>();
            this.empire = empire;
        }

        [ContractInvariantMethod]
        private void Invariant()
        {
            // Every relation that has a countdown must also still be present among the recorded
            // relations.
            Contract.Invariant(Contract.ForAll(forgetting, fpair =>
                Contract.ForAll(fpair.Value, rel =>
                    Contract.Exists(relations.Values, relation => relation == rel.Key))));
        }

        /// <summary>
        /// Removes data for empires no longer in the universe. ToArray takes a snapshot of the lazy
        /// Except result, so removing keys does not change the collection while it is being
        /// enumerated.
        /// </summary>
        public void UpdateEmpires()
        {
            foreach (Empire other in relations.Keys.Except(Game.Universe.Empires).ToArray())
            {
                relations.Remove(other);
            }

            foreach (Empire other in forgetting.Keys.Except(Game.Universe.Empires).ToArray())
            {
                forgetting.Remove(other);
            }
        }

        [Pure]
        public IReadOnlyMultiValueDictionary<Empire, Relation> Relations
        {
            get { return relations; }
        }

        [Pure]
        public Empire Empire
        {
            get { return empire; }
        }

        [Pure]
        public int OurRelationship(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }

            // With no recorded relations the score is 0 and traits are ignored. Otherwise it is
            // the other empire's trait RelationModifier values plus every relation's Value; for
            // example, traits +2 and -1 with relations +4 and -3 give 2.
            int value = 0;
            IEnumerable<Relation> all;
            if (relations.TryGetValue(with, out all))
            {
                foreach (Trait otherTrait in with.Traits)
                {
                    value += otherTrait.RelationModifier;
                }
                foreach (Relation relation in all)
                {
                    value += relation.Value;
                }
            }
            return value;
        }

        [Pure]
        public int TheirRelationship(Empire with)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");

            // Reads the score from the other empire's side, so it can differ from OurRelationship
            // when the two empires have recorded different relations.
            return with.Diplomacy.Relations.OurRelationship(empire);
        }

        public void Record(Empire with, Relation relation)
        {
            Contract.Requires<ArgumentNullException>(with != null, "with");
            Contract.Requires<ArgumentNullException>(relation != null, "relation");

            if (with == empire)
            {
                throw new CannotHaveRelationsWithSelf(empire);
            }

            // When Add returns true, the countdown is inserted with Dictionary.Add, which throws
            // if that relation already has a countdown. Otherwise the existing countdown is
            // overwritten with TurnsToForget.
            bool contained = relations.Add(with, relation);
            if (relation.IsForgettable)
            {
                Dictionary<Relation, int> dict;
                if (!forgetting.TryGetValue(with, out dict))
                {
                    dict = new Dictionary<Relation, int>();
                    forgetting.Add(with, dict);
                }
                if (contained)
                {
                    dict.Add(relation, relation.TurnsToForget);
                }
                else
                {
                    dict[relation] = relation.TurnsToForget;
                }
            }
        }

        /// <summary>
        /// Runs at turn end. A relation whose CanForget refuses keeps its counter frozen for that
        /// turn. A relation leaves both maps when its counter reaches exactly 0, so a TurnsToForget
        /// of 3 is removed at the third turn end where forgetting is allowed. ToArray snapshots are
        /// taken because entries are removed inside the loops.
        /// </summary>
        internal void ForgetAtEndTurn()
        {
            foreach (Empire other in forgetting.Keys.ToArray())
            {
                foreach (Relation relation in forgetting[other].Keys.ToArray())
                {
                    if (!relation.CanForget(empire, other))
                    {
                        continue;
                    }
                    --forgetting[other][relation];
                    if (forgetting[other][relation] == 0)
                    {
                        relations.Remove(other, relation);
                        forgetting[other].Remove(relation);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all state from the shape Serialize writes: Values maps empire names to arrays
        /// of relation names, and Forgetting maps empire names to objects of relation name to
        /// turns. Names are resolved through Game.Universe, so its empires must be loaded first.
        /// </summary>
        public void Deserialize(JToken root)
        {
            relations.Clear();
            forgetting.Clear();

            foreach (JProperty pair in ((JObject) root["Values"]).Properties())
            {
                Empire other = Game.Universe.GetEmpire(pair.Name);
                IReadOnlyList<Relation> relationsWithOther;
                GameResources.Read(pair.Value, out relationsWithOther);
                relations.Add(other, relationsWithOther);
            }

            foreach (JProperty fpair in ((JObject) root["Forgetting"]).Properties())
            {
                Empire other = Game.Universe.GetEmpire(fpair.Name);
                Dictionary<Relation, int> dict;
                if (!forgetting.TryGetValue(empire, out dict))
                {
                    forgetting[other] = dict = new Dictionary<Relation, int>();
                }
                foreach (JProperty dpair in ((JObject) fpair.Value).Properties())
                {
                    // Each relation name becomes a Relation through Relation's explicit conversion
                    // from string.
                    dict.Add((Relation) dpair.Name, (int) dpair.Value);
                }
            }
        }

        /// <summary>
        /// detailLevel is not consulted; the full state is always written.
        /// </summary>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            w.WriteStartObject();
            {
                w.WritePropertyName("Values");
                w.WriteStartObject();
                {
                    foreach (Empire other in relations.Keys)
                    {
                        w.WritePropertyName(other.Name);
                        w.WriteStartArray();
                        {
                            foreach (Relation relation in relations.GetValues(other))
                            {
                                w.WriteValue(relation.Name);
                            }
                        }
                        w.WriteEndArray();
                    }
                }
                w.WriteEndObject();

                w.WritePropertyName("Forgetting");
                w.WriteStartObject();
                {
                    foreach (KeyValuePair<Empire, Dictionary<Relation, int>> pair in forgetting)
                    {
                        w.WritePropertyName(pair.Key.Name);
                        w.WriteStartObject();
                        {
                            foreach (KeyValuePair<Relation, int> inner in pair.Value)
                            {
                                w.WritePropertyName(inner.Key.Name);
                                w.WriteValue(inner.Value);
                            }
                        }
                        w.WriteEndObject();
                    }
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            // Entries are sorted by empire name and then by relation name, so equal state hashes
            // the same whatever the dictionary enumeration order.
            foreach (KeyValuePair<Empire, Relation> pair in relations
                .OrderBy(pair => pair.Key.Name).ThenBy(pair => pair.Value.Name))
            {
                h.Update(pair.Key.Name);
                h.Update(pair.Value.Name);
            }

            foreach (KeyValuePair<Empire, Dictionary<Relation, int>> pair in forgetting
                .OrderBy(pair => pair.Key.Name))
            {
                h.Update(pair.Key.Name);
                foreach (KeyValuePair<Relation, int> p in pair.Value
                    .OrderBy(p => p.Key.Name))
                {
                    h.Update(p.Key.Name);
                    h.Update(p.Value);
                }
            }
        }
    }
}
