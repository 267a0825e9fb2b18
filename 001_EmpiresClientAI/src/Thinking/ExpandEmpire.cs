/*
 * Grows the empire with settlers. Decide keeps a table mapping each owned settler to a target
 * tile; null means no target yet. New settlers enter the table and reduce the count of ordered
 * settlers, and settlers that are gone are removed. After more than 50 turns, Decide checks
 * whether a new settler is wanted. Act queues one settler when the flag is set. It then gives each
 * tracked settler a reachable recommended tile away from other settlers' targets, moves it toward
 * that tile, and orders it to settle once it stands on the tile.
 */
using Empires.Core;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Collections.Generic;

namespace Empires.Client.AI.Thinking
{
    internal sealed class ExpandEmpire
    {
        /// <summary>
        /// The counter must exceed this value, so the first check runs on the 51st Decide call.
        /// </summary>
        private const int TurnsBetweenGrowthCheck = 50;

        private readonly AI ai;
        private readonly UnitMission settle;
        private readonly Dictionary<Unit, Tile> unitDestinations = new Dictionary<Unit, Tile>();
        /// <summary>
        /// Starts true, so the first Act with at least one city queues a settler.
        /// </summary>
        private bool trainSettler = true;
        private int turnsSinceLastGrowthCheck;
        /// <summary>
        /// Counts settlers ordered but not yet seen as units. Each new settler found in Decide
        /// lowers it by one, never below zero.
        /// </summary>
        private int queuedSettlers;


        /// <summary>
        /// Recomputed on every access from the empire's current units.
        /// </summary>
        [Pure]
        private IEnumerable<Unit> Settlers => ai.Empire.OwnedUnits.Where(unit => unit.Type.Class.Missions.Contains(settle));

        public ExpandEmpire(AI ai)
        {
            this.ai = ai;
            this.settle = NamedResource<UnitMission>.Obtain("Settle");
        }

        [Pure]
        bool CanAffordNewSettlements()
        {
            // With 3 owned settlements, this asks whether the empire would still earn money with
            // 4.
            return ai.Empire.WouldEarnMoney(ai.Empire.OwnedSettlements.Count() + 1);
        }

        /// <summary>
        /// Only true when no settler is pending, ordered or tracked, and one more settlement is
        /// affordable.
        /// </summary>
        [Pure]
        bool WantToTrainSettlers() => CanAffordNewSettlements() && !trainSettler && queuedSettlers == 0 && unitDestinations.Count == 0;

        [Pure]
        IEnumerable<Tile> AvailableToSettleOn(Unit unit)
        {
            int radius          = (int)GameResources.Config["CityRadius"];

            ISet<Tile> reachable;
            var explore         = new ExploreLand(ai.Empire);
            try
            {
                // If the reach search throws, the settler gets no candidate tiles this time and
                // Act retries on a later turn.
                reachable           = explore.CanReachFrom(unit.Location);
            }
            catch(EmpiresException)
            {
                return Enumerable.Empty<Tile>();
            }

            // Act only calls this for a settler whose own target is null, so only other settlers'
            // targets, with all tiles within the city radius of them, are excluded.
            Tile[] existingSettlersDestinations = 
                unitDestinations
                .Values
                .Where(tile => tile != null)
                .SelectMany(tile => tile.SurroundingTiles(radius))
                .ToArray();

            // Keeps the order of the recommended list, so Act takes the first recommended tile the
            // unit can reach.
            return ai.Empire.RecommendedBuildSettlementOn(unit.World)
                .Where(tile => reachable.Contains(tile))
                .Except(existingSettlersDestinations);
        }

        public void Decide()
        {
            // Settlers that are gone (destroyed or no longer owned) stop being tracked.
            foreach(var u in unitDestinations.Keys.Except(Settlers).ToArray())
                unitDestinations.Remove(u);

            // Figure out if we've gained a unit
            Unit[] newUnits     = Settlers.Except(unitDestinations.Keys).ToArray();
            foreach(var u in newUnits)
            {
                unitDestinations.Add(u, null);
                if(queuedSettlers > 0)
                    queuedSettlers--;
            }

            ++turnsSinceLastGrowthCheck;
            // The counter resets only when a settler is wanted. Until then the check repeats every
            // turn once 50 turns have passed.
            if(turnsSinceLastGrowthCheck > TurnsBetweenGrowthCheck && WantToTrainSettlers())
            {
                int radius                  = (int)GameResources.Config["CityRadius"];
                int tilesNotUnderSettlementInfluence = ai.Empire.TilesNotUnderSettlementInfluence();
                int minTileCountForNewCity  = Tile.NumberOfSurroundingTiles(radius);


                // The free land must exceed twice a city's area; an area of 9 tiles needs at least
                // 19 uninfluenced tiles.
                if(tilesNotUnderSettlementInfluence > minTileCountForNewCity * 2)
                {
                    trainSettler = true;
                }

                turnsSinceLastGrowthCheck = 0;
            }
        }
        public void Act()
        {
            if(trainSettler)
            {
                var cities = ai.Empire.OwnedSettlements.ToArray();
                // LeastAllocatedUnitQueues().First() below throws on an empty sequence, which this
                // check rules out.
                if(cities.Any())
                {
                    // Picks the city whose unit queue holds the fewest items; ties keep the
                    // settlement order.
                    var queue   = LeastAllocatedUnitQueues().First();
                    var type    = queue.CanAdd().Where(x => x.Class.Missions.Contains(settle)).FirstOrDefault();
                    if(type != null)
                    {
                        Program.Sender.Send(queue, "AddItem", type);
                        queuedSettlers++;
                    }

                    // The flag clears even when no settler type could be added, so the next
                    // attempt waits for another growth check.
                    trainSettler = false;
                }
            }

            // The keys are copied because the loop assigns and removes entries.
            foreach(Unit u in unitDestinations.Keys.ToArray())
            {
                Tile t  = unitDestinations[u];
                if(t == null)
                    unitDestinations[u] = t = AvailableToSettleOn(u).FirstOrDefault();

                if(t != null)
                {
                    if(u.Location == t)
                    {
                        // If the tile no longer allows a settlement, the target is cleared and a
                        // new one is chosen on the next Act.
                        if(u.World.CanCreateSettlement(u.Location))
                        {
                            Program.Sender.Send(u, "EnqueueMission", settle);
                            unitDestinations.Remove(u);
                        }
                        else
                        {
                            unitDestinations[u] = null;
                        }
                    }
                    else
                    {
                        try
                        {
                            // A null step means no move this turn; the target is kept.
                            var to  = u.FirstCanMoveTo(t);
                            if(to != null)
                                Program.Sender.Send(u, "Move", to);
                        }
                        catch(EmpiresException ex)
                        {
                            // A pathing error clears the target so that a new one is chosen next
                            // time.
                            unitDestinations[u] = null;
                            Debug.AI("Resetting destination due to: {0}", ex);
                        }
                    }
                }
            }
        }
        
        [Pure]
        IOrderedEnumerable<UnitQueue> LeastAllocatedUnitQueues()
        {
            return ai.Empire.OwnedSettlements.Select(settlement => settlement.UnitQueue)
                .OrderBy(queue => queue.Items.Count);
        }
    }
}
