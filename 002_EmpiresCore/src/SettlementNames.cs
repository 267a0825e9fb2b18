/*
 * Holds one settlement naming scheme read from JSON: a required name, an optional prefix for new
 * settlements and a list of names. LoadAll reads a file whose top level is a JSON array and adds
 * one scheme per element to the items collection from NamedResource. The implicit string
 * conversion hands the name to Obtain.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    public sealed class SettlementNames : NamedResource<SettlementNames>
    {
        [Pure]
        public static implicit operator SettlementNames(string name) => Obtain(name);

        [Pure]
        public override string Name => name;

        [Pure]
        public string NewPrefix => newPrefix;

        [Pure]
        public IReadOnlyList<string> Names => names;

        private readonly string name;
        private readonly string newPrefix;
        private readonly string[] names;

        private SettlementNames(JToken child)
        {
            // Casting a missing Name property yields null, which the next check turns into an
            // EmpiresException; NewPrefix has no such check and may stay null.
            name = (string) child["Name"];
            if (name == null)
                throw new EmpiresException("A Settlement Naming scheme must have a name");
            newPrefix = (string) child["NewPrefix"];
            names = child["Names"].Values<string>().ToArray();
        }

        internal static void LoadAll(string location)
        {
            using (var file = File.OpenText(location))
            using (var reader = new JsonTextReader(file))
            {
                var arrayJson = JArray.Load(reader);
                foreach (var child in arrayJson)
                    items.Add(new SettlementNames(child));
            }
        }
    }
}
