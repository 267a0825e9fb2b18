using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
    /// <summary>
    /// A part of a tile's land read from Landform.json: its name and the values it adds to the
    /// tile.
    /// </summary>
    public abstract class Landform<T> : NamedResource<T> where T : Landform<T>
    {
        private readonly string name;
        private readonly TileValues values = new TileValues(0, 0, 0, 0);

        protected Landform(JToken child)
        {
            name = (string)child["Name"];
            if (name == null)
                throw new EmpiresException("A " + typeof(T).Name + " must have a name");
            GameResources.Read(child, "Values", values);
        }

        [Pure]
        public override string Name => name;

        [Pure]
        public TileValues Values => values;
    }

    /// <summary>
    /// The ground of a tile, read from the "Landscapes" array of Landform.json. Every tile has
    /// one; "Ocean" is the default.
    /// </summary>
    public sealed class Landscape : Landform<Landscape>
    {
        private readonly bool isWater;
        private readonly bool isFreshWater;
        private readonly double movementCost;

        private Landscape(JToken child) : base(child)
        {
            GameResources.Read(child, "IsWater", out isWater, false);
            GameResources.Read(child, "IsFreshWater", out isFreshWater, false);
            GameResources.Read(child, "MovementCost", out movementCost, 1);
        }

        internal static void LoadAll(JToken array) => items.AddRange(array.Select(child => new Landscape(child)));

        [Pure]
        public bool IsWater => isWater;

        /// <summary>Fresh water irrigates the land tiles around it.</summary>
        [Pure]
        public bool IsFreshWater => isFreshWater;

        [Pure]
        public double MovementCost => movementCost;
    }

    /// <summary>
    /// The lie of a tile's land (flat, hills, mountains), read from the "Reliefs" array of
    /// Landform.json. A tile may have none.
    /// </summary>
    public sealed class Relief : Landform<Relief>
    {
        private readonly int defence;
        private readonly double movementCost;

        private Relief(JToken child) : base(child)
        {
            GameResources.Read(child, "Defence", out defence, 0);
            GameResources.Read(child, "MovementCost", out movementCost, 0);
        }

        internal static void LoadAll(JToken array) => items.AddRange(array.Select(child => new Relief(child)));

        [Pure]
        public int Defence => defence;

        /// <summary>Added to the landscape's cost for the units whose class pays it.</summary>
        [Pure]
        public double MovementCost => movementCost;
    }

    /// <summary>
    /// What grows on a tile (forest, jungle, reef), read from the "Floras" array of
    /// Landform.json. A tile may have none.
    /// </summary>
    public sealed class Flora : Landform<Flora>
    {
        private readonly int defence;
        private readonly double movementCost;
        private readonly bool inWater;

        private Flora(JToken child) : base(child)
        {
            GameResources.Read(child, "Defence", out defence, 0);
            GameResources.Read(child, "MovementCost", out movementCost, 0);
            GameResources.Read(child, "InWater", out inWater, false);
        }

        internal static void LoadAll(JToken array) => items.AddRange(array.Select(child => new Flora(child)));

        [Pure]
        public int Defence => defence;

        /// <summary>Added to the landscape's cost for the units whose class pays it.</summary>
        [Pure]
        public double MovementCost => movementCost;

        /// <summary>True for a flora that grows on water tiles rather than on land.</summary>
        [Pure]
        public bool InWater => inWater;
    }

    /// <summary>
    /// The shore of a land tile next to water, read from the "Coasts" array of Landform.json. Its
    /// name lists the sides and corners that border water, as Tile.UpdateCoast builds it: edges
    /// from Bottom, Left, Top, Right, then corners from BL, TL, TR, BR, separated by spaces.
    /// </summary>
    public sealed class Coast : Landform<Coast>
    {
        private readonly string[] bordersWaterOn;

        private Coast(JToken child) : base(child)
        {
            bordersWaterOn = Name.Split(' ');
        }

        internal static void LoadAll(JToken array) => items.AddRange(array.Select(child => new Coast(child)));

        /// <summary>The parts of the name: each side or corner that borders water.</summary>
        [Pure]
        public IEnumerable<string> BordersWaterOn => bordersWaterOn;
    }
}
