namespace Empires.Core
{
    using System;

    /// <summary>
    /// Exception when a <see cref="Tile"/> is not visible to the <see cref="Empire"/> discovering.
    /// </summary>
    [Serializable]
    public sealed class TileNotVisible : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="TileNotVisible"/> class.
        /// </summary>
        /// <param name="tile">The tile.</param>
        public TileNotVisible(Tile tile)
            : base("The tile " + tile + " is not visible.")
        {
        }
    }

    /// <summary>
    /// Exception for when a <see cref="Tile"/> is not discovered by an <see cref="Empire"/>.
    /// </summary>
    [Serializable]
    public sealed class TileNotDiscovered : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="TileNotDiscovered"/> class.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="empire">The empire discovering.</param>
        public TileNotDiscovered(Tile tile, Empire empire)
            : base("The tile " + tile + " has not been discovered by " + empire.Name + ".")
        {
        }
    }

    /// <summary>
    /// Exception when an enemy is on a <see cref="Tile"/>.
    /// </summary>
    [Serializable]
    public sealed class EnemyOnTile : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="EnemyOnTile"/> class.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="empire">The empire that believes the tile has an enemy on it.</param>
        public EnemyOnTile(Tile tile, Empire empire)
            : base("The tile " + tile + " has an enemy of " + empire.Name + " on it.")
        {
        }
    }

    /// <summary>
    /// Exception when <see cref="Empire"/> not allowed on a <see cref="Tile"/>.
    /// </summary>
    [Serializable]
    public sealed class NotAllowedOn : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="NotAllowedOn"/> class.
        /// </summary>
        /// <param name="tile">The tile.</param>
        public NotAllowedOn(Tile tile)
            : base("Not allowed on " + tile + ".")
        {
        }
    }

    /// <summary>
    /// Exception when a <see cref="Tile"/> cannot be travelled on.
    /// </summary>
    [Serializable]
    public sealed class NoTravelableImprovements : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="NoTravelableImprovements"/> class.
        /// </summary>
        /// <param name="current">The current <see cref="Tile"/>.</param>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        public NoTravelableImprovements(Tile current, Tile tile)
            : base("No improvements to travel on between " + current + " and " + tile + ".")
        {
        }
    }

    /// <summary>
    /// Exception when a current <see cref="Tile"/> is not connected to a <see cref="Tile"/> by a river.
    /// </summary>
    [Serializable]
    public sealed class NotConnectedByRiver : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="NotConnectedByRiver"/> class.
        /// </summary>
        /// <param name="current">The current <see cref="Tile"/>.</param>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        public NotConnectedByRiver(Tile current, Tile tile)
            : base("The tiles " + current + " and " + tile + " are not connected by a river.")
        {
        }
    }

    /// <summary>
    /// Exception when a <see cref="Tile"/> is not water, but was expected to be.
    /// </summary>
    [Serializable]
    public sealed class TileNotWater : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="TileNotWater"/> class.
        /// </summary>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        public TileNotWater(Tile tile)
            : base("The tile " + tile + " is not a water tile.")
        {
        }
    }

    /// <summary>
    /// Exception when a <see cref="Tile"/> is not coastal, but was expected to be.
    /// </summary>
    [Serializable]
    public sealed class TileNotCoast : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="TileNotCoast"/> class.
        /// </summary>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        public TileNotCoast(Tile tile)
            : base("The tile " + tile + " is not a coastal tile.")
        {
        }
    }

    /// <summary>
    /// Exception when a <see cref="Tile"/> is not a valid destination.
    /// </summary>
    [Serializable]
    public sealed class InvalidDestination : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidDestination"/> class.
        /// </summary>
        /// <param name="tile">The <see cref="Tile"/>.</param>
        public InvalidDestination(Tile tile)
            : base("Invalid destination (" + tile.Name + "), either not allowed on or through this tile.")
        {
        }
    }

    /// <summary>
    /// Exception when a relationship is request with the current <see cref="Empire"/>.
    /// </summary>
    [Serializable]
    public sealed class CannotHaveRelationsWithSelf : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="CannotHaveRelationsWithSelf"/> class.
        /// </summary>
        /// <param name="empire">The current <see cref="Empire"/>.</param>
        public CannotHaveRelationsWithSelf(Empire empire)
            : base("Cannot have a relationship with yourself (from: " + empire.Name + ").")
        {
        }
    }

    /// <summary>
    /// Exception for when a relationship is requested with an unmet <see cref="Empire"/>.
    /// </summary>
    [Serializable]
    public sealed class CannotHaveRelationsWithUnmet : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="CannotHaveRelationsWithUnmet"/> class.
        /// </summary>
        /// <param name="empire">The current <see cref="Empire"/>.</param>
        /// <param name="with">The previously unmet <see cref="Empire"/>.</param>
        public CannotHaveRelationsWithUnmet(Empire empire, Empire with)
            : base(empire.Name + " cannot have a relationship with an unmet empire.")
        {
            // Kept on the exception so a handler can learn which empire was unmet without parsing
            // the message.
            this.With = with;
        }

        /// <summary>
        /// Gets the unmet <see cref="Empire"/>.
        /// </summary>
        public Empire With { get; private set; }
    }

    /// <summary>
    /// Exception for when an <see cref="Empire"/> does not own a <see cref="Unit"/>.
    /// </summary>
    [Serializable]
    public sealed class DoNotOwnUnit : EmpiresException
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="DoNotOwnUnit"/> class.
        /// </summary>
        /// <param name="empire">The current <see cref="Empire"/>.</param>
        /// <param name="unit">The <see cref="Unit"/> that is not owned.</param>
        public DoNotOwnUnit(Empire empire, Unit unit)
            : base("The empire " + empire.Name + " doesn't own the unit " + unit.Id)
        {
        }
    }
}
