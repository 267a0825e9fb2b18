namespace Empires.Core
{
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics.Contracts;

    /// <summary>
    /// A tile that can be traded.
    /// </summary>
    [Pure]
    public sealed class TileTradeItem : ITradeItem
    {
        /// <summary>
        /// Initializes a new TileTradeItem.
        /// </summary>
        /// <param name="tile">The tile being traded.</param>
        public TileTradeItem(Tile tile)
        {
            // A null tile is refused here, because every other member reads the tile without a
            // check.
            Contract.Requires<ArgumentNullException>(tile != null, "tile");
            
            this.tile = tile;
        }

        /// <summary>
        /// Deserializes a tile trade item from a JSON object.
        /// </summary>
        /// <param name="root">The JSON object.</param>
        public TileTradeItem(JToken root)
        {
            // The token is the tile's CompleteName string written by Serialize, not a JSON object.
            tile = Game.Universe.GetTile((string)root);
        }

        #region ITradeItem Members

        /// <summary>
        /// Determines whether it is possible for <paramref name="from"/> to perform
        /// this item as part of a trade with <paramref name="to"/>.
        /// </summary>
        /// <param name="from">The empire that this trade item is coming from.</param>
        /// <param name="to">The empire that this trade is being issued to.</param>
        /// <returns>
        /// <c>true</c> if it is possible, <c>false</c> if it is not.
        /// </returns>
        public bool CanPerform(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // Only the current owner can give a tile away. What the receiving empire holds has no
            // bearing on whether the tile can be traded.
            return tile.Owner == from;
        }

        /// <summary>
        /// Performs the trade item.
        /// </summary>
        /// <param name="from">The empire the trade item originated from.</param>
        /// <param name="to">The empire the trade item is being delivered to.</param>
        public void Perform(Empire from, Empire to)
        {
            Contract.Requires<ArgumentNullException>(from != null, "from");
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // Ownership moves straight to the receiver. Whether the sender still owns the tile is
            // checked by CanPerform when the item is added and again when the trade is accepted.
            tile.Owner = to;
        }

        /// <summary>
        /// Determine whether this trade item is the same as another trade item.
        /// </summary>
        /// <param name="item">The item that this item may be the same as.</param>
        /// <returns>true if the items are the same, false if they are not.</returns>
        public bool SameAs(ITradeItem item)
        {
            var i = item as TileTradeItem;
            // Tiles are compared by reference, so two items for the same tile count as duplicates.
            return i != null && i.tile == tile;
        }

        /// <summary>
        /// Returns the string representation of this trade item.
        /// </summary>
        /// <returns>the string representation of this trade item</returns>
        public override string ToString()
        {
            return "TileTradeItem {" + tile.Name + "}";
        }

        #endregion

        #region ISerializable Members

        /// <summary>
        /// Serializes this object.
        /// </summary>
        /// <param name="w">The JSON writer.</param>
        /// <param name="detailLevel">The level of detail to serialize at.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("Type");
            w.WriteValue(GetType().FullName);

            w.WritePropertyName("Value");
            // The tile is saved by CompleteName but hashed by Index, so both must stay stable for
            // a saved trade to load and hash the same.
            w.WriteValue(tile.CompleteName);

            w.WriteEndObject();
        }

        #endregion

        #region IHashable Members

        /// <summary>
        /// Updates <paramref name="h"/> with the hash of this object's 
        /// current state.
        /// </summary>
        /// <param name="h">The hasher.</param>
        public void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            h.Update(tile.Index);
        }

        #endregion Fields

        readonly Tile tile;
    }
}
