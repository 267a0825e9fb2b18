/*
 * Queues buildings for one settlement, paying for them with the settlement's production and
 * checking each building at two points. CanAddFunctions lists the conditions that block a building
 * from being queued. CanStillBuild repeats only the site, existence and build-once checks when the
 * building completes, since another settlement or empire may have built it in the meantime. Costs
 * are charged through UseRequired and handed back through ReturnRequired, both against the owner's
 * resource manager. Owner is read from the settlement on every call, so a change of owner takes
 * effect at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    public sealed class BuildingQueue : RushableQueue<Building>
    {
        /// <summary>
        /// Set once in the constructor. It supplies the owner, world, production and slider that
        /// every other member reads.
        /// </summary>
        private readonly Settlement settlement;

        public BuildingQueue(Settlement settlement)
        {
            Contract.Requires<ArgumentNullException>(settlement != null);
            this.settlement = settlement;
        }

        [Pure]
        public override Empire Owner
        {
            get { return settlement.Owner; }
        }

        [Pure]
        public override double UnitsAvailable()
        {
            // Only the share of production that the building slider assigns counts. For example,
            // 20 production with BuildingSlider at 25 gives 20 * 0.25 = 5 units.
            return settlement.Values.Production * (settlement.BuildingSlider / 100d);
        }

        protected override void Perform(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // The building is checked again at completion because the conditions that held when it
            // was queued may have changed.
            if (CanStillBuild(item.Type))
            {
                // The building was built.
                if (settlement.World.CreateBuilding(item.Type, settlement))
                {
                    // The event is raised only when the world reports that the building was
                    // created. If CreateBuilding returns false, nothing else happens here.
                    Event.Manager.Handle(
                        "BuildBuilding",
                        new Event.Arg("Type", item.Type),
                        new Event.Arg("Settlement", settlement),
                        new Event.Arg("Empire", Owner)
                    );
                }
            }
            else
            {
                // Someone has already built this building.
                Owner.Notify(
                    "Cannot Continue Building a Building",
                    "You cannot continue building a " + item.Type.Name + " on " + settlement.Location.Name + ".",
                    new Dictionary<string, string>() {
                        { "Empire", Owner.Name },
                        { "Building", item.Type.Name },
                        { "Tile", settlement.Location.Name }
                    }
                );
            }
        }

        protected override void UseRequired(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            Owner.ResourceManager.Minus(item.Type.ResourceRequired);
        }

        protected override void ReturnRequired(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // ReturnRequiredHelper receives the item's PercentageRemaining together with the full
            // resource cost of the building type.
            ReturnRequiredHelper(Owner, item.PercentageRemaining, item.Type.ResourceRequired);
        }

        [Pure]
        protected override Func<Building, bool>[] CanAddFunctions()
        {
            var world = settlement.World;

            // Each predicate is true for one case that counts against queueing: wrong site,
            // already built here, already queued, too few resources, missing technology, or
            // obsolete. It is also true when the building this one upgrades is absent from the
            // settlement, when any building it upgrades to is already built or queued here, or
            // when any custom requirement fails.
            return new Func<Building, bool>[]
            {
                building => !building.CanBuildIn(settlement),
                building => world.BuildingExists(building, settlement),
                building => Contains(building),
                building => !Owner.ResourceManager.Enough(building.ResourceRequired),
                building => !Owner.HasResearched(building.RequiredTechnology),
                building => building.IsObsoleteFor(Owner),
                building => building.Upgrades != null && !world.BuildingExists(building.Upgrades, settlement),
                building => building.UpgradesToAll().Any(
                    upgradesTo => world.BuildingExists(upgradesTo, settlement) || Contains(upgradesTo)
                ),
                building => {
                    // GlobalBuildOnce blocks the building if it exists anywhere in the world. The
                    // LocalBuildOnce check below looks only at the owner's buildings.
                    return
                        building.BuildRestrictions == Building.BuildingRestriction.GlobalBuildOnce
                        && world.AllBuildings().Contains(building);
                },
                building => {
                    return
                        building.BuildRestrictions == Building.BuildingRestriction.LocalBuildOnce
                        && world.EmpireBuildings(Owner).Contains(building);
                },
                building => !building.CustomRequirements.All(req => req(building, settlement)),
            };
        }

        /// <summary>
        /// Only the site, existence in this settlement and the build-once restrictions are checked
        /// here. Resources, technology, obsolescence, upgrades and custom requirements are not
        /// checked again.
        /// </summary>
        [Pure]
        private bool CanStillBuild(Building building)
        {
            var world = settlement.World;
            if (!building.CanBuildIn(settlement))
            {
                return false;
            }

            if (world.BuildingExists(building, settlement))
            {
                return false;
            }

            if (building.BuildRestrictions != Building.BuildingRestriction.None)
            {
                // Both lists are fetched for any restricted building, although each branch uses
                // only one of them.
                var globalBuildings = world.AllBuildings();
                var localBuildings = world.EmpireBuildings(Owner);

                if (building.BuildRestrictions == Building.BuildingRestriction.GlobalBuildOnce)
                {
                    // Built somewhere in the world.
                    if (globalBuildings.Contains(building))
                    {
                        return false;
                    }
                }
                else if (building.BuildRestrictions == Building.BuildingRestriction.LocalBuildOnce)
                {
                    // Built by this empire.
                    if (localBuildings.Contains(building))
                    {
                        return false;
                    }
                }
                else
                {
                    // A restriction other than GlobalBuildOnce or LocalBuildOnce is reported
                    // through Debug.Error, and the method then goes on to return true.
                    Debug.Error("Unknown build restriction: " + building.BuildRestrictions);
                }
            }

            return true;
        }

        [Pure]
        protected override int InitialAmount(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // Buildings start with no progress. ResearchQueue, by contrast, can start a technology
            // part way.
            return 0;
        }

        [Pure]
        public Settlement Settlement
        {
            get { return settlement; }
        }
    }
}
