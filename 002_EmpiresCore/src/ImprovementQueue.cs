/*
 * Queues tile improvements for one tile. The work comes not from a settlement's production but
 * from units standing on the tile whose current mission is improvement building. The add checks
 * mirror the building queue's checks for site, duplication, resources, technology, obsolescence
 * and upgrades, but there are no build-once restrictions or custom requirements. Completion
 * creates the improvement without checking anything again, and costs are taken from and returned
 * to the tile owner's resource manager.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    public sealed class ImprovementQueue : RushableQueue<Improvement>
    {
        private readonly Tile tile;

        public ImprovementQueue(Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);
            this.tile = tile;
        }

        [Pure]
        public override Empire Owner
        {
            get { return tile.Owner; }
        }

        [Pure]
        public override double UnitsAvailable()
        {
            // Sums ImprovementBuildRate over the qualifying units. For example, two such units
            // with rates 3 and 2 give 5, and a tile with none gives 0.
            return tile.UnitsOn.Where(unit => unit.CurrentMission != null && unit.CurrentMission.ImprovementBuild).Sum(unit => unit.Type.ImprovementBuildRate);
        }

        protected override void Perform(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // The event fires only when CreateImprovement reports success.
            if (tile.World.CreateImprovement(item.Type, tile))
            {
                Event.Manager.Handle(
                    "BuildImprovement",
                    new Event.Arg("Type", item.Type),
                    new Event.Arg("Location", tile),
                    new Event.Arg("Empire", Owner)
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
            ReturnRequiredHelper(Owner, item.PercentageRemaining, item.Type.ResourceRequired);
        }

        [Pure]
        protected override Func<Improvement, bool>[] CanAddFunctions()
        {
            var world = tile.World;

            // Each predicate is true for a case that blocks queueing. The two upgrade predicates
            // require the improvement this one upgrades to already exist on the tile. They also
            // reject it if any improvement it upgrades to is already on the tile or queued.
            return new Func<Improvement, bool>[]
            {
                improvement => !improvement.CanBuildOn(tile),
                improvement => world.ImprovementExists(improvement, tile),
                improvement => Contains(improvement),
                improvement => !Owner.ResourceManager.Enough(improvement.ResourceRequired),
                improvement => !Owner.HasResearched(improvement.RequiredTechnology),
                improvement => improvement.IsObsoleteFor(Owner),
                improvement => improvement.Upgrades != null && !world.ImprovementExists(improvement.Upgrades, tile),
                improvement => improvement.UpgradesToAll().Any(
                    upgradesTo => world.ImprovementExists(upgradesTo, tile) || Contains(upgradesTo)
                )
            };
        }

        [Pure]
        protected override int InitialAmount(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            return 0;
        }

        [Pure]
        public Tile Tile
        {
            get { return tile; }
        }
    }
}
