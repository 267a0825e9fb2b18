using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// Manages the history statistics for an empire.
    /// </summary>
    public sealed class EmpireHistory : IHashable, ISerializable, IDeserializable, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds all the military values over time.
        /// </summary>
        private readonly List<int> militaryMightHistory = new List<int>();

        /// <summary>
        /// Holds all the settlement values over time.
        /// </summary>
        private readonly List<SettlementValues> settlementValuesHistory = new List<SettlementValues>();

        /// <summary>
        /// Holds the empire score over time.
        /// </summary>
        private readonly List<int> scoreHistory = new List<int>();

        /// <summary>
        /// Holds the history of each unit type.
        /// </summary>
        private readonly Dictionary<UnitType, UnitHistory> unitsHistory = new Dictionary<UnitType, UnitHistory>();

        /// <summary>
        /// Holds a reference to the <see cref="Empire"/> instance of which
        /// this object holds history.
        /// </summary>
        private readonly Empire empire;

        /// <summary>
        /// Holds the amount of turns the empire has existed.
        /// </summary>
        private int turnsExisted;

        /// <summary>
        /// Occurs whenever a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="EmpireHistory"/> class.
        /// </summary>
        public EmpireHistory(Empire empire)
        {
            // The empire is stored as given; RecordHistory calls into it, so a null empire fails
            // only when a turn is first recorded.
            this.empire = empire;
        }
        
        /// <summary>
        /// Gets the belonging empire.
        /// </summary>
        [Pure]
        public Empire Empire
        {
            get
            {
                return empire;
            }
        }
        
        /// <summary>
        /// Gets the turn the empire has existed.
        /// </summary>
        [Pure]
        public int TurnsExisted
        {
            get
            {
                return turnsExisted;
            }
            
            // The setter raises PropertyChanged, so every turn increment notifies listeners under
            // the name TurnsExisted.
            private set
            {
                turnsExisted = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the history of the empire's military might's status over time.
        /// </summary>
        [Pure]
        public IReadOnlyList<int> MilitaryMightHistory
        {
            get
            {
                return militaryMightHistory;
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values' status over time.
        /// </summary>
        [Pure]
        public IReadOnlyList<SettlementValues> SettlementValuesHistory
        {
            get
            {
                return settlementValuesHistory;
            }
        }

        /// <summary>
        /// Gets the history of the empire's score's status over time.
        /// </summary>
        [Pure]
        public IReadOnlyList<int> ScoreHistory
        {
            get
            {
                return scoreHistory;
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// CultureHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> CultureHistory
        {
            get
            {
                // These projections are lazy; enumerating them later reflects turns recorded after
                // the property was read.
                return settlementValuesHistory.Select(v => v.Culture);
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// ResearchHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> ResearchHistory
        {
            get
            {
                return settlementValuesHistory.Select(v => v.Research);
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// ProductionHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> ProductionHistory
        {
            get
            {
                return settlementValuesHistory.Select(v => v.Production);
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// CommerceHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> CommerceHistory
        {
            get
            {
                return settlementValuesHistory.Select(v => v.Commerce);
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// PopulationGrowthHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> PopulationGrowthHistory
        {
            get
            {
                return settlementValuesHistory.Select(v => v.Population);
            }
        }

        /// <summary>
        /// Gets the history of the empire's settlement values'
        /// HappinessHistory property.
        /// </summary>
        [Pure]
        public IEnumerable<double> HappinessHistory
        {
            get
            {
                return settlementValuesHistory.Select(v => v.Happiness);
            }
        }

        /// <summary>
        /// Gets a enumeration of all the units' histories managed by this empire.
        /// </summary>
        [Pure]
        public IReadOnlyDictionary<UnitType, UnitHistory>
            UnitsHistory
        {
            get
            {
                return unitsHistory;
            }
        }

        /// <summary>
        /// Forces the empire history to record the empire's stats for this turn.
        /// </summary>
        internal void RecordHistory()
        {
            // Each call adds exactly one entry to each of the three lists, which keeps them in
            // step: after 5 calls TurnsExisted is 5 and each list holds 5 values, one per turn.
            TurnsExisted++;

            militaryMightHistory.Add(empire.MilitaryMight());
            settlementValuesHistory.Add(empire.TotalSettlementValues());
            scoreHistory.Add(empire.Score());
        }
        
        /// <summary>
        /// Forces the empire history to record the unit creation.
        /// </summary>
        public void RecordUnitCreated(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Created++;

            // Listeners are told about the whole dictionary, not about the single unit type whose
            // counter changed.
            OnPropertyChanged("UnitsHistory");
        }

        /// <summary>
        /// Forces the empire history to record the unit defeat.
        /// </summary>
        public void RecordUnitDefeated(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Defeated++;

            OnPropertyChanged("UnitsHistory");
        }

        /// <summary>
        /// Forces the empire history to record the unit lost.
        /// </summary>
        public void RecordUnitLost(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Lost++;

            OnPropertyChanged("UnitsHistory");
        }
        
        /// <summary>
        /// Forces the empire history to record the unit added to the zone.
        /// </summary>
        public void RecordUnitAdded(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Added++;

            OnPropertyChanged("UnitsHistory");
        }
        
        /// <summary>
        /// Forces the empire history to record the unit remove from the zone.
        /// </summary>
        public void RecordUnitRemoved(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Removed++;

            OnPropertyChanged("UnitsHistory");
        }

        public void RecordUnitDisbanded(UnitType type)
        {
            Contract.Requires<ArgumentNullException>(type != null);

            GetOrCreateUnitHistory(type).Disbanded++;

            OnPropertyChanged("UnitsHistory");
        }

        /// <summary>
        /// The first event for a unit type creates its entry with all counters at zero, so the
        /// dictionary holds only types that have had at least one event.
        /// </summary>
        UnitHistory GetOrCreateUnitHistory(UnitType type)
        {
            UnitHistory history;
            if (!unitsHistory.TryGetValue(type, out history))
            {
                history = new UnitHistory();

                unitsHistory.Add(type, history);
            }

            return history;
        }

        /// <summary>
        /// Raises the PropertyChangedEvent event.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed.</param>
        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Without subscribers the event is null, and raising it would throw.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region ISerializable, IDeserializable, IHashable, etc...

        /// <summary>
        /// Writes this object into a JSON format.
        /// </summary>
        /// <param name="w">The <see cref="JsonWriter"/> used to write.</param>
        /// <param name="detailLevel">The detail kept while writing this object.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("TurnsExisted");
            w.WriteValue(turnsExisted);

            w.WritePropertyName("Score");
            w.WriteStartArray();
            foreach (int score in scoreHistory)
            {
                w.WriteValue(score);
            }
            w.WriteEndArray();

            w.WritePropertyName("MilitaryMight");
            w.WriteStartArray();
            foreach (int militaryMight in militaryMightHistory)
            {
                w.WriteValue(militaryMight);
            }
            w.WriteEndArray();
            
            w.WritePropertyName("SettlementValues");
            w.WriteStartArray();
            foreach (SettlementValues values in settlementValuesHistory)
            {
                values.Serialize(w, detailLevel);
            }
            w.WriteEndArray();

            w.WritePropertyName("UnitsHistory");
            w.WriteStartObject();
            foreach (var u in unitsHistory)
            {
                // Unit types are keyed by name; Deserialize resolves each key back through
                // NamedResource.Obtain, so a type must keep the same name between save and load.
                w.WritePropertyName(u.Key.Name);
                u.Value.Serialize(w, detailLevel);
            }
            w.WriteEndObject();

            w.WriteEndObject();
        }

        /// <summary>
        /// Initializes the object's values from a JSON token.
        /// </summary>
        /// <param name="root">The root JSON token.</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            // All collections are emptied first, so loading into a used instance replaces its
            // history instead of appending to it.
            militaryMightHistory.Clear();
            settlementValuesHistory.Clear();
            scoreHistory.Clear();
            unitsHistory.Clear();

            // TurnsExisted is written to the field, not the property, so loading raises no
            // PropertyChanged event.
            GameResources.Read(root, "TurnsExisted", out turnsExisted, 0);
            
            // Score, MilitaryMight, SettlementValues and UnitsHistory must be present; only
            // TurnsExisted has a default when its key is missing.
            foreach (int i in root["Score"])
                scoreHistory.Add(i);
            foreach (int i in root["MilitaryMight"])
                militaryMightHistory.Add(i);
            foreach (var settlementValues in root["SettlementValues"])
            {
                // The zero-filled instance is only a target for Deserialize, which sets its values
                // from the token.
                var v = new SettlementValues(0, 0, 0, 0, 0, 0);
                v.Deserialize(settlementValues);
                settlementValuesHistory.Add(v);
            }
            foreach (var pair in (JObject)root["UnitsHistory"])
            {
                // Obtain throws EmpiresException for a name with no loaded unit type, so the
                // matching resources must exist before a save is loaded.
                var type = NamedResource<UnitType>.Obtain(pair.Key);
                var history = new UnitHistory();
                history.Deserialize(pair.Value);
                unitsHistory.Add(type, history);
            }
        }

        /// <summary>
        /// Updates the given hasher with this object's properties.
        /// </summary>
        /// <param name="h">The hasher to be updated.</param>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);
            
            // The hash covers every saved field in a fixed order, so two peers with the same
            // history produce the same digest.
            h.Update(turnsExisted);
            h.UpdateMany(scoreHistory);
            h.UpdateMany(militaryMightHistory);
            h.UpdateMany(settlementValuesHistory);
            // Dictionary order is not fixed, so entries are keyed by unit name, which appears to
            // give every peer the same order.
            h.UpdateMany(unitsHistory, p => p.Key.Name + p.Value, p => p.Key.Name);
        }

        #endregion
    }
}
