using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;

using Empires.Core.Crypto;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Empires.Utils.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core {
	/// <summary>
	/// Represent an empire.
	/// </summary>
	public sealed class Empire : IDeserializable, ISerializable, IHashable {
		/// <summary>
		/// The name of this empire.
		/// </summary>
		private readonly string name;

		/// <summary>
		/// The team this empire is a member of.
		/// </summary>
		private Team team;

		/// <summary>
		/// The naming style for settlements belonging to this empire.
		/// </summary>
		private readonly SettlementNames settlementNaming;

		/// <summary>
		/// The difficulty level this empire will play on.
		/// </summary>
		private readonly Difficulty difficulty;

		/// <summary>
		/// The set of researched technology.
		/// </summary>
		private readonly HashSet<Technology> researched = new HashSet<Technology>();

		/// <summary>
		/// The notifications received by this empire.
		/// </summary>
		private readonly List<Notification> notifications = new List<Notification>();

		/// <summary>
		/// The resource manager holding resources owned by this empire.
		/// </summary>
		private readonly ResourceManager resourceManager;

		/// <summary>
		/// The empire options.
		/// </summary>
		private readonly EmpireOptions options;

		/// <summary>
		/// The diplomacy manager.
		/// </summary>
		private readonly Diplomacy diplomacy;

		/// <summary>
		/// The trade manager.
		/// </summary>
		private readonly TradeManager tradeManager;

		/// <summary>
		/// The timeline.
		/// </summary>
		private readonly Timeline timeline;

		/// <summary>
		/// The colour of this empire.
		/// </summary>
		private readonly EmpireColour colour;

		/// <summary>
		/// The tiles that are in line of sight.
		/// </summary>
		private readonly HashSet<Tile> los = new HashSet<Tile>();

		/// <summary>
		/// Whatever end turn this empire has requested.
		/// </summary>
		private bool endTurn = false;

		/// <summary>
		/// The research queue.
		/// </summary>
		private readonly ResearchQueue researchQueue;

		/// <summary>
		/// The empire history.
		/// </summary>
		private readonly EmpireHistory history;

		/// <summary>
		/// The tiles that were discovered.
		/// </summary>
		private readonly HashSet<Tile> discovered = new HashSet<Tile>();

		/// <summary>
		/// This state religion.
		/// </summary>
		private Religion stateReligion = null;

		/// <summary>
		/// The traits of this empire.
		/// </summary>
		private readonly Trait[] traits;

		/// <summary>
		/// The turns this empire has been under a strike.
		/// </summary>
		private int turnsInStrike = 0;

		internal Empire(string name, Team team, EmpireColour colour, SettlementNames settlementNaming, Difficulty difficulty, IEnumerable<Trait> traits) {
			// The trait count must match the configured EmpireTraits exactly; any other count
			// throws before any state is set.
			var numberOfTraits = (int) GameResources.Config["EmpireTraits"];
			var numberGiven = traits.Count();
			if (numberGiven != numberOfTraits) {
				throw new EmpiresException("Expected " + numberOfTraits + " traits, obtained " + numberGiven);
			}

			this.name = name;
			this.colour = colour;
			this.settlementNaming = settlementNaming;
			this.difficulty = difficulty;
			resourceManager = new ResourceManager();
			options = new EmpireOptions(this);
			diplomacy = new Diplomacy(this);
			tradeManager = new TradeManager(this);
			timeline = new Timeline(this);
			researchQueue = new ResearchQueue(this);
			history = new EmpireHistory(this);
			this.traits = traits.ToArray();

			this.team = team;
			// The team gets this empire as a member while the constructor is still running, so the
			// team can see it before any other setup of the caller.
			this.team.Add(this);
		}

		/// <summary>
		/// The name of this empire.
		/// </summary>
		[Pure]
		public string Name {
			get {
				return name;
			}
		}

		/// <summary>
		/// Which team this empire belongs to.
		/// </summary>
		public Team Team {
			[Pure]
			get { return team; }
			internal set {
				// The team is changed only when the new team already lists this empire as a
				// member, so the new team must add it first. Any other value is ignored without an
				// error.
				if (value != null && value != team && value.Members.Contains(this)) {
					team = value;
				}
			}
		}

		/// <summary>
		/// The colour of this empire.
		/// </summary>
		[Pure]
		public EmpireColour Colour {
			get {
				return colour;
			}
		}

		/// <summary>
		/// The difficulty level of this empire. Determines which bonuses to give to the AI opponents.
		/// </summary>
		[Pure]
		public Difficulty Difficulty {
			get {
				return difficulty;
			}
		}

		/// <summary>
		/// Whatever the empire ended the turn or not.
		/// </summary>
		public bool EndTurn {
			[Pure]
			get {
				return endTurn;
			}
			set {
				endTurn = value;
				// The handlers run before the game checks whether everyone has ended the turn, so
				// they see the new flag first, and setting it can end the whole turn.
				Manager.Handle("SetEndTurn", new Arg("Empire", this));
				if (Game.CanEndTurn()) {
					Game.EndTurn();
				}
			}
		}

		/// <summary>
		/// The resource manager.
		/// </summary>
		[Pure]
		public ResourceManager ResourceManager {
			get {
				return resourceManager;
			}
		}

		/// <summary>
		/// The empire options.
		/// </summary>
		/// <value>The options.</value>
		[Pure]
		public EmpireOptions Options {
			get {
				return options;
			}
		}

		/// <summary>
		/// The diplomacy.
		/// </summary>
		/// <value>The diplomacy.</value>
		[Pure]
		public Diplomacy Diplomacy {
			get {
				return diplomacy;
			}
		}

		/// <summary>
		/// The timeline.
		/// </summary>
		/// <value>The timeline.</value>
		[Pure]
		public Timeline Timeline {
			get {
				return timeline;
			}
		}

		/// <summary>
		/// The research queue.
		/// </summary>
		[Pure]
		public ResearchQueue ResearchQueue {
			get {
				return researchQueue;
			}
		}

		/// <summary>
		/// The empire history.
		/// </summary>
		[Pure]
		public EmpireHistory History {
			get {
				return history;
			}
		}

		/// <summary>
		/// The technologies already researched by this empire.
		/// </summary>
		[Pure]
		public IEnumerable<Technology> Researched {
			get {
				return researched;
			}
		}

		/// <summary>
		/// Answer whatever this empire has already researched the given technology.
		/// </summary>
		/// <param name="tech">The technology in question</param>
		[Pure]
		public bool HasResearched(Technology tech) {
			Contract.Requires<ArgumentNullException>(tech != null, "tech");

			return researched.Contains(tech);
		}

		/// <summary>
		/// Answer whatever this empire has already researched the given technologies.
		/// </summary>
		/// <param name="tech">The technology in question</param>
		[Pure]
		public bool HasResearched(IEnumerable<Technology> tech) {
			Contract.Requires<ArgumentNullException>(tech != null, "tech");

			// This is true when the given set is empty.
			return tech.Except(researched).None();
		}

		/// <summary>
		/// Answer whatever this empire has already researched the given tech requirement tree.
		/// </summary>
		/// <param name="techreq">The technologies in question</param>
		[Pure]
		public bool HasResearched(TechnologyReqTree techreq) {
			Contract.Requires<ArgumentNullException>(techreq != null, "techreq");

			return techreq.Evaluate(this);
		}

		/// <summary>
		/// Set the given technology as researched by this empire.
		/// </summary>
		/// <returns>Whatever the operation was successful.</returns>
		/// <param name="tech">The technology in question.</param>
		public bool SetResearched(Technology tech) {
			Contract.Requires<ArgumentNullException>(tech != null, "tech");

			var success = researched.Add(tech);
			if (success) {
				Manager.Handle("SetResearched", new Arg("Empire", this), new Arg("Technology", tech));
			}
			return success;
		}

		/// <summary>
		/// Compute the amount of technology points available for this empire.
		/// </summary>
		/// <returns>The technology points available.</returns>
		[Pure]
		public double TechnologyPointsAvailable() {
			var tradeConfig = (double) GameResources.Config["ResearchPactPercentage"];
			var tradePartners = Diplomacy.Research.Accepted().ToArray();
			double points = 0;

			foreach (Settlement settlement in Game.Universe.Worlds.SelectMany(world => world.Settlements)) {
				if (settlement.Owner == this) {
					points += settlement.Values.Research;
				} else if (tradePartners.Contains(settlement.Owner)) {
					// Partner research counts at the ResearchPactPercentage rate. For example, 10
					// research at 0.5 adds 5.
					points += settlement.Values.Research * tradeConfig;
				}
			}

			return points;
		}

		/// <summary>
		/// Notify this empire by creating a new notification, coming from this application, with the given message.
		/// </summary>
		/// <returns>What the notification posted, or null if it failed.</returns>
		/// <param name="name">The name of the notification.</param>
		/// <param name="message">The message.</param>
		/// <param name="details">Extra details.</param>
		public Notification Notify(string name, string message, IReadOnlyDictionary<string, string> details) {
			Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(name), "name");
			Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(message), "message");
			Contract.Requires<ArgumentNullException>(details != null, "details");

			var note = new Notification(Game.TurnCount, name, message, details);
			notifications.Add(note);
			Manager.Handle("NotificationReceived", new Arg("Empire", this), new Arg("Notification", note));
			// A handler for NotificationReceived may remove the notification again; in that case
			// this returns null.
			return notifications.Contains(note) ? note : null;
		}

		/// <summary>
		/// Dismiss the given notification.
		/// </summary>
		/// <param name="notification">The notification to dismiss.</param>
		public void Dismiss(Notification notification) {
			Contract.Requires<ArgumentNullException>(notification != null, "notification");

			if (notifications.Remove(notification)) {
				Manager.Handle("NotificationDismissed", new Arg("Empire", this), new Arg("Notification", notification));
			} else {
				// Dismissing a notification that isn't in this empire's list throws, and no event
				// is raised.
				throw new EmpiresException("Notification doesn't belong to this empire: " + name + ".");
			}
		}

		/// <summary>
		/// The notifications this empire received from the game engine.
		/// </summary>
		/// <value>The notifications.</value>
		public IReadOnlyList<Notification> Notifications {
			get {
				return notifications;
			}
		}

		/// <summary>
		/// Whatever this empire can trade with others.
		/// </summary>
		[Pure]
		public bool CanTrade() {
			return researched.Any(tech => tech.EnablesTrade);
		}

		/// <summary>
		/// The settlements owned by this empire.
		/// </summary>
		[Pure]
		public IEnumerable<Settlement> OwnedSettlements {
			get {
				return Game.Universe.Worlds.SelectMany(world => world.Settlements).Where(settlement => settlement.Owner == this);
			}
		}

		/// <summary>
		/// Answer whatever the empire can build a settlement on the given tile.
		/// </summary>
		/// <param name="tile">The tile to check for.</param>
		[Pure]
		public bool CanBuildSettlementOn(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			OnLandform allows = new OnLandform();
			foreach (var pair in GameResources.SettlementBuildOnDetails) {
				if (HasResearched(pair.Key)) {
					// The landform permissions from every researched technology are combined, so
					// researching more can only allow more landforms.
					allows |= pair.Value;
				}
			}

			return allows.Allowed(tile);
		}

		/// <summary>
		/// Answer the total population this empire has on all its settlements.
		/// </summary>
		[Pure]
		public int Population {
			get {
				return OwnedSettlements.Aggregate(0, (current, settlement) => current + settlement.Population);
			}
		}

		/// <summary>
		/// Answer all tiles this emprire can build a settlement on at the given world.
		/// </summary>
		[Pure]
		public IEnumerable<Tile> TilesCanBuildSettlementOn(World world) {
			// OwnedTiles comes from los, so only tiles that are currently visible are offered.
			return OwnedTiles.Where(world.CanCreateSettlement);
		}

		/// <summary>
		/// Answer the recommended tiles to build a settlement on at the given world, according to this empire.
		/// </summary>
		/// <param name="world">The world.</param>
		[Pure]
		public IEnumerable<Tile> RecommendedBuildSettlementOn(World world) {
			Contract.Requires<ArgumentNullException>(world != null, "world null");

			var radius = (int) GameResources.Config["CityRadius"];
			var tiles = TilesCanBuildSettlementOn(world).ToArray();
			var rank = new Dictionary<Tile, double>();
			foreach (var tile in tiles) {
				double val = 0;
				foreach (var surrounding in tile.SurroundingTiles(radius)) {
					// The score adds up the values of all tiles around the candidate, a fixed
					// bonus for tiles with a resource, a coast or a river, and a tenth of the
					// defence value.
					if (surrounding.Resource != null) val += 15;
					val += surrounding.Values.Commerce;
					val += surrounding.Values.Happiness;
					val += surrounding.Values.Population;
					val += surrounding.Values.Production;
				}
				if (tile.Coast != null) val += 20;
				if (tile.IsOnRiver()) val += 15;
				val += tile.DefenceValue() / 10d;
				rank.Add(tile, val);
			}
			// Sorted highest rank first.
			Array.Sort(tiles, (tile1, tile2) => rank[tile2].CompareTo(rank[tile1]));
			return tiles;
		}

		/// <summary>
		/// Answer the settlement values by this empire, computed by adding all its settlements values.
		/// </summary>
		[Pure]
		public SettlementValues TotalSettlementValues() {
			var values = new SettlementValues(0d, 0d, 0d, 0d, 0d, 0d);
			foreach (var settlement in OwnedSettlements) {
				values += settlement.Values;
			}

			return values;
		}

		/// <summary>
		/// Get the next name this empire will try to use when creating a settlement.
		/// </summary>
		[Pure]
		public string NextSettlementName() {
			var results = settlementNaming.Names.ToArray();
			var name = Array.Find(results, candidate => !Settlement.NameInUse(candidate));
			// Once every base name is taken, each pass adds NewPrefix again in front of every
			// candidate, so the names keep getting longer until one is free.
			while (name == null) {
				for (int i = 0; i != results.Length; i++) {
					results[i] = settlementNaming.NewPrefix + ' ' + results[i];
				}
				name = Array.Find(results, candidate => !Settlement.NameInUse(candidate));
			}
			return name;
		}

		/// <summary>
		/// The trading manager this empire will use.
		/// </summary>
		/// <value>The trade manager.</value>
		public TradeManager TradeManager {
			get {
				return tradeManager;
			}
		}

		/// <summary>
		/// Answer the units owned by this empire which can be promoted.
		/// </summary>
		[Pure]
		public IEnumerable<Unit> UnitsCanBePromoted() {
			return OwnedUnits.Where((unit) => unit.CanPromote());
		}

		/// <summary>
		/// Answer the units owned by this empire which can be upgraded.
		/// </summary>
		[Pure]
		public IEnumerable<Unit> UnitsCanBeUpgraded() {
			return OwnedUnits.Where((unit) => unit.CanUpgrade());
		}

		/// <summary>
		/// The units owned by this empire.
		/// </summary>
		[Pure]
		public IEnumerable<Unit> OwnedUnits {
			get {
				return Game.Universe.Worlds.SelectMany(world => world.Units).Where(unit => unit.Owner == this);
			}
		}

		[Pure]
		public IEnumerable<UnitGroup> OwnedUnitGroups {
			get {
				return Game.Universe.Worlds.SelectMany(world => world.UnitGroups).Where(unit => unit.Owner == this);
			}
		}

		/// <summary>
		/// Answer whatever the given tile has units of this empire.
		/// </summary>
		/// <param name="tile">The tile to check for.</param>
		[Pure]
		public bool HasUnitsOn(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			return tile.UnitsOn.Any(unit => unit.Owner == this);
		}

		/// <summary>
		/// Disband the given unit.
		/// </summary>
		/// <param name="unit">The unit to disband.</param>
		public void DisbandUnit(Unit unit) {
            Contract.Requires<ArgumentNullException>(unit != null, "unit");

            if (unit.Owner != this) {
                throw new DoNotOwnUnit(this, unit);
            }

            Manager.Handle("DisbandUnit", new Arg("Unit", unit));
            unit.World.RemoveUnit(unit);
        }

        /// <summary>
		/// The tiles this empire has discovered.
		/// </summary>
		[Pure]
		public IEnumerable<Tile> Discovered {
			get {
				return discovered;
			}
		}

		/// <summary>
		/// The tiles this empire can see.
		/// </summary>
		[Pure]
		public IEnumerable<Tile> Visible {
			get {
				return los;
			}
		}

		/// <summary>
		/// The tiles owned by this empire.
		/// </summary>
		[Pure]
		public IEnumerable<Tile> OwnedTiles {
			get {
				// Only tiles in line of sight are counted, so owned tiles that can't be seen right
				// now are left out.
				return los.Where((tile) => tile.Owner == this);
			}
		}

		/// <summary>
		/// Can this empire see the given tile?
		/// </summary>
		/// <param name="tile">The tile in question.</param>
		[Pure]
		public bool CanSee(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			return los.Contains(tile);
		}

		/// <summary>
		/// Has this empire discovered the given tile?
		/// </summary>
		/// <param name="tile">The tile in question.</param>
		[Pure]
		public bool HasDiscovered(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			return discovered.Contains(tile);
		}

        /// <summary>
        /// Answer whatever this empire has discovered any tile of the given column.
        /// </summary>
        /// <param name="world">The world the column is at.</param>
        /// <param name="column">The column to check, a number from 1 to worldMap.Width.</param>
        [Pure]
        public bool HasDiscoveredColumn(World world, int column) {
            Contract.Requires<ArgumentNullException>(world != null);
            Contract.Requires<ArgumentOutOfRangeException>(column > 0);

            var worldMap = world.WorldMap;

            // Columns are 1-based. A column past Width answers false and doesn't throw.
            if (column > worldMap.Width || column <= 0) {
                return false;
            }

            var startIdx = column - 1;
            // The tiles are stored row by row, so a column's tiles are Width apart. For example,
            // with Width 10, Height 3 and column 2, the indexes checked are 1, 11 and 21.
            var endIdx = (worldMap.Height - 1) * worldMap.Width + column;
            
            for (var i = startIdx; i <= endIdx; i += worldMap.Width) {
                if (HasDiscovered(worldMap.Tiles[i])) {
                    return true;
                }        
            }
            return false;
        }

        /// <summary>
        /// Answer whatever this empire has discovered any tile of the given row.
        /// </summary>
        /// <param name="world">The world the row is at.</param>
        /// <param name="row">The row to check, a number from 1 to worldMap.Height.</param>
        [Pure]
        public bool HasDiscoveredRow(World world, string row)
        {
            Contract.Requires<ArgumentNullException>(world != null, "world");
            Contract.Requires<ArgumentNullException>(world.WorldMap != null, "world.WorldMap");
            Contract.Requires<ArgumentNullException>(!String.IsNullOrEmpty(row), "row");

            var worldMap = world.WorldMap;
            var intRow = Util.AlphaToInt(row);

            // Rows out of range answer false and don't throw.
            if (intRow > worldMap.Height || intRow <= 0) {
                return false;
            }

            // The row is given as letters and turned into a 1-based number. For example, with
            // Width 10 and row number 3, the indexes checked are 20 to 29.
            var startIdx = (intRow - 1) * worldMap.Width;
            var endIdx = startIdx + worldMap.Width;

            for (var i = startIdx; i < endIdx; i++) {
                if (HasDiscovered(worldMap.Tiles[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Answer all empires whose territory can also be seen.
        /// </summary>
        [Pure]
		public IEnumerable<Empire> TerritoryCanSee() {
			return Diplomacy.LOS.Accepted().Concat(new [] { this });
		}

		/// <summary>
		/// Mark this tile as discovered by this empire.
		/// </summary>
		/// <param name="tile">The tile to discover.</param>
		/// <returns><c>true</c> if the tile wasn't discovered and now is, <c>false</c> otherwise.</returns>
		public bool DiscoverTile(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			var success = discovered.Add(tile);
			if (success) {
				Manager.Handle("DiscoverTile", new Arg("Empire", this), new Arg("Tile", tile));
			}
			return success;
		}

		/// <summary>
		/// Mark the given tile as undiscovered.
		/// </summary>
		/// <returns><c>true</c>, whatever the tile was already discovered, <c>false</c> otherwise.</returns>
		/// <param name="tile">The tile.</param>
		public bool UndiscoverTile(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			var success = discovered.Remove(tile);
			if (success) {
				Manager.Handle("UndiscoverTile", new Arg("Empire", this), new Arg("Tile", tile));
			}
			return success;
		}

		/// <summary>
		/// Conquer the given tile.
		/// </summary>
		/// <returns><c>true</c>, if the tile wasn't owned by this empire and now it does, <c>false</c> otherwise.</returns>
		/// <param name="tile">The tile to conquer.</param>
		public bool ConquerTile(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			// A tile is conquered only when it isn't already ours, we have units on it, and it is
			// either unowned or owned by an enemy.
			var success = tile.Owner != this && HasUnitsOn(tile) && (tile.Owner == null || Diplomacy.Enemies().Contains(tile.Owner));
			if (success) {
				tile.Owner = this;
				Manager.Handle("ConquerTile", new Arg("Empire", this), new Arg("Tile", tile));
			}
			return success;
		}

		/// <summary>
		/// Abandon the given tile.
		/// </summary>
		/// <returns><c>true</c>, if the tile was owned by this empire and now it doesn't, <c>false</c> otherwise.</returns>
		/// <param name="tile">The tile to abandon.</param>
		public bool AbandonTile(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			var success = tile.Owner == this;
			if (success) {
				tile.Owner = null;
				Manager.Handle("AbandonTile", new Arg("Empire", this), new Arg("Tile", tile));
			}
			return success;
		}

		/// <summary>
		/// Answer whatever this empire this enemy units on the given tile.
		/// </summary>
		/// <param name="tile">The tile in question</param>
		[Pure]
		public bool? IsEnemyOn(Tile tile) {
			Contract.Requires<ArgumentNullException>(tile != null, "tile");

			// Null means unknown: the tile isn't visible to this empire.
			if (!CanSee(tile)) {
				return null;
			}

			var enemies = new HashSet<Empire>(Diplomacy.Enemies());
			return enemies.Any() ? tile.UnitsOn.Any(unit => enemies.Contains(unit.Owner)) : false;
		}

		/// <summary>
		/// Answer whatever this empire this enemy units on the given tiles.
		/// </summary>
		/// <param name="tiles">The tiles in question</param>
		[Pure]
		public bool? IsEnemyOn(IEnumerable<Tile> tiles) {
			Contract.Requires<ArgumentNullException>(tiles != null, "tiles");
			Contract.Requires<ArgumentNullException>(Contract.ForAll(tiles, tile => tile != null), "tiles");

			// Returns true as soon as any visible tile has an enemy. Otherwise it returns null if
			// any tile couldn't be seen, and false if all tiles were seen and none had an enemy.
			bool? current = false;
			foreach (var tile in tiles) {
				var result = IsEnemyOn(tile);
				if (!result.HasValue) {
					current = null;
					continue;
				} else if (result.Value) {
					return true;
				}
			}
			return current;
		}

		/// <summary>
		/// Answer whatever enemy borders are allowed in friendly territory and can pass through.
		/// </summary>
		[Pure]
		public IEnumerable<Empire> FriendlyBordersAllowedThrough() {
			// A null entry stands for unowned territory, which can always be crossed.
			return Diplomacy.Border.Accepted().Concat(new [] { null, this });
		}

		/// <summary>
		/// Answer whatever enemy borders are allowed in enemy territory and can pass through.
		/// </summary>
		[Pure]
		public IEnumerable<Empire> AllBordersAllowedThrough() {
			return FriendlyBordersAllowedThrough().Concat(Diplomacy.Enemies());
		}
		
		/// <summary>
		/// Answer the military might of this empire.
		/// <remarks>
		/// This value is computed through the sum of the unit strengths (+1 for each promotion), the
		/// sum of the building strengths and the sum of the technology military strengths.
		/// </remarks>
		/// </summary>
		[Pure]
		public int MilitaryMight() {
			int might = 0;
			might += PerceivedUnitMilitaryMight(OwnedUnits);

			foreach (var settlement in OwnedSettlements) {
				foreach (var building in settlement.Buildings) {
					might += building.MilitaryStrength;
				}
			}

			foreach (var tile in OwnedTiles) {
				foreach (var improvement in tile.Improvements) {
					might += improvement.MilitaryStrength;
				}
			}

			foreach (var tech in Researched) {
				might += tech.MilitaryStrength;
			}

			return might;
		}

		/// <summary>
		/// Answer the military might this empire estimates another empire has.
		/// <remarks>
		/// It drops the list of technologies another empire might have if this empire can't trade with the other at the moment.
		/// </remarks>
		/// </summary>
		[Pure]
		public int PerceivedMilitaryMight(Empire other) {
			int might = 0;

			// Only the other empire's units, settlements and improvements inside this empire's
			// line of sight are counted.
			var units = other.OwnedUnits.Where((unit) => los.Contains(unit.Location));
			might += PerceivedUnitMilitaryMight(units);

			var settlements = other.OwnedSettlements.Where((settlement) => los.Contains(settlement.Location));
			foreach (var settlement in settlements) {
				foreach (var building in settlement.Buildings) {
					might += building.MilitaryStrength;
				}
			}

			var tiles = other.OwnedTiles.Where((tile) => los.Contains(tile));
			foreach (var tile in tiles) {
				foreach (var improvement in tile.Improvements) {
					might += improvement.MilitaryStrength;
				}
			}

			// The other empire's technologies count only when both empires can trade.
			if (CanTrade() && other.CanTrade()) {
				foreach (var tech in other.Researched) {
					might += tech.MilitaryStrength;
				}
			}

			return might;
		}

		/// <summary>
		/// Calculates the military might.
		/// </summary>
		/// <returns>The military might.</returns>
		/// <param name="units">Units.</param>
		[Pure]
		static int PerceivedUnitMilitaryMight(IEnumerable<Unit> units) {
			double mightUnit = 0; 
			int mightPromo = 0;

			foreach (var unit in units) {
				mightUnit += unit.Strength;
                mightPromo += unit.Promotions.Count;
			}

			// Strength is added up as a double and cut down to an integer once, and then one point
			// is added per promotion. For example, strengths of 1.5 and 1.5 plus 2 promotions give
			// 5.
			return (int)mightUnit + mightPromo;
		}

		/// <summary>
		/// Answer the score this empire has.
		/// <remarks>
		/// In experimental development.
		/// </remarks>
		/// </summary>
		[Pure]
		public int Score() {
			return 0;
		}

		/// <summary>
		/// Update the line of sight.
		/// </summary>
		public void UpdateLOS() {
			// The line of sight is rebuilt from nothing, so tiles that are no longer seen drop
			// out.
			los.Clear();
			var settlementViz = (int) GameResources.Config["SettlementVisibility"];
			var tileViz = (int) GameResources.Config["TileVisibility"];
			var empires = new HashSet<Empire>(Diplomacy.LOS.Accepted());

			var ExtraViz = new HashSet<Tile>();

			foreach (var world in Game.Universe.Worlds) {
				foreach (var settlement in world.Settlements) {
					if (settlement.Owner == this || empires.Contains(settlement.Owner)) {
						settlement.Location.ForEachSurroundingTiles((t) => los.Add(t), settlementViz);
						// A source whose range already covers the range of its own tile is
						// recorded, so its tile is not spread again in the pass over territory.
						if (settlementViz >= tileViz) {
							ExtraViz.Add(settlement.Location);
						}
					}
				}

				foreach (var grouped in world.Units) {
					// Units in a group are skipped here; their group provides their sight in the
					// next loop.
					if (grouped.IsGrouped) {
						continue;
					}

					if (grouped.Owner == this || empires.Contains(grouped.Owner)) {
						var unitViz = grouped.VisibleDistance();
						grouped.Location.ForEachSurroundingTiles((t) => los.Add(t), unitViz);
						if (unitViz >= tileViz) {
							ExtraViz.Add(grouped.Location);
						}
					}
				}

				foreach (var group in world.UnitGroups) {
					if (group.Owner == this || empires.Contains(group.Owner)) {
						var groupViz = group.VisibleDistance();
						group.Location.ForEachSurroundingTiles((t) => los.Add(t), groupViz);
						if (groupViz >= tileViz) {
							ExtraViz.Add(group.Location);
						}
					}
				}

				foreach (var tile in world.WorldMap.Tiles) {
					if (tile.Owner != null && !ExtraViz.Contains(tile)) {
						if (tile.Owner == this || empires.Contains(tile.Owner)) {
							tile.ForEachSurroundingTiles((t) => los.Add(t), tileViz);
						}
					}
				}
			}

			Manager.Handle("LOSUpdated", new Arg("Empire", this));
		}

		/// <summary>
		/// Update the line of sight for all empires in the <see cref="TerritoryCanSee"/> collection.
		/// <remarks>
		/// This is done in parallel.
		/// </remarks>
		/// </summary>
		public void UpdatePactLOS() {
			// Each empire rebuilds only its own los set, but the runs happen at the same time on
			// different threads.
			Parallel.ForEach(TerritoryCanSee(),
				(empire) => empire.UpdateLOS()
			);
		}

		/// <summary>
		/// Enter a strike.
		/// </summary>
		[Pure]
		public void EnterStrike() {
			// This sets the counter to 1 again even when the empire is already in a strike.
			turnsInStrike = 1;
			Manager.Handle("EnteringStrike", new Arg("Empire", this));
        }

		/// <summary>
		/// The turns this empire has being under a strike.
		/// </summary>
		[Pure]
		public int TurnsInStrike {
			get {
				return turnsInStrike;
			}
		}

		/// <summary>
		/// Whatever this empire is under a strike.
		/// </summary>
		[Pure]
		public bool IsInStrike {
			get {
				return turnsInStrike > 0;
			}
		}

		/// <summary>
		/// Handles what should be done when it's the end turn in a strike.
		/// </summary>
		internal void HandleStrikeEndTurn() {
			// Strike penalties start only from the second turn: EnterStrike sets the counter to 1,
			// so the first strike turn removes nothing.
			if (TurnsInStrike > 1) {
				// We do it like this because we calculate what we should do (in the order specified in the LINQ expression).
				var evict = new Queue<Unit>(OwnedUnits.OrderByDescending((unit) => unit.Type.MaintenanceCost.Values.Sum()).Skip(Difficulty.MaintenanceFreeUnits));

				// We do it in a queue because it may have never stopping loops (disbanding units) otherwise.
				while (evict.Any()) {
					var unit = evict.Dequeue();
					unit.World.RemoveUnit(unit);
					// Income is checked again after each removal, and the strike ends as soon as
					// the empire earns money, so only as many units are removed as needed.
					if (IsEarningMoney()) {
						// If every unit in the queue is removed and the empire still isn't
						// earning, turnsInStrike is left as it is and the strike continues into
						// the next turn.
						turnsInStrike = 0;
						Manager.Handle("LeavingStrike", new Arg("Empire", this));
						return;
					}
				}
			}
		}

		/// <summary>
		/// Answer the amount of tiles that are not influenced by a settlement of this empire.
		/// </summary>
		[Pure]
		public int TilesNotUnderSettlementInfluence() {
			var surroundingTiles = Tile.NumberOfSurroundingTiles((int)GameResources.Config["CityRadius"]);

            // Every settlement is taken to cover a full radius of tiles, so overlapping or partly
            // unowned areas can make the result negative.
            return OwnedTiles.Count() - OwnedSettlements.Count() * surroundingTiles;
        }

		/// <summary>
		/// Answer whatever this empire is gaining income or not.
		/// <remarks>
		/// We don't say this empire is making money because this empire might have reserve to it through resources, aka: production.
		/// </remarks>
		/// </summary>
		[Pure]
		public bool IsEarningMoney() {
			var resource = NamedResource<Resource>.Obtain("Money");
			int income = SettlementIncome() + TradeRouteIncome();
			// The Money entry must be present in both maintenance dictionaries.
			int maintenance = UnitMaintenance()[resource] + BuildingMaintenance()[resource] + this.SettlementMaintenance();
			return income > maintenance;
		}

		/// <summary>
		/// Answer whatever this empire would be gaining income or not.
		/// </summary>
		/// <param name="settlementCount">The amount of settlements to estimate.</param>
		[Pure]
		public bool WouldEarnMoney(int settlementCount) {
			Contract.Requires<ArgumentOutOfRangeException>(settlementCount >= 0);

			var resource = NamedResource<Resource>.Obtain("Money");
			int income = SettlementIncome() + TradeRouteIncome();
			int maintenance = UnitMaintenance()[resource] + BuildingMaintenance()[resource] + SettlementMaintenance(settlementCount);
			return income > maintenance;
		}

		/// <summary>
		/// Answers the total amount of trade points generated by this empire's settlements.
		/// </summary>
		[Pure]
		public int SettlementIncome() {
			double income = 0;
			foreach (var settlement in OwnedSettlements) {
				income += settlement.Values.Commerce;
			}
			return (int)Math.Floor(income);
		}

		/// <summary>
		/// Answers the total amount of trade points generated by routes initiated by this empire.
		/// </summary>
		[Pure]
		public int TradeRouteIncome() {
			int amount = 0;
			foreach (var settlement in OwnedSettlements) {
				foreach (var kvp in settlement.TradeRoutes) {
					amount += kvp.Value;
				}
			}
			return amount;
		}

		/// <summary>
		/// Answer the total maintenance cost of all units owned by this empire.
		/// </summary>
		[Pure]
		public ResourceDictionary UnitMaintenance() {
			var costs = new ResourceManager();
			// The most expensive units are the free ones, because the skip comes after sorting by
			// cost highest first.
			foreach (var unit in OwnedUnits.OrderByDescending((unit) => unit.Type.MaintenanceCost.Values.Sum()).Skip(Difficulty.MaintenanceFreeUnits)) {
				costs.Add(unit.Type.MaintenanceCost);
			}
			return (ResourceDictionary) costs.Amount();
		}

		/// <summary>
		/// Answer the total maintenance cost of all buildings owned by this empire.
		/// </summary>
		[Pure]
		public ResourceDictionary BuildingMaintenance() {
			var costs = new ResourceManager();
			foreach (var settlement in OwnedSettlements) {
				foreach (var building in settlement.Buildings) {
					costs.Add(building.MaintenanceCost);
				}
			}
			return (ResourceDictionary) costs.Amount();
		}

		/// <summary>
		/// Answer the settlement upkeep according to the amount of settlements given.
		/// </summary>
		/// <param name="count">The amount of settlements the empire would have.</param>
		[Pure]
		public static int SettlementMaintenance(int count) {
			Contract.Requires<ArgumentOutOfRangeException>(count >= 0);

			var baseCost = (int)GameResources.Config["BaseSettlementMaintenance"];

			// Upkeep grows with the square of the count. For example, a base of 2 and 3
			// settlements gives 2*3*3 = 18.
			return Math.Max(0, baseCost * count * count);
		}

		/// <summary>
		/// Answer the settlement upkeep empire applies to itself.
		/// </summary>
		[Pure]
		public int SettlementMaintenance() {
			return Empire.SettlementMaintenance(OwnedSettlements.Count());
		}

		/// <summary>
		/// The state religion of this empire.
		/// </summary>
		/// <value>The state religion.</value>
		public Religion StateReligion {
			[Pure]
			get {
				return stateReligion;
			}
			set {
				if (stateReligion != value) {
					var oldReligion = stateReligion;
					stateReligion = value;
					Manager.Handle("ChangeReligion", new Arg("Empire", this), new Arg("OldReligion", oldReligion), new Arg("NewReligion", stateReligion));
				}
			}
		}

		/// <summary>
		/// The traits of this empire.
		/// </summary>
		/// <value>The traits.</value>
		[Pure]
		public IReadOnlyList<Trait> Traits {
			get {
				return traits;
			}
		}

		/// <summary>
		/// Deserialize this empire from a Json object.
		/// </summary>
		/// <param name="root">The object to deserialize from.</param>
		public void Deserialize(JToken root) {
			Contract.Requires<ArgumentNullException>(root != null);

			// The collections are cleared first, so a load replaces the current state rather than
			// adding to it.
			researched.Clear();
			discovered.Clear();
			los.Clear();
			notifications.Clear();

			// Line of sight isn't read back, so UpdateLOS has to run after loading.
			GameResources.Read(root, "EndTurn", out endTurn, false);
			GameResources.Read(root, "TurnsInStrike", out turnsInStrike, 0);
			GameResources.Read(root, "StateReligion", out stateReligion);

			IReadOnlyList<Technology> Researched;
			GameResources.Read(root, "Researched", out Researched);
			researched.UnionWith(Researched);

			// Discovered, Notifications and the sub-objects must all be present in the JSON.
			foreach (var tilename in root["Discovered"]) {
				discovered.Add(Game.Universe.GetTile((string)tilename));
			}

			resourceManager.Deserialize(root["Resources"]);
			researchQueue.Deserialize(root["ResearchQueue"]);
			options.Deserialize(root["Options"]);
			timeline.Deserialize(root["Timeline"]);
			diplomacy.Deserialize(root["Diplomacy"]);
			tradeManager.Deserialize(root["Trade"]);
			history.Deserialize(root["History"]);

			foreach (var notificationToken in root["Notifications"]) {
				var turn = (int) notificationToken["Turn"];
				var name = (string) notificationToken["Name"];
				var message = (string) notificationToken["Message"];
				var details = new Dictionary<string, string>();
				foreach (var property in ((JObject) notificationToken["Details"]).Properties()) {
					details.Add(property.Name, (string) property.Value);
				}

				notifications.Add(new Notification(turn, name, message, details));
			}
		}

		/// <summary>
		/// Serialize this empire to a Json object.
		/// </summary>
		/// <param name="w">The writer to serialize to.</param>
		/// <param name="detailLevel">The level of detail to use on serialization.</param>
		public void Serialize(JsonWriter w, SerializeLevel detailLevel) {
			Contract.Requires<ArgumentNullException>(w != null);

			w.WriteStartObject();
			w.WritePropertyName("Name"); w.WriteValue(name);
			w.WritePropertyName("Team"); w.WriteValue(team.Id);
			w.WritePropertyName("Colour"); w.WriteValue(colour.Name);
			w.WritePropertyName("SettlementNaming"); w.WriteValue(settlementNaming.Name);
			w.WritePropertyName("Difficulty"); w.WriteValue(difficulty.Name);

			w.WritePropertyName("EndTurn"); w.WriteValue(endTurn);
			w.WritePropertyName("TurnsInStrike"); w.WriteValue(turnsInStrike);
			if (stateReligion != null) {
				w.WritePropertyName("StateReligion"); w.WriteValue(stateReligion.Name);
			}

			w.WritePropertyName("Traits");
			w.WriteStartArray();
			foreach (var trait in traits) {
				w.WriteValue(trait.Name);
			}
			w.WriteEndArray();

			w.WritePropertyName("Researched");
			w.WriteStartArray();
			foreach (var tech in researched) {
				w.WriteValue(tech.Name);
			}
			w.WriteEndArray();

			if (detailLevel == SerializeLevel.Detailed) {
				w.WritePropertyName("LineOfSight");
				w.WriteStartArray();
				foreach (var tile in los) {
					w.WriteValue(tile.CompleteName);
				}
				w.WriteEndArray();
			}

			w.WritePropertyName("Discovered");
			w.WriteStartArray();
			foreach (var tile in discovered) {
				w.WriteValue(tile.CompleteName);
			}
			w.WriteEndArray();

			w.WritePropertyName("Notifications");
			w.WriteStartArray();
			foreach (var note in notifications) {
				note.Serialize(w, detailLevel);
			}
			w.WriteEndArray();

			w.WritePropertyName("History");
			history.Serialize(w, detailLevel);

			w.WritePropertyName("Options");
			options.Serialize(w, detailLevel);

			w.WritePropertyName("Timeline");
			timeline.Serialize(w, detailLevel);

			w.WritePropertyName("Resources");
			resourceManager.Serialize(w, detailLevel);

			w.WritePropertyName("Diplomacy");
			diplomacy.Serialize(w, detailLevel);

			w.WritePropertyName("ResearchQueue");
			researchQueue.Serialize(w, detailLevel);

			w.WritePropertyName("Trade");
			tradeManager.Serialize(w, detailLevel);

			w.WriteEndObject();
		}

		/// <summary>
		/// Update the specified hash with this object.
		/// </summary>
		/// <param name="h">The hash to update.</param>
		public void Hash(Hasher h) {
			Contract.Requires<ArgumentNullException>(h != null);

			h.Update(name);
			h.Update(team.Id);
			h.Update(settlementNaming.Name);
			h.Update(difficulty.Level);

			h.Update(endTurn);
			h.Update(turnsInStrike);
			// The sets are hashed through a key so the result doesn't depend on the order of the
			// HashSet.
			h.UpdateMany(researched, t => t.Name, t => t.Name);
			h.UpdateMany(notifications);
			h.Update(resourceManager);
			h.Update(options);
			h.Update(diplomacy);
			h.Update(tradeManager);
			h.Update(timeline);
			h.Update(colour.Name);
			h.Update(researchQueue);
			h.Update(history);
			h.UpdateMany(los, t => t.Index, t => t.Index);
			h.UpdateMany(discovered, t => t.Index, t => t.Index);

			// The religion is left out when none is set, so an empire with no religion hashes
			// differently from one that has one.
			if (stateReligion != null) {
				h.Update(stateReligion.Name);
			}

			h.UpdateMany(traits, t => t.Name, t => t.Name);
		}
	}
}
