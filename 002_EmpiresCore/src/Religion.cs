/*
 * Holds a religion's identity, a unique name and a founding empire fixed at construction, plus
 * freely settable traits, and carries them through JSON and a deterministic hash. The constructor
 * rejects any name already used in Game.Universe.Religions. Serialize writes every field, but
 * Deserialize restores only the description and the five enum traits, so name and founder must
 * come from the constructor before loading. Hash feeds the same fields in a fixed order, with
 * enums as their integer values.
 */
using System;
using System.Diagnostics.Contracts;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// A Religion, which may be present throughout the galaxy.
    /// The name is defined to uniquely identify a religion, as classification is not reliable.
    /// </summary>
    public sealed class Religion : IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Every enum member's position is its integer value in Hash, so reordering or inserting
        /// members changes the hash of existing religions.
        /// </summary>
        public enum FocusType
        {
            Economic, Technological, Cultural, Productive, Populative
        }
        public enum DiplomaticType
        {
            Peaceful, Neutral, Aggressive
        }
        public enum Nature
        {
            Stable, Chaotic
        }
        public enum DeityType
        {
            Monotheistic, Polytheistic
        }

        #region Constructors
        /// <summary>
        /// The uniqueness check compares names with ordinal, case-sensitive string equality, so
        /// "Sol" and "sol" may coexist. This constructor only reads Game.Universe.Religions; it
        /// does not add the new religion to it.
        /// </summary>
        public Religion(string name, Empire founder)
        {
            // An empty name fails here too, still reported as ArgumentNullException.
            Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name), "name");
            Contract.Requires<ArgumentNullException>(founder != null, "founder");
            foreach (Religion religion in Game.Universe.Religions)
            {
                if (religion.Name == name)
                {
                    // Throwing before any field is set means no half-built religion escapes.
                    throw new EmpiresException("A religion must have a unique name, " + name + " is not unique.");
                }
            }
            this.name = name;
            this.founder = founder;
        }
        #endregion Constructors

        #region Properties (Public, Readonly)

        /// <summary>
        /// The defining property of religions, as it is a unique identifier.
        /// </summary>
        [Pure]
        public string Name
        {
            get { return this.name; }
        }

        [Pure]
        public Empire Founder
        {
            get { return this.founder; }
        }

        #endregion Properties (Public, Readonly)

        #region Properties (Public, Mutable)

        public string Description
        {
            [Pure]
            get { return this.description; }
            set { this.description = value; }
        }

        public DiplomaticType Diplomacy
        {
            [Pure]
            get { return this.diplomacy; }
            set { this.diplomacy = value; }
        }

        public FocusType MajorFocus
        {
            [Pure]
            get { return this.majorFocus; }
            set { this.majorFocus = value; }
        }

        public FocusType MinorFocus
        {
            [Pure]
            get { return this.minorFocus; }
            set { this.minorFocus = value; }
        }

        public Nature Type
        {
            [Pure]
            get { return this.type; }
            set { this.type = value; }
        }

        public DeityType Classification
        {
            [Pure]
            get { return this.classification; }
            set { this.classification = value; }
        }
        #endregion Properties (Public, Mutable)

        #region Methods
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w");
            w.WriteStartObject();

            w.WritePropertyName("Name");
            w.WriteValue(this.Name);

            w.WritePropertyName("Founder");
            // Only the founder's name is stored. Deserialize does not read it back, so it serves
            // readers of the JSON.
            w.WriteValue(this.Founder.Name);

            w.WritePropertyName("Description");
            w.WriteValue(this.Description);

            w.WritePropertyName("Diplomacy");
            // Enums go out as member names rather than numbers, e.g. DiplomaticType.Aggressive
            // becomes "Aggressive".
            w.WriteValue(this.Diplomacy.ToString());

            w.WritePropertyName("MajorFocus");
            w.WriteValue(this.MajorFocus.ToString());

            w.WritePropertyName("MinorFocus");
            w.WriteValue(this.MinorFocus.ToString());

            w.WritePropertyName("Type");
            w.WriteValue(this.Type.ToString());

            w.WritePropertyName("Classification");
            w.WriteValue(this.Classification.ToString());

            w.WriteEndObject();
        }

        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, "root");

            // With Newtonsoft, a missing "Description" key yields a null token, and casting that
            // to string gives null.
            this.description = (string)root["Description"];
            // The last argument is the default handed to the reader. It matches each enum's first
            // member, the same value a never-set field holds.
            GameResources.ReadEnum(root, "Diplomacy", out this.diplomacy, DiplomaticType.Peaceful);
            GameResources.ReadEnum(root, "MajorFocus", out this.majorFocus, FocusType.Economic);
            GameResources.ReadEnum(root, "MinorFocus", out this.minorFocus, FocusType.Economic);
            GameResources.ReadEnum(root, "Type", out this.type, Nature.Stable);
            GameResources.ReadEnum(root, "Classification", out this.classification, DeityType.Monotheistic);
        }

        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null, "h");
            // Field order here must stay identical on every machine that compares hashes; swapping
            // two Update calls changes the result.
            h.Update(this.name);
            h.Update(this.founder.Name);
            h.Update(this.description);
            // Casting to int hashes the position, e.g. Neutral feeds 1 and Aggressive feeds 2.
            h.Update((int)this.diplomacy);
            h.Update((int)this.majorFocus);
            h.Update((int)this.minorFocus);
            h.Update((int)this.type);
            h.Update((int)this.classification);
        }
        #endregion Methods

        #region Private Member Details
        private readonly string name;
        private readonly Empire founder;
        /// <summary>
        /// Until set or loaded, the description is null and the enums hold value 0: Peaceful,
        /// Economic, Stable and Monotheistic.
        /// </summary>
        private string description;
        private DiplomaticType diplomacy;
        private FocusType majorFocus;
        private FocusType minorFocus;
        private Nature type;
        private DeityType classification;
        #endregion Private Member Details
    }
}
