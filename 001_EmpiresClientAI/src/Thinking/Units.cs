/*
 * Handles unit orders for the AI: it moves idle units and every unit group to random nearby tiles,
 * and upgrades or promotes each unit to the first option offered.
 */
using System;
using System.Linq;
using Empires.Core;

namespace Empires.Client.AI.Thinking
{
    internal sealed class Units
    {
        private readonly AI ai;
        private readonly Random random = new Random();
        public Units(AI ai)
        {
            this.ai = ai;
        }

        public void Explore()
        {
            // Only ungrouped units without a Settle mission and with an empty mission queue are
            // moved.
            foreach (var unit in ai.Empire.OwnedUnits.Where(unit => !unit.IsGrouped).Where(unit => !unit.Type.Class.Missions.Contains("Settle")))
            {
                if (unit.MissionQueueLength != 0)
                    continue;
                // The radius is the whole movement left; 2.7 becomes 2, giving offsets from -2 to
                // 2 on each axis, and 0 picks the unit's own tile.
                var t = RandomSurroundingTile(unit.Location, (int)Math.Floor(unit.MovementRemaining));
                if (t != null && unit.CanMove(t))
                {
                    Program.Sender.Send(unit, "Move", t);
                }
            }
            foreach (var group in ai.Empire.OwnedUnitGroups)
            {
                var t = RandomSurroundingTile(group.Location, (int)Math.Floor(group.MovementRemaining));
                if (t != null && group.CanMove(t))
                {
                        Program.Sender.Send(group, "Move", t);
                }
            }

        }
        private Tile RandomSurroundingTile(Tile tile, int radius)
        {
            radius = Math.Abs(radius);
            // Random.Next excludes its upper bound, hence radius + 1. The result can be null,
            // which Explore checks.
            return tile.Adjust(random.Next(-radius, radius + 1), random.Next(-radius, radius + 1));
        }

        public void UpgradeUnits()
        {
            foreach (var unit in ai.Empire.OwnedUnits)
            {
                var t = unit.CanUpgradeTo();
                if (t.Any())
                {
                    // Sends the first offered upgrade for each unit that has one.
                    Program.Sender.Send(unit, "Upgrade", t.First());
                }
            }
        }

        public void PromoteUnits()
        {
            foreach (var unit in ai.Empire.OwnedUnits)
            {
                var t = unit.CanPromoteTo();
                if (t.Any())
                {
                    // Sends the first offered promotion for each unit that has one.
                    Program.Sender.Send(unit, "Promote", t.First());
                }
            }
        }

    }
}
