/*
 * Describes a specialist type loaded from JSON: the settlement values and percentage values it
 * contributes, the technology requirement that gates it, and a DefaultCanEnlist count. LoadAll
 * reads a top-level JSON array and adds one Specialist per element to the items collection from
 * NamedResource, and string names convert to instances through Obtain.
 */
using System.Diagnostics.Contracts;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class Specialist : NamedResource<Specialist>
    {
        [Pure]
        public static implicit operator Specialist(string name) => Obtain(name);

        [Pure]
        public override string Name => name;

        [Pure]
        public PredicatedSettlementValues Values => values;

        [Pure]
        public PredicatedSettlementValues PercentageValues => percentageValues;

        [Pure]
        public TechnologyReqTree RequiredTechnology => requiredTechnology;

        [Pure]
        public int DefaultCanEnlist => defaultCanEnlist;

        private readonly string name;
        /// <summary>
        /// GameResources.Read receives these existing instances rather than returning new ones, so
        /// anything it does not set keeps these starting values: all zeros and a requirement tree
        /// in its always-true state.
        /// </summary>
        private readonly PredicatedSettlementValues values = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        private readonly PredicatedSettlementValues percentageValues = new PredicatedSettlementValues(0, 0, 0, 0, 0, 0);
        private readonly TechnologyReqTree requiredTechnology = new TechnologyReqTree();
        private readonly int defaultCanEnlist;

        private Specialist(JToken child)
        {
            name = (string) child["Name"];
            if (name == null)
                throw new EmpiresException("A Specialist must have a name");
            GameResources.Read(child, "Values", values);
            GameResources.Read(child, "PercentageValues", percentageValues);
            GameResources.Read(child, "RequiredTechnology", requiredTechnology);
            GameResources.Read(child, "DefaultCanEnlist", out defaultCanEnlist, 0);
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                var arrayJson = JArray.Load(reader);
                foreach (var child in arrayJson)
                    items.Add(new Specialist(child));
            }
        }
    }
}
