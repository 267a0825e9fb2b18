/*
 * Queues unit types for training in one settlement. It spends the share of production set by the
 * unit slider and charges each unit's resource cost to the settlement owner. Completion creates
 * the unit on the settlement's tile for the owner and raises an event carrying the new unit,
 * without checking the add conditions again.
 */
using System;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    public sealed class UnitQueue : RushableQueue<UnitType>
    {
        private readonly Settlement settlement;

        public UnitQueue(Settlement settlement)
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
            // For example, 30 production with UnitSlider at 40 gives 30 * 0.4 = 12 units.
            return settlement.Values.Production * (settlement.UnitSlider / 100d);
        }

        protected override void Perform(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // The owner is read at completion, so the unit goes to whichever empire holds the
            // settlement at that moment.
            var unit = settlement.World.CreateUnit(item.Type, Owner, settlement.Location);
            Event.Manager.Handle(
                "TrainUnit",
                new Event.Arg("Unit", unit)
            );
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
        protected override Func<UnitType, bool>[] CanAddFunctions()
        {
            var world = settlement.World;

            // A unit type is blocked by too few resources, missing technology, obsolescence, or a
            // class whose required building is absent from this settlement. No predicate here
            // checks whether the type is already queued.
            return new Func<UnitType, bool>[]
            {
                unit => !Owner.ResourceManager.Enough(unit.ResourceRequired),
                unit => !Owner.HasResearched(unit.RequiredTechnology),
                unit => unit.IsObsoleteFor(Owner),
                unit => unit.Class.RequiredBuilding != null && !world.BuildingExists(unit.Class.RequiredBuilding, settlement)
            };
        }

        [Pure]
        protected override int InitialAmount(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // Units start with no progress.
            return 0;
        }

        [Pure]
        public Settlement Settlement
        {
            get { return settlement; }
        }
    }
}
