/*
 * Converts event arguments between game objects and JSON for the network, in both directions,
 * through one shared table of per-type converters. Writing emits each argument as a small object
 * whose single property name is the full .NET type name of the value and whose value is a compact
 * token such as an id, a name or a tile's complete name. Reading looks that type name up in the
 * same table and turns the token back into an object, through Game.Universe or a type's Obtain
 * method, while holding the game read lock. A type must be listed in the table to be sent or
 * received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core;
using Empires.Core.Event;
using Empires.Core.Locking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Diagnostics.Contracts.Contract;

namespace Empires.Networking
{
    public static class NetworkConversion
    {
        /// <summary>
        /// Pairs a type with its reader (JSON token to object) and its writer (object to plain
        /// token).
        /// </summary>
        struct CI
        {
            public CI(Type type, Func<JToken, object> to, Func<object, object> from) : this()
            {
                Type = type;
                To = to;
                From = from;
            }

            public Type Type { get; private set; }
            public Func<JToken, object> To { get; private set; }
            public Func<object, object> From { get; private set; }
        }

        /// <summary>
        /// Each lookup takes the first entry for a type, so any later duplicate would be ignored.
        /// Entries that resolve through Game.Universe depend on current game state: a Settlement is
        /// written as its location's complete name and read back as that tile's Settlement.
        /// </summary>
        private static readonly CI[] Conversion = new[]
        {
            new CI(typeof(Unit), t => Game.Universe.GetUnit((int)t), o => ((Unit)o).Id),
            new CI(typeof(UnitGroup), t => Game.Universe.GetUnitGroup((int)t), o => ((UnitGroup)o).Id),
            new CI(typeof(Empire), t => Game.Universe.GetEmpire((string)t), o => ((Empire)o).Name),
            new CI(typeof(Tile), t => Game.Universe.GetTile((string)t), o => ((Tile)o).CompleteName),
            new CI(typeof(EmpireOptions), t => Game.Universe.GetEmpire((string)t).Options, o => ((EmpireOptions)o).Empire.Name),
            new CI(typeof(Settlement), t => Game.Universe.GetTile((string)t).Settlement, o => ((Settlement)o).Location.CompleteName),
            new CI(typeof(ImprovementQueue), t => Game.Universe.GetTile((string)t).ImprovementQueue, o => ((ImprovementQueue)o).Tile.CompleteName),
            new CI(typeof(ResearchQueue), t => Game.Universe.GetEmpire((string)t).ResearchQueue, o => ((ResearchQueue)o).Owner.Name),
            new CI(typeof(UnitQueue), t => Game.Universe.GetTile((string)t).Settlement.UnitQueue, o => ((UnitQueue)o).Settlement.Location.CompleteName),
            new CI(typeof(BuildingQueue), t => Game.Universe.GetTile((string)t).Settlement.BuildingQueue, o => ((BuildingQueue)o).Settlement.Location.CompleteName),
            new CI(typeof(Improvement), t => Improvement.Obtain((string)t), o => ((Improvement)o).Name),
            new CI(typeof(Building), t => Building.Obtain((string)t), o => ((Building)o).Name),
            new CI(typeof(UnitType), t => UnitType.Obtain((string)t), o => ((UnitType)o).Name),
            new CI(typeof(UnitClass), t => UnitClass.Obtain((string)t), o => ((UnitClass)o).Name),
            new CI(typeof(UnitPromotion), t => UnitPromotion.Obtain((string)t), o => ((UnitPromotion)o).Name),
            new CI(typeof(Technology), t => Technology.Obtain((string)t), o => ((Technology)o).Name),
            new CI(typeof(UnitMission), t => UnitMission.Obtain((string)t), o => ((UnitMission)o).Name),
            new CI(typeof(Relation), t => Relation.Obtain((string)t), o => ((Relation)o).Name),
            new CI(typeof(Resource), t => Resource.Obtain((string)t), o => ((Resource)o).Name),
            new CI(typeof(Landscape), t => Landscape.Obtain((string)t), o => ((Landscape)o).Name),
            new CI(typeof(Relief), t => Relief.Obtain((string)t), o => ((Relief)o).Name),
            new CI(typeof(Flora), t => Flora.Obtain((string)t), o => ((Flora)o).Name),
            new CI(typeof(Coast), t => Coast.Obtain((string)t), o => ((Coast)o).Name),
            new CI(typeof(EmpireColour), t => EmpireColour.Obtain((string)t), o => ((EmpireColour)o).Name),

            new CI(typeof(bool), t => (bool)t, o => (bool)o),
            new CI(typeof(int), t => (int)t, o => (int)o),
            new CI(typeof(double), t => (double)t, o => (double)o),
            new CI(typeof(string), t => (string)t, o => (string)o),
        };

        /// <summary>
        /// Keyed by Type.FullName, which is the label ObjectToValue writes, so a written argument's
        /// label finds the same entry on read; an int argument is labelled "System.Int32".
        /// </summary>
        private static readonly ILookup<string, CI> ConversionNameLookup = Conversion.ToLookup(c => c.Type.FullName);
        /// <summary>
        /// Matched by exact runtime type, so a value whose runtime type is a subclass of a listed
        /// type finds no entry.
        /// </summary>
        private static readonly ILookup<Type, CI> ConversionTypeLookup = Conversion.ToLookup(c => c.Type);

        [Pure]
        public static void ConvertFromEventArgs(
            JsonWriter w,
            string name,
            IEnumerable<Arg> dict)
        {
            Requires<ArgumentNullException>(w != null);
            Requires<ArgumentNullException>(name != null);
            Requires<ArgumentNullException>(dict != null);

            // Produces {name: {argName: {typeFullName: token}, ...}}.
            w.WriteStartObject();
            w.WritePropertyName(name);
            w.WriteStartObject();

            foreach (var a in dict)
            {
                string type;
                dynamic value;

                ObjectToValue(a.Value, out type, out value);

                w.WritePropertyName(a.Name);
                w.WriteStartObject();
                w.WritePropertyName(type);
                // value is dynamic, so the WriteValue overload is chosen at runtime from the
                // token's actual type (int, string, bool or double).
                w.WriteValue(value);
                w.WriteEndObject();
            }

            w.WriteEndObject();
            w.WriteEndObject();
        }

        [Pure]
        public static ArgDictionary ConvertToEventArgs(JObject root)
        {
            Requires<ArgumentNullException>(root != null);

            // root is read with the shape of the inner argument map written above, each property
            // holding a one-property {type: token} object.
            return new ArgDictionary(
                root.Properties().Select(p =>
                {
                    var name = p.Name;
                    // Only the first property is used; this line sits outside the try, so its
                    // exceptions reach the caller without the EmpiresException wrapper.
                    var val = p.Value.ToObject<JObject>().Properties().First();
                    var type = val.Name;
                    var value = val.Value;

                    try
                    {
                        // The dynamic cast makes the Arg constructor overload be chosen from the
                        // converted value's runtime type.
                        return new Arg(name, (dynamic)ValueToObject(type, value));
                    }
                    catch (Exception e)
                    {
                        // Includes the whole root JSON in the message for context.
                        throw new EmpiresException("Failed to convert argument " + name + " in event " + root, e);
                    }
                })
                .ToArray());
        }

        [Pure]
        private static object ValueToObject(string type, JToken value)
        {
            // An unknown key gives an empty sequence rather than throwing, which the Any check
            // relies on.
            var candidates = ConversionNameLookup[type];
            if (candidates.Any())
            {
                var candidate = candidates.First();
                try
                {
                    // Resolution reads shared game state, so it runs under the game read lock,
                    // which the using block disposes on exit.
                    using (var lockManager = new LockManager(GameLock.Lock))
                    {
                        lockManager.EnterReadLock();
                        return candidate.To(value);
                    }
                }
                catch (Exception e)
                {
                    // Wraps converter failures, such as a token that cannot be cast to int or
                    // string.
                    throw new EmpiresException("Failed to convert " + value + " of type " + type, e);
                }
            }
            throw new EmpiresException("Unknown type of `" + type + "' with value `" + value + "'.");
        }

        [Pure]
        private static void ObjectToValue(object obj, out string type, out object value)
        {
            var candidates = ConversionTypeLookup[obj.GetType()];
            if (candidates.Any())
            {
                var candidate = candidates.First();
                type = candidate.Type.FullName;
                value = candidate.From(obj);
            }
            else
            {
                throw new EmpiresException("Unknown type with value `" + obj + "'.");
            }
        }
    }
}
