namespace Empires.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Contracts;
    using System.Linq;
    using Empires.Core.Crypto;
    using Empires.Core.Serialization;
    using Empires.Utils.Collections;
    using Empires.Utils.Numeric;
    using Microsoft.Scripting.Hosting;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Represent a city owned by a civilisation.
    /// </summary>
    public sealed class Settlement : IDeserializable, ISerializable, IHashable
    {
        #region Fields
        /// <summary>
        /// The working focus weight modifier.
        /// </summary>
        private const double WeightModifier = 9;

        /// <summary>
        /// The tile the city is built on.
        /// </summary>
        private readonly Tile location;

        /// <summary>
        /// The name of the settlement.
        /// </summary>
        private string name;

        /// <summary>
        /// The working focus.
        /// </summary>
        private WorkingFocus focus;

        /// <summary>
        /// The list of worked tiles.
        /// </summary>
        private readonly List<Tile> working = new List<Tile>();

        /// <summary>
        /// The number of specialists.
        /// </summary>
        private readonly SpecialistCount enlisted = new SpecialistCount();

        /// <summary>
        /// The list of forced worked tiles.
        /// </summary>
        private readonly List<Tile> workingOverride = new List<Tile>();

        /// <summary>
        /// The number of forced specialists.
        /// </summary>
        private readonly SpecialistCount enlistedOverride = new SpecialistCount();

        /// <summary>
        /// The city population.
        /// </summary>
        private int population;

        /// <summary>
        /// The population growth points.
        /// </summary>
        private double populationGrowth;

        /// <summary>
        /// The cultural output.
        /// </summary>
        private double culture;

        /// <summary>
        /// The settlement values.
        /// </summary>
        private SettlementValues values = new SettlementValues(0, 0, 0, 0, 0, 0);

        /// <summary>
        /// The defence value.
        /// </summary>
        /// <remarks>
        /// Buildings and location provide the defence value. The defence value will replenish over time as well.
        /// </remarks>
        private int defenceValue;

        /// <summary>
        /// The building queue.
        /// </summary>
        private readonly BuildingQueue buildingQueue;

        /// <summary>
        /// The unit queue.
        /// </summary>
        private readonly UnitQueue unitQueue;

        /// <summary>
        /// The building slider.
        /// </summary>
        /// <remarks>
        /// This represents the percentage of [Production] that goes towards Building. The remaining value
        /// is spent on Units.
        /// </remarks>
        private int buildingSlider = 50;

        /// <summary>
        /// The unit slider.
        /// </summary>
        /// <remarks>
        /// This represents the percentage of [Production] that goes towards Units. The remaining value
        /// is spent on Building.
        /// </remarks>
        private int unitSlider = 50;

        /// <summary>
        /// Trade route related data.
        /// </summary>
        private readonly Dictionary<Settlement, int> tradeRouteDetails = new Dictionary<Settlement, int>();
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="Settlement"/> class.
        /// </summary>
        /// <param name="tile">Tile.</param>
        public Settlement(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, nameof(tile));

            location = tile;
            buildingQueue = new BuildingQueue(this);
            unitQueue = new UnitQueue(this);
            // An unboxing cast, so the config value must be stored as an int.
            population = (int)GameResources.Config["InitialPopulation"];
            focus = WorkingFocus.Production;
            // The constructor sets defence to the full maximum, based on any buildings the world
            // already lists for this city.
            defenceValue = MaximumDefenceValue();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the location of the settlement.
        /// </summary>
        /// <value>The location.</value>
        [Pure]
        public Tile Location
            => location;

        /// <summary>
        /// Gets the owner of the settlement.
        /// </summary>
        /// <value>The owner.</value>
        [Pure]
        public Empire Owner
            => location.Owner;

        /// <summary>
        /// Gets the map the settlement is on.
        /// </summary>
        /// <value>The map.</value>
        [Pure]
        public WorldMap WorldMap
            => location.WorldMap;

        /// <summary>
        /// Gets the world the settlement is on.
        /// </summary>
        /// <value>The world.</value>
        [Pure]
        public World World
            => location.World;

        /// <summary>
        /// Gets the values provided by the settlement.
        /// </summary>
        /// <value>Values.</value>
        [Pure]
        public SettlementValues Values
            => values;

        /// <summary>
        /// Gets or sets the name of the settlement.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            [Pure]
            get
            {
                return name;
            }
            set
            {
                Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(value), nameof(value));

                // The uniqueness check only looks at this settlement's own world. The static
                // NameInUse looks across every world.
                if (World.SettlementNameInUse(value))
                {
                    throw new EmpiresException("The settlement name " + value + " is already in use.");
                }

                string old = name;
                name = value;

                Event.Manager.Handle(
                    "SettlementRenamed",
                    new Event.Arg("Settlement", this),
                    new Event.Arg("OldName", old));
            }
        }

        /// <summary>
        /// Returns true if there is at least one building in the settlement.
        /// </summary>
        /// <returns>True if there is at least one building in the settlement.</returns>
        [Pure]
        public bool HasBuildings()
            => Buildings.Any();

        /// <summary>
        /// Gets the buildings in the settlement.
        /// </summary>
        /// <remarks>Ordered in order added.</remarks>
        /// <value>The buildings.</value>
        [Pure]
        public IEnumerable<Building> Buildings
            => World.Buildings.GetValues(this);

        /// <summary>
        /// Gets the population.
        /// </summary>
        /// <value>The population.</value>
        [Pure]
        public int Population
            => population;

        /// <summary>
        /// Gets the population growth.
        /// </summary>
        /// <value>The population growth.</value>
        [Pure]
        public double PopulationGrowth
            => populationGrowth;

        /// <summary>
        /// Gets the population growth needed for the next turn.
        /// </summary>
        /// <value>The population growth needed.</value>
        [Pure]
        public double PopulationGrowthNeeded
            => Game.Speed.SettlementGrowthRequirement(Population);

        /// <summary>
        /// Gets the number of points the settlement used last turn.
        /// </summary>
        /// <value>The population growth requirement used last turn.</value>
        [Pure]
        public double PopulationGrowthUsed
            => Game.Speed.SettlementGrowthRequirement(Population - 1);

        /// <summary>
        /// Handles processing the growth or decline of this settlement.
        /// </summary>
        internal void PopulationGrowthEndTurn()
        {
            // The growth used by the current size is subtracted every turn. The city grows only
            // when the remaining pool exceeds the requirement for the next size. A deficit sets
            // the pool to zero and removes one population.
            populationGrowth += values.Population;
            populationGrowth -= PopulationGrowthUsed;
            double needed = PopulationGrowthNeeded;
            // The comparison is strict, so a pool exactly equal to the requirement neither grows
            // nor shrinks.
            if (populationGrowth > needed)
            {
                populationGrowth -= needed;
                population++;

                Event.Manager.Handle("PopulationGrowth", new Event.Arg("Settlement", this));
            }
            else if (populationGrowth < 0)
            {
                populationGrowth = 0;
                population--;

                Event.Manager.Handle("PopulationLost", new Event.Arg("Settlement", this));
            }
        }

        /// <summary>
        /// Returns the <see cref="FocusValue"/> of a tile.
        /// </summary>
        /// <remarks>
        /// The [Weight modifier] is *9* for all focuses. The Focus Value is usually based on:
        ///
        /// [Population] * [Weight Modifier] + [Commerce] * [Weight Modifier] +
        /// [Happiness] * [Weight Modifier] + [Production] * [Weight Modifier]
        /// </remarks>
        /// <param name="tile">Tile.</param>
        /// <returns>The focus value.</returns>
        [Pure]
        public double FocusValue(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, nameof(tile));
            
            // The base score is the sum of all four tile yields. Only the focused yield is then
            // weighted by WeightModifier. For example, yields of Commerce 1, Happiness 0,
            // Population 2 and Production 3 under Production focus give 6 + 3*9 = 33.
            double value = tile.Values.Commerce + tile.Values.Happiness + tile.Values.Population + tile.Values.Production;
            switch (focus)
            {
                case WorkingFocus.Population:
                // Tiles have no research yield, so Research focus scores tiles by Population. In
                // the same way, Culture focus scores tiles by Happiness.
                case WorkingFocus.Research:
                    value += tile.Values.Population * WeightModifier;
                    break;
                case WorkingFocus.Commerce:
                    value += tile.Values.Commerce * WeightModifier;
                    break;
                case WorkingFocus.Happiness:
                case WorkingFocus.Culture:
                    value += tile.Values.Happiness * WeightModifier;
                    break;
                case WorkingFocus.Production:
                    value += tile.Values.Production * WeightModifier;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Returns the <see cref="FocusValue"/> of a specialist.
        /// </summary>
        /// <remarks>
        /// This is an extension of the tile focus value <see cref="FocusValue(Tile)"/>.
        /// </remarks>
        /// <param name="specialist">Specialist.</param>
        /// <returns>The focus value.</returns>
        [Pure]
        public double FocusValue(Specialist specialist)
        {
            Contract.Requires<ArgumentNullException>(specialist != null, nameof(specialist));
            
            // The specialist score also counts Culture and Research, so a specialist can outscore
            // a tile that has the same four shared yields.
            double value = specialist.Values.Commerce + specialist.Values.Happiness + specialist.Values.Population + specialist.Values.Production + specialist.Values.Culture + specialist.Values.Research;
            switch (focus)
            {
                case WorkingFocus.Research:
                    value += specialist.Values.Research * WeightModifier;
                    break;
                case WorkingFocus.Population:
                    value += specialist.Values.Population * WeightModifier;
                    break;
                case WorkingFocus.Commerce:
                    value += specialist.Values.Commerce * WeightModifier;
                    break;
                case WorkingFocus.Culture:
                    value += specialist.Values.Culture * WeightModifier;
                    break;
                case WorkingFocus.Happiness:
                    value += specialist.Values.Happiness * WeightModifier;
                    break;
                case WorkingFocus.Production:
                    value += specialist.Values.Production * WeightModifier;
                    break;
            }

            return value;
        }

        /// <summary>
        /// Gets or sets the focus.
        /// </summary>
        /// <value>The focus.</value>
        public WorkingFocus Focus
        {
            [Pure]
            get
            {
                return focus;
            }

            set
            {
                if (value != focus)
                {
                    WorkingFocus old = focus;
                    focus = value;

                    Event.Manager.Handle(
                        "SettlementFocusChanged",
                        new Event.Arg("OldFocus", old),
                        new Event.Arg("NewFocus", value),
                        new Event.Arg("Settlement", this));
                }
            }
        }

        /// <summary>
        /// Gets the tiles the settlement is working.
        /// </summary>
        /// <value>The working tiles.</value>
        [Pure]
        public IReadOnlyList<Tile> Working
            => working;

        /// <summary>
        /// Gets the specialists the city has enlisted.
        /// </summary>
        /// <value>The enlisted specialists.</value>
        [Pure]
        public IReadOnlyDictionary<Specialist, int> Enlisted
        { get => enlisted; }

        /// <summary>
        /// Gets the list of tiles the settlement is focused on.
        /// </summary>
        /// <value>The list of tiles.</value>
        [Pure]
        public IReadOnlyList<Tile> WorkingOverride
            => workingOverride;

        /// <summary>
        /// Gets the specialists the city in focused on.
        /// </summary>
        /// <value>The enlisted specialists.</value>
        [Pure]
        public IReadOnlyDictionary<Specialist, int> EnlistedOverride
            => enlistedOverride;

        /// <summary>
        /// Gets the permanent enlisted specialists from buildings.
        /// </summary>
        /// <value>Permanent enlisted specialists.</value>
        [Pure]
        public SpecialistCount PermanentEnlisted
        {
            get
            {
                SpecialistCount p = new SpecialistCount();
                foreach (var building in Buildings)
                {
                    foreach (var specialist in building.PermanentSpecialists)
                    {
                        if (Owner.HasResearched(specialist.Key.RequiredTechnology))
                        {
                            p.ModifyNumberEnlisted(specialist.Key, specialist.Value);
                        }
                    }
                }

                return p;
            }
        }
        #endregion

        #region Core Methods
        /// <summary>
        /// Checks if this instance can add the given tile to its focused on list.
        /// </summary>
        /// <remarks>
        /// The settlement can only work on other tiles within its own border. A settlement can never work its own tile.
        /// </remarks>
        /// <param name="tile">Tile.</param>
        /// <returns>True if the settlement can work the tile.</returns>
        [Pure]
        public bool CanWork(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, nameof(tile));

            Settlement workedBy = tile.WorkedBy;
            // A tile counts as workable when its current worker is this settlement. This lets
            // ChooseFocus keep a tile it is already working.
            return 
                tile.Owner == Owner && 
                tile != Location && 
                Owner.IsEnemyOn(tile) == false && 
                (workedBy == null || workedBy == this);
        }

        /// <summary>
        /// Gets the tiles the settlement is able to focus on.
        /// </summary>
        /// <returns>The tiles the settlement can work.</returns>
        [Pure]
        public IEnumerable<Tile> CanWork()
        {
            // Another unboxing cast, so the config value must be stored as an int.
            var radius = (int)GameResources.Config["CityRadius"];

            return Location
                .SurroundingTiles(radius, false)
                .Where(CanWork);
        }

        /// <summary>
        /// Gets the specialists that the settlement can enlist.
        /// </summary>
        /// <returns>The specialists that can be enlisted.</returns>
        [Pure]
        public SpecialistCount CanEnlist()
        {
            // Finally, we add the enlistments.
            //      a. First we sum it by the default of each specialist.
            //      b. We then iterate over buildings, and check if Owner has discovered the specialist.
            //         If it has, we can assign it to the specialist count.
            SpecialistCount p = new SpecialistCount();

            foreach (var specialist in NamedResource<Specialist>.All())
            {
                p.ModifyNumberEnlisted(specialist, specialist.DefaultCanEnlist);
            }

            foreach (var building in Buildings)
            {
                foreach (var specialist in building.SpecialistsUnlocked)
                {
                    if (Owner.HasResearched(specialist.Key.RequiredTechnology))
                    {
                        p.ModifyNumberEnlisted(specialist.Key, specialist.Value);
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Gets the population utilized by this settlement.
        /// </summary>
        /// <value>The population utilized.</value>
        [Pure]
        public int PopulationUtilized
            => working.Count + enlisted.Count;

        /// <summary>
        /// Unfocus on the given tile.
        /// </summary>
        /// <param name="tile">Tile to unfocus.</param>
        public void UnfocusOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, nameof(tile));

            if (workingOverride.Remove(tile))
            {
                ChooseFocus();
            }
        }

        /// <summary>
        /// Focuses on a given tile.
        /// </summary>
        /// <seealso cref="CanWork(Tile)"/>
        /// <param name="tile">Tile.</param>
        public void FocusOn(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, nameof(tile));

            if (!CanWork(tile))
            {
                throw new EmpiresException("The location : `" + tile.Name + "' is not valid.");
            }

            if (!workingOverride.Contains(tile))
            {
                workingOverride.Add(tile);
                ChooseFocus();
            }
        }

        /// <summary>
        /// Unfocus on the given specialist.
        /// </summary>
        /// <param name="specialist">Specialist to unfocus.</param>
        public void UnfocusOn(Specialist specialist)
        {
            Contract.Requires<ArgumentNullException>(specialist != null, nameof(specialist));

            if (enlistedOverride.ModifyNumberEnlisted(specialist, -1))
            {
                ChooseFocus();
            }
        }

        /// <summary>
        /// Focuses on the given specialist.
        /// </summary>
        /// <param name="specialist">Specialist.</param>
        public void FocusOn(Specialist specialist)
        {
            Contract.Requires<ArgumentNullException>(specialist != null, nameof(specialist));

            var canEnlist = CanEnlist();
            if (!canEnlist.ContainsKey(specialist))
            {
                throw new EmpiresException("The specialist : `" + specialist.Name + "' is not valid.");
            }

            int canEnlistMax = canEnlist.Amount(specialist);
            int existingEnlisted = enlisted.Amount(specialist);
            // The cap is measured against the current enlisted count, not against the override
            // count.
            if (existingEnlisted < canEnlistMax && enlistedOverride.ModifyNumberEnlisted(specialist, 1))
            {
                ChooseFocus();
            }
        }

        /// <summary>
        /// Returns the best tile to work according to working focus.
        /// </summary>
        /// <param name="canWork">Tiles we can work on.</param>
        /// <returns>The tile this settlement should consider working.</returns>
        [Pure]
        private Tile BestTileToWork(IReadOnlyList<Tile> canWork)
        {
            // Override tiles that are not yet worked are returned before any other tile, even when
            // an ordinary tile scores higher.
            var overrideNonWorking = workingOverride.ListExcept(working);
            if (overrideNonWorking.Any())
            {
                return overrideNonWorking.MaxElement(FocusValue);
            }
            
            // DefaultIfEmpty keeps MaxElement from running on an empty list. The caller must not
            // use the result when the list is empty.
            return canWork
                .DefaultIfEmpty()
                .MaxElement(FocusValue);
        }

        /// <summary>
        /// Returns the best specialist to add according to working focus.
        /// </summary>
        /// <param name="canEnlist">Specialists we can enlist.</param>
        /// <returns>The specialist this settlement should consider enlisting.</returns>
        [Pure]
        private Specialist BestSpecialistToEnlist(SpecialistCount canEnlist)
        {
            var overrideNonEnlisted = enlistedOverride.Except(enlisted);
            if (overrideNonEnlisted.Any())
            {
                return overrideNonEnlisted.Keys.MaxElement(FocusValue);
            }

            // DefaultIfEmpty is used here for the same reason as in BestTileToWork. The result is
            // only used after the caller checks that openSpecialists has a count.
            return canEnlist.Keys
                .DefaultIfEmpty()
                .MaxElement(FocusValue);
        }

        /// <summary>
        /// Rearrange the working tiles according to working focus.
        /// </summary>
        public void ChooseFocus()
        {
            // The tiles are released, so that CanWork offers them to this and other settlements.
            var released = working.ToArray();
            working.Clear();
            foreach (var tile in released)
                tile.WorkedBy = null;
            enlisted.Clear();

            var open = CanWork().ToList();
            var openSpecialists = CanEnlist();

            // Overrides are trimmed to what is currently allowed before any assignment. This
            // covers a building or technology that has been lost and no longer unlocks a
            // specialist or a tile.
            enlistedOverride.CapAt(openSpecialists);
            // Tiles that are no longer workable are dropped from the overrides, for example when a
            // tile is lost to the border or an enemy stands on it. Without this, an override that
            // can never be met would hold its flag false.
            workingOverride.RemoveAll(t => !CanWork(t));

            // These flags start true when their override collection is empty. With both true, or
            // both false, the choice falls to the focus-value comparison below.
            var didSatisfyWorkingOverride = workingOverride.All(t => working.Contains(t));
            var didSatisfyEnlistOverride = enlistedOverride.All(s => enlisted.Amount(s.Key) >= s.Value);

            // While we still have room and open spaces to add from...
            for (int k = 0; k < population; k++)
            {
                // Check whether the settlement is full.
                if ((open.Count == 0) && (openSpecialists.Count() == 0))
                {
                    Debug.Info(
                        "Ran out of items to add to {0} on {1} of population {2}",
                        Name,
                        Location,
                        Population);
                    break;
                }

                var bestWorking = BestTileToWork(open);
                var bestEnlisted = BestSpecialistToEnlist(openSpecialists);

                // An XOR, as we need only touch the logic if we MUST add one or the other.
                if (didSatisfyWorkingOverride ^ didSatisfyEnlistOverride)
                {
                    if (!didSatisfyWorkingOverride)
                    {
                        working.Add(bestWorking);
                        bestWorking.WorkedBy = this;
                        open.Remove(bestWorking);
                    }
                    else if (!didSatisfyEnlistOverride)
                    {
                        enlisted.ModifyNumberEnlisted(bestEnlisted, 1);
                        openSpecialists.ModifyNumberEnlisted(bestEnlisted, -1);
                    }
                    else
                    {
                        Debug.Error("Come check your logic in Settlement.ChooseFocus 1!");
                    }
                }
                else
                {
                    // There are no more tiles to work, or we have worked all the tiles we can.
                    if (openSpecialists.Count() > 0 && (open.Count == 0 || FocusValue(bestWorking) < FocusValue(bestEnlisted)))
                    {
                        enlisted.ModifyNumberEnlisted(bestEnlisted, 1);
                        openSpecialists.ModifyNumberEnlisted(bestEnlisted, -1);
                    }
                    else
                    {
                        // If we don't have enough open places to enlist a second specialist, or our FocusValue is too low.
                        // Also the other case if the specialist addition failed above.
                        if ((openSpecialists.Count() == 0) || (open.Count > 0 && FocusValue(bestWorking) >= FocusValue(bestEnlisted)))
                        {
                            working.Add(bestWorking);
                            bestWorking.WorkedBy = this;
                            open.Remove(bestWorking);
                        }
                        else
                        {
                            Debug.Error("Come check your logic in Settlement.ChooseFocus 2!");
                        }
                    }
                }

                // Once a flag turns true it stays true for the rest of the loop. The "||" means
                // the All check is skipped after that.
                didSatisfyWorkingOverride = didSatisfyWorkingOverride || workingOverride.All(t => working.Contains(t));
                didSatisfyEnlistOverride = didSatisfyEnlistOverride || enlistedOverride.All(s => enlisted.Amount(s.Key) >= s.Value);
            }

            UpdateValues();
        }

        /// <summary>
        /// Unfocuses or removes a worked tile or enlisted specialist if it can only be removed
        /// or otherwise relaced by a lesser quality tile/specialist.
        /// </summary>
        private void UnfocusWorstItem(bool allowRemoveFromOverride = false)
        {
            // Without the override filter, these are the live collections, so the later removals
            // act on them directly.
            var unfocusedWorking = enlisted;
            var unfocusedTiles = working;

            if (!allowRemoveFromOverride)
            {
                unfocusedWorking = unfocusedWorking.Except(enlistedOverride);
                unfocusedTiles = unfocusedTiles.ListExcept(workingOverride);
            }

            // The minimum is taken over keys only, so one specialist with count 3 is treated like
            // count 1.
            var worstEnlisted = unfocusedWorking.Keys.DefaultIfEmpty().MinElement(FocusValue);
            var worstWorking = unfocusedTiles.DefaultIfEmpty().MinElement(FocusValue);

            // No items in work.
            if (worstEnlisted == null && worstWorking == null)
            {
                return;
            }

            // When the tile and the specialist score equal, neither branch matches, so nothing is
            // removed.
            if (worstEnlisted == null || (worstWorking != null && FocusValue(worstWorking) < FocusValue(worstEnlisted)))
            {
                working.Remove(worstWorking);
                worstWorking.WorkedBy = null;
            }
            else if (worstWorking == null || (worstEnlisted != null && FocusValue(worstEnlisted) < FocusValue(worstWorking)))
            {
                enlisted.ModifyNumberEnlisted(worstEnlisted, -1);
            }
            else
            {
                Debug.Error("Come check your logic in Settlement.UnfocusWorstItem!");
            }
        }

        /// <summary>
        /// Updates the current values provided by the settlement.
        /// </summary>
        /// <remarks>
        /// Should be run at least every turn, or after every time important information about the settlement changes.
        /// </remarks>
        public void UpdateValues()
        {
            // The read is an unboxing cast, so the config value must be stored as a double. Any
            // other type throws InvalidCastException.
            var rate = (double)GameResources.Config["SettlementBaseResearchRate"];

            // Reset the values.
            values = new SettlementValues(1, 0, 2, 1, 0, 0);
            values.Research = Population * rate;

            // Add the center tile, and working tiles.
            Location.UpdateValues();
            // The city's own tile always contributes. CanWork never allows the city tile into the
            // working list, so it is not counted twice.
            values.PlusEquals(Location.Values);

            foreach (var tile in working)
            {
                tile.UpdateValues();
                values.PlusEquals(tile.Values);
            }

            // Start with location. The sum is the most defence the city can have now; damage it
            // has taken stays, and RecoverDefenceEndTurn restores it.
            int maximumDefence = location.DefenceValue();

            // Names for multiplication / percent: (From Freecol, https://sourceforge.net/p/freecol/)
            //  * Bonus.              Yields.
            //  + Production bonus.   Production.
            //  * Trade bonus.        Returned for Population.
            //  + Taxes.              Taxes.
            {
                SettlementValues percentile = new SettlementValues(0, 0, 0, 0, 0, 0);

                // Buildings, which may provide bonuses etc.
                foreach (var building in Buildings)
                {
                    // Obsolete buildings are skipped here, but MaximumDefenceValue still counts
                    // their Defence. The two values can therefore differ.
                    if (!building.IsObsoleteFor(Owner))
                    {
                        values.CheckedPlusEquals(this, building.Values);
                        percentile.CheckedPlusEquals(this, building.PercentageValues);
                        maximumDefence += building.Defence;
                    }
                }
                defenceValue = Math.Min(defenceValue, maximumDefence);

                // Enlisted specialists.
                foreach (var specialist in enlisted)
                {
                    values.CheckedPlusEquals(this, specialist.Key.Values * specialist.Value);
                    percentile.CheckedPlusEquals(this, specialist.Key.PercentageValues * specialist.Value);
                }
                                
                // Permanent enlisted specialists.
                foreach (var specialist in PermanentEnlisted)
                {
                    values.CheckedPlusEquals(this, specialist.Key.Values * specialist.Value);
                    percentile.CheckedPlusEquals(this, specialist.Key.PercentageValues * specialist.Value);
                }

                foreach (var tech in Owner.Researched)
                { 
                    values.CheckedPlusEquals(this, tech.SettlementValues);
                    percentile.CheckedPlusEquals(this, tech.SettlementPercentageValues);
                }

                // Every flat bonus is collected before the percentages are applied. The
                // percentages then scale the full total, including tile yields.
                values.ApplyPercentage(percentile);
            }
        }

        /// <summary>
        /// Gets the defence.
        /// </summary>
        /// <value>The defence.</value>
        public int Defence
        { get => defenceValue; }

        /// <summary>
        /// Returns the maximum defence value.
        /// </summary>
        /// <returns>Maximum defence value.</returns>
        [Pure]
        public int MaximumDefenceValue()
        {
            var ret = Location.DefenceValue();
            foreach (var building in Buildings)
            {
                ret += building.Defence;
            }

            return ret;
        }

        /// <summary>
        /// Recovers some of the defence value.
        /// </summary>
        internal void RecoverDefenceEndTurn()
        {
            double percRecover = (double)GameResources.Config["SettlementDefenceRecoverRate"];
            var max = MaximumDefenceValue();
            if (defenceValue < max)
            {
                // Each turn recovers floor(max * rate) and is clamped to max. For example, with
                // max 50 and rate 0.1, the gain is 5 per turn. With max below 10 at the same rate,
                // the floor is 0 and nothing recovers.
                defenceValue = ((defenceValue + (int)Math.Floor(max * percRecover)).Clamp(0, max));
            }
        }

        /// <summary>
        /// Removes the given damage to the city defence.
        /// </summary>
        /// <param name="damage">Damage.</param>
        public void ReceiveDefenceDamage(int damage)
        {
            Contract.Requires<ArgumentOutOfRangeException>(damage >= 0, "damage >= 0");
            int previousDefence = defenceValue;

            // Damage larger than the current defence stops at zero, so the defence never goes
            // negative.
            if (damage > defenceValue)
            {
                defenceValue = 0;
            }
            else
            {
                defenceValue -= damage;
            }

            Event.Manager.Handle(
                "SettlementDefenceDamage",
                new Event.Arg("Received", damage),
                new Event.Arg("Previous", previousDefence),
                new Event.Arg("Settlement", this));
        }

        /// <summary>
        /// Gets the number of trade routes.
        /// </summary>
        /// <returns>The number of trade routes.</returns>
        [Pure]
        public int NumberOfTradeRoutes()
        {
            int ret = 0;
            if (Owner.CanTrade())
            {
                ret = 1;
                foreach (var building in Buildings)
                {
                    ret += building.TradeRoutesEnabled;
                }
            }

            // Buildings may report negative TradeRoutesEnabled. The clamp keeps the count from
            // going below zero. An owner that cannot trade always gets zero.
            return Math.Max(0, ret);
        }

        /// <summary>
        /// Recalculate the trade routes available to this city.
        /// </summary>
        public void RecalculateTradeRoutes()
        {
            Contract.Requires<ArgumentNullException>(Owner != null, "owner");

            // This value may change over time, but it is safe to assume that trading would only allow
            // you to trade with where you can road to.
            int maxTradeRoutes = NumberOfTradeRoutes();
            tradeRouteDetails.Clear();

            Empire[] tradable =
                Owner.Diplomacy.Border
                    .Accepted()
                    .Concat(new []{ Owner })
                    .ToArray();

            double domesticModifier, internationalModifier;
            GetTradeRouteModifiers(out domesticModifier, out internationalModifier);

            foreach (var settlement in ConnectedTo())
            {
                // If player can trade with owner of settlement.
                if (tradable.Contains(settlement.Owner))
                {
                    tradeRouteDetails.Add(
                        settlement, 
                        TradeRouteWorth(settlement, domesticModifier, internationalModifier));
                }
            }
            
            // If you can have more items than number of trade routes, remove the smallest.
            if (tradeRouteDetails.Count > maxTradeRoutes)
            {
                // The enumeration is lazy and is drained while the same dictionary is being
                // modified. Removing entries during the loop therefore changes the source of the
                // query.
                var removal = 
                    tradeRouteDetails
                        .OrderBy(pair => pair.Value)
                        .Take(tradeRouteDetails.Count - maxTradeRoutes);

                foreach (var pair in removal)
                {
                    tradeRouteDetails.Remove(pair.Key);
                }
            }
        }

        /// <summary>
        /// Gets the value of connecting to a settlement as a trade route.
        /// </summary>
        /// <param name="settlement">Settlement.</param>
        /// <param name="domesticModifier">Modifier for the value of domestic routes.</param>
        /// <param name="internationalModifier">Modifier for the value of inter empire routes.</param>
        /// <returns>The value of adding or maintaining a trade route to the given settlement.</returns>
        [Pure]
        private int TradeRouteWorth(
            Settlement settlement, 
            double domesticModifier,
            double internationalModifier)
        {
            // A domestic route always uses a relationship of 1. A foreign owner at relationship 0
            // or below gives a route worth 0, which still takes a slot.
            var relationship = settlement.Owner != Owner ? Owner.Diplomacy.Relations.OurRelationship(settlement.Owner) : 1;
            if (relationship <= 0)
            {
                return 0;
            }

            var otherDistance = Distance(settlement);

            // Worth grows with distance, relationship, and the other city's population raised to
            // the power 1.2. For example, distance 4, relationship 1 and population 10 give 4 *
            // 15.85 ≈ 63.4 before the modifier.
            double value = otherDistance * relationship * Math.Pow(settlement.Population, 1.2);
            double modifier = 1;

            if (Owner == settlement.Owner)
            {
                modifier += domesticModifier;
            }
            else
            {
                modifier += internationalModifier;
            }

            // Building modifiers are added to a base of 1. If they push the total below zero, it
            // is held at 0 so the worth never goes negative.
            modifier = Math.Max(modifier, 0.0);

            return (int)Math.Floor(value * modifier);
        }

        /// <summary>
        /// Gets the trade route modifiers.
        /// </summary>
        /// <param name="domesticModifier">Modifier applied to domestic trade routes.</param>
        /// <param name="internationalModifier">Modifier applied to international trade routes.</param>
        [Pure]
        private void GetTradeRouteModifiers(out double domesticModifier, out double internationalModifier)
        {
            domesticModifier = internationalModifier = 0;
            foreach (var building in Buildings)
            {
                internationalModifier += building.InternationalTradeModifier;
                domesticModifier += building.DomesticTradeModifier;
            }
        }

        /// <summary>
        /// Gets the trade routes for this city.
        /// </summary>
        /// <remarks>
        /// The trade route is (key: `Settlement`, value: `Route Worth`).
        /// </remarks>
        /// <value>The trade route details.</value>
        [Pure]
        public IReadOnlyDictionary<Settlement, int> TradeRoutes
            => tradeRouteDetails;

        /// <summary>
        /// Computes the travelling distance between this settlement and another.
        /// </summary>
        /// <remarks>
        /// This is based on the shortest path between two tiles.
        /// </remarks>
        /// <param name="other">The other settlement to calculate from.</param>
        /// <returns>Returns the travelling distance to get to the other settlement.</returns>
        [Pure]
        public int Distance(Settlement other)
        {
            Contract.Requires<ArgumentNullException>(other != null, "other");
            return Location.Distance(other.Location);
        }

        /// <summary>
        /// Gets or sets the culture.
        /// </summary>
        /// <value>The culture.</value>
        public double Culture
        {
            [Pure]
            get
            {
                return culture;
            }

            set
            {
                double old = culture;
                culture = value;

                Event.Manager.Handle(
                    "SettlementCultureChanged",
                    new Event.Arg("Settlement", this),
                    new Event.Arg("Old", old));
            }
        }

        /// <summary>
        /// Returns true if this settlement can air connect.
        /// </summary>
        /// <returns>True if there is at least one air building.</returns>
        [Pure]
        public bool HasAirConnection()
            => Buildings.Any(building => building.Travelable == Travelable.Air);

        /// <summary>
        /// Returns true if this settlement is water connected.
        /// </summary>
        /// <returns>True if there is at least one water level building and is on a coast tile.</returns>
        [Pure]
        public bool HasWaterConnection()
            => Location.Coast != null && Buildings.Any(building => building.Travelable == Travelable.Sea);

        /// <summary>
        /// Gets the settlements this settlement is the source to.
        /// </summary>
        /// <remarks>
        /// This calculates the connectivity between settlements and their owners. The list does not include source settlement or any settlements that this settlement can't interact with.
        /// 
        /// Examples for why this is slow:
        /// A unit with a 6 move can move 3 moves on a road, or 1 move on other terrain. When it runs out of moves, it can end on any 
        /// tile it can still reach, either via road or otherwise.
        /// Settlement connectivity via AirTravelableBuildings not owned by our empire can have required borders and travel vetoes.
        /// </remarks>
        /// <returns>The settlements this settlement can connect to.</returns>
        [Pure]
        public IEnumerable<Settlement> ConnectedTo()
        {
            // This is a flood fill. Each settlement that is reached is expanded from in turn, so
            // chains of land, sea and air hops all count. The start settlement sits in closed so
            // it is never enqueued.
            var land = new LandConnectivity(Owner);
            var water = new WaterConnectivity(Owner);
            var open = new Dictionary<Settlement, FoundBy>();
            var closed = new HashSet<Settlement>();
            closed.Add(this);

            // Setup for land, water and air accessible settlements.
            ConnectedToUpdateOpen(open, closed, land, water, Owner);

            while (open.Any())
            {
                // Add the next item.
                var item = open.First().Key;
                open.Remove(item);

                item.ConnectedToUpdateOpen(open, closed, land, water, Owner);
                closed.Add(item);
            }

            closed.Remove(this);
            return closed;
        }

        /// <summary>
        /// Used to indicate where a settlement was/is known to be found.
        /// </summary>
        [Flags]
        private enum FoundBy
        {
            /// <summary>
            /// A none state, it is not/should not be in the open set.
            /// </summary>
            None = 0,

            /// <summary>
            /// Settlement is land accessible.
            /// </summary>
            Land = 1,

            /// <summary>
            /// Settlement is water accessible.
            /// </summary>
            Water = 2,

            /// <summary>
            /// Settlement is air accessible.
            /// </summary>
            Air = 4,
        }

        /// <summary>
        /// Adds the settlements this settlement can connect to in the open collection.
        /// </summary>
        /// <param name="open">Open set.</param>
        /// <param name="closed">Closed set.</param>
        /// <param name="land">Land connectivity.</param>
        /// <param name="water">Water connectivity.</param>
        /// <param name="empire">Empire.</param>
        private void ConnectedToUpdateOpen(
            Dictionary<Settlement, FoundBy> open, 
            HashSet<Settlement> closed, 
            LandConnectivity land,
            WaterConnectivity water,
            Empire empire)
        {
            FoundBy by;
            // A mode already recorded for this settlement in open is skipped. This avoids
            // re-searching a route by the same kind of travel.
            if (!open.TryGetValue(this, out by))
            {
                by = FoundBy.None;
            }

            if (!by.HasFlag(FoundBy.Land))
            {
                var landConnect = ConnectedToByLand(land);
                foreach (var settlement in landConnect)
                {
                    if (!closed.Contains(settlement))
                    {
                        if (open.ContainsKey(settlement))
                        {
                            open[settlement] = open[settlement] | FoundBy.Land;
                        }
                        else
                        {
                            open.Add(settlement, FoundBy.Land);
                        }
                    }
                }
            }
            
            if (!by.HasFlag(FoundBy.Water))
            {
                var waterConnect = ConnectedToByWater(water);
                foreach (var settlement in waterConnect)
                {
                    if (!closed.Contains(settlement))
                    {
                        if (open.ContainsKey(settlement))
                        {
                            open[settlement] = open[settlement] | FoundBy.Water;
                        }
                        else
                        {
                            open.Add(settlement, FoundBy.Water);
                        }
                    }
                }
            }

            if (!by.HasFlag(FoundBy.Air))
            {
                var airConnect = ConnectedToByAir(empire);
                foreach (var settlement in airConnect)
                {
                    if (!closed.Contains(settlement))
                    {
                        if (open.ContainsKey(settlement))
                        {
                            open[settlement] = open[settlement] | FoundBy.Air;
                        }
                        else
                        {
                            open.Add(settlement, FoundBy.Air);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the land connected settlements this settlement can reach.
        /// </summary>
        /// <param name="connectivity">Land connectivity.</param>
        /// <returns>Land connected settlements.</returns>
        [Pure]
        private IEnumerable<Settlement> ConnectedToByLand(LandConnectivity connectivity)
        {
            try
            {
                var items = connectivity.CanReachFrom(Location);
                var settlements = new List<Settlement>();
                foreach (Tile tile in items)
                {
                    Settlement contained;
                    // A tile not discovered also means there is no settlement to be connected to.
                    if (tile.TryGetSettlement(out contained) && contained != this)
                    {
                        settlements.Add(contained);
                    }
                }

                return settlements;
            }
            catch (EmpiresException ex)
            {
                // Only these pathing exceptions mean "not reachable" and give an empty result. Any
                // other EmpiresException is rethrown.
                if (ex is TileNotVisible ||
                    ex is TileNotDiscovered ||
                    ex is EnemyOnTile ||
                    ex is NotAllowedOn ||
                    ex is NoTravelableImprovements ||
                    ex is NotConnectedByRiver)
                {
                    return Enumerable.Empty<Settlement>();
                }

                throw;
            }
        }

        /// <summary>
        /// Returns the water connected settlements this settlement can reach.
        /// </summary>
        /// <param name="connectivity">Water connectivity.</param>
        /// <returns>Water connected settlements.</returns>
        [Pure]
        private IEnumerable<Settlement> ConnectedToByWater(WaterConnectivity connectivity)
        {
            if (HasWaterConnection())
            {
                try
                {
                    var items = connectivity.CanReachFrom(Location);
                    var settlements = new List<Settlement>();
                    foreach (Tile tile in items)
                    {
                        Settlement contained;
                        // A tile not discovered also means there is no settlement to be connected to.
                        if (tile.TryGetSettlement(out contained) && contained != this && contained.HasWaterConnection())
                        {
                            settlements.Add(contained);
                        }
                    }

                    return settlements;
                }
                catch (EmpiresException ex)
                {
                    if (ex is TileNotVisible ||
                        ex is TileNotDiscovered ||
                        ex is EnemyOnTile ||
                        ex is NotAllowedOn ||
                        ex is NoTravelableImprovements ||
                        ex is NotConnectedByRiver)
                    {
                        return Enumerable.Empty<Settlement>();
                    }

                    throw;
                }
            }

            return Enumerable.Empty<Settlement>();
        }

        /// <summary>
        /// Returns the air connected settlements this settlement can reach.
        /// </summary>
        /// <param name="empire">Source empire.</param>
        /// <returns>Air connected settlements.</returns>
        [Pure]
        private IEnumerable<Settlement> ConnectedToByAir(Empire empire)
        {
            if (HasAirConnection())
            {
                // The query is lazy, so it is evaluated when ConnectedToUpdateOpen enumerates it.
                return World.Settlements
                    .Where(settlement => settlement != this)
                    .Where(settlement => settlement.HasAirConnection())
                    .Where(settlement =>
                        empire == settlement.Owner ||
                        empire.Diplomacy.Border.OurStatus(settlement.Owner).HasAccepted());
            }

            return Enumerable.Empty<Settlement>();
        }
        #endregion

        #region Queues
        /// <summary>
        /// Gets the building queue.
        /// </summary>
        /// <value>The building queue.</value>
        [Pure]
        public BuildingQueue BuildingQueue
            => buildingQueue;

        /// <summary>
        /// Gets the Unit queue.
        /// </summary>
        /// <value>The Unit queue.</value>
        [Pure]
        public UnitQueue UnitQueue
            => unitQueue;
        #endregion

        #region Serialization
        /// <summary>
        /// Deserialize the settlement.
        /// </summary>
        /// <param name="root">Token containing the information. (jObject)</param>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null, nameof(root));

            // Every collection is cleared first, so loading into an existing instance never merges
            // with old state.
            working.Clear();
            enlisted.Clear();
            workingOverride.Clear();
            enlistedOverride.Clear();
            // Values start from zero after a load and stay that way until UpdateValues runs.
            values = new SettlementValues(0, 0, 0, 0, 0, 0);

            GameResources.Read(root, "Name", out name, string.Empty);
            GameResources.ReadEnum(root, "Focus", out focus, WorkingFocus.Production);

            // A missing Population key loads as 0, not the configured initial population.
            GameResources.Read(root, "Population", out population, 0);
            GameResources.Read(root, "PopulationGrowth", out populationGrowth, 0.0);

            GameResources.Read(root, "Culture", out culture, 0.0);
            GameResources.Read(root, "DefenceValue", out defenceValue, 0);

            // Missing sliders load as 0 and 0. This breaks the sum of 100 that the setters keep.
            GameResources.Read(root, "BuildingSlider", out buildingSlider, 0);
            GameResources.Read(root, "UnitSlider", out unitSlider, 0);

            var workingToken = root["Working"];
            var enlistedToken = root["Enlisted"];
            var workingOverrideToken = root["WorkingOverride"];
            var enlistedOverrideToken = root["EnlistedOverride"];

            // Set up working tiles.
            if (workingToken != null)
            {
                foreach (var location in workingToken)
                {
                    var tile = WorldMap.Get((string)location);
                    working.Add(tile);
                    // Loaded tiles have WorkedBy restored, so CanWork on other cities sees them as
                    // taken.
                    tile.WorkedBy = this;
                }
            }

            // Set up enlisted. Values calculated in Deserialize.
            if (enlistedToken != null)
            {
                enlisted.Deserialize(enlistedToken);
            }

            // Set up working override tiles.
            if (workingOverrideToken != null)
            {
                foreach (var location in workingOverrideToken)
                {
                    workingOverride.Add(WorldMap.Get((string)location));
                }
            }

            // Set up enlisted.
            if (enlistedOverrideToken != null)
            {
                enlistedOverride.Deserialize(enlistedOverrideToken);
            }
            
            // Queue details.
            buildingQueue.Deserialize(root["BuildingQueue"]);
            unitQueue.Deserialize(root["UnitQueue"]);
        }

        /// <summary>
        /// Serialize the settlement information. 
        /// </summary>
        /// <param name="w">Writer to write to.</param>
        /// <param name="detailLevel">Serialize Detail Level.</param>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null, "w != null");

            w.WriteStartObject();

            w.WritePropertyName("Location");
            w.WriteValue(location.Name);

            w.WritePropertyName("Name");
            w.WriteValue(Name);

            w.WritePropertyName("Focus");
            w.WriteValue(focus.ToString());

            if (working.Any())
            {
                w.WritePropertyName("Working");
                w.WriteStartArray();
                foreach (var tile in working)
                {
                    w.WriteValue(tile.Name);
                }

                w.WriteEndArray();
            }

            if (enlisted.Any())
            {
                w.WritePropertyName("Enlisted");
                enlisted.Serialize(w, detailLevel);
            }

            if (workingOverride.Any())
            {
                w.WritePropertyName("WorkingOverride");
                w.WriteStartArray();
                foreach (var tile in workingOverride)
                {
                    w.WriteValue(tile.Name);
                }

                w.WriteEndArray();
            }

            if (enlistedOverride.Any())
            {
                w.WritePropertyName("EnlistedOverride");
                enlistedOverride.Serialize(w, detailLevel);
            }

            w.WritePropertyName("Population");
            w.WriteValue(population);

            w.WritePropertyName("PopulationGrowth");
            w.WriteValue(populationGrowth);

            w.WritePropertyName("Culture");
            w.WriteValue(culture);

            w.WritePropertyName("Values");
            values.Serialize(w, detailLevel);

            w.WritePropertyName("DefenceValue");
            w.WriteValue(defenceValue);

            w.WritePropertyName("BuildingSlider");
            w.WriteValue(buildingSlider);

            w.WritePropertyName("UnitSlider");
            w.WriteValue(unitSlider);

            w.WritePropertyName("BuildingQueue");
            buildingQueue.Serialize(w, detailLevel);

            w.WritePropertyName("UnitQueue");
            unitQueue.Serialize(w, detailLevel);

            // In the detailed form, DefenceValue is written a second time inside the same object.
            if (detailLevel == SerializeLevel.Detailed)
            {
                w.WritePropertyName("DefenceValue");
                w.WriteValue(defenceValue);

                if (tradeRouteDetails.Any())
                {
                    w.WritePropertyName("TradeRouteDetails");
                    w.WriteStartObject();

                    foreach (var route in tradeRouteDetails)
                    {
                        // Routes are keyed by settlement name, so two cities with the same name
                        // would write duplicate JSON property names.
                        w.WritePropertyName(route.Key.Name);
                        w.WriteValue(route.Value);
                    }

                    w.WriteEndObject();
                }
            }

            w.WriteEndObject();
        }

        /// <summary>
        /// Hash the information of this settlement.
        /// </summary>
        /// <param name="h">Hasher to update.</param>
        public void Hash(Crypto.Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null, "h != null");

            h.Update(name);
            h.Update(location.Name);

            h.Update((int)focus);

            // Tiles are hashed by index in list order, so two cities that work the same tiles in a
            // different order give different hashes.
            h.UpdateMany(working, t => t.Index, t => t.Index);
            h.Update(enlisted);

            h.UpdateMany(workingOverride, t => t.Index, t => t.Index);
            h.Update(enlistedOverride);

            h.Update(population);
            h.Update(populationGrowth);
            h.Update(culture);

            h.Update(values);
            h.Update(defenceValue);

            h.Update(buildingQueue);
            h.Update(unitQueue);

            h.Update(buildingSlider);
            h.Update(unitSlider);

            // Trade routes.
            foreach (var pair in tradeRouteDetails.OrderBy(pair => pair.Key.Location.Index))
            {
                h.Update(pair.Key.Location.Index);
                h.Update(pair.Value);
            }
        }
        #endregion

        #region Updates
        /// <summary>
        /// Gets or sets the building slider.
        /// </summary>
        /// <value>The building slider.</value>
        public int BuildingSlider
        {
            [Pure]
            get
            {
                return buildingSlider;
            }

            set
            {
                buildingSlider = value;
                // The two sliders always sum to 100 through the setters. The value is not
                // range-checked, so 120 gives -20 for the other slider.
                unitSlider = 100 - value;
            }
        }

        /// <summary>
        /// Gets or sets the unit slider.
        /// </summary>
        /// <value>The unit slider.</value>
        public int UnitSlider
        {
            [Pure]
            get
            {
                return unitSlider;
            }
            
            set
            {
                unitSlider = value;
                buildingSlider = 100 - value;
            }
        }
        #endregion

        /// <summary>
        /// Returns true if there is a settlment with their name.
        /// </summary>
        /// <param name="name">The name of the settlement to be searched.</param>
        /// <returns>True iff the name is in use by a settlement.</returns>
        [Pure]
        public static bool NameInUse(string name)
        {
            Contract.Requires<ArgumentNullException>(name != null, "name");

            return Game.Universe.Worlds.Any(world => world.SettlementNameInUse(name));
        }
    }
}
