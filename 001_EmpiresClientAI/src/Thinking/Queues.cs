/*
 * Keeps production queues filled. For cities, tiles and research, each method picks one item the
 * queue can accept and sends an AddItem command to the server. The AI's Act phase calls
 * QueueBuildings, QueueImprovements and QueueTechnology, in that order.
 */
using Empires.Core;
using Empires.Utils.Collections;
using System.Linq;

namespace Empires.Client.AI.Thinking
{
    internal sealed class Queues
    {
        private readonly AI ai;

        public Queues(AI ai)
        {
            this.ai = ai;
        }

        public void QueueUnits()
        {
            foreach(var city in ai.Empire.OwnedSettlements)
            {
                // Only empty unit queues are filled, and only while the empire is earning money.
                // The type with the highest Strength is chosen.
                if(city.UnitQueue.Items.Count == 0 && ai.Empire.IsEarningMoney())
                {
                    var types   = city.UnitQueue.CanAdd();
                    var type    = types.MaxElement(unit => unit.Strength);
                    if(type != null)
                    {
                        Program.Sender.Send(city.UnitQueue, "AddItem", type);
                    }
                }
            }
        }

        public void QueueBuildings()
        {
            foreach(var city in ai.Empire.OwnedSettlements)
            {
                // Only empty building queues are filled, with the first building the queue
                // accepts.
                if(city.BuildingQueue.Items.None())
                {
                    var buildings = city.BuildingQueue.CanAdd();
                    if(buildings.Any())
                    {
                        Program.Sender.Send(city.BuildingQueue, "AddItem", buildings.First());
                    }
                }
            }
        }
        public void QueueImprovements()
        {
            foreach(var tile in ai.Empire.OwnedTiles)
            {
                if(tile.ImprovementQueue.Items.None())
                {
                    var improvements    = tile.ImprovementQueue.CanAdd().ToArray();
                    // Picks by terrain in the order land, both, sea, then any; given [SeaDock,
                    // BothRoad], BothRoad is chosen. Each continue skips the lower tiers.
                    var imp             = improvements.FirstOrDefault(i => i.TravelableFor == Travelable.Land);
                    if(imp != null)
                    {
                        Program.Sender.Send(tile.ImprovementQueue, "AddItem", imp);
                        continue;
                    }

                    imp     = improvements.FirstOrDefault(i => i.TravelableFor == Travelable.Both);
                    if(imp != null)
                    {
                        Program.Sender.Send(tile.ImprovementQueue, "AddItem", imp);
                        continue;
                    }

                    imp     = improvements.FirstOrDefault(i => i.TravelableFor == Travelable.Sea);
                    if(imp != null)
                    {
                        Program.Sender.Send(tile.ImprovementQueue, "AddItem", imp);
                        continue;
                    }

                    // pick whatever shows up earliest in the list
                    imp = improvements.FirstOrDefault();
                    if(imp != null)
                    {
                        Program.Sender.Send(tile.ImprovementQueue, "AddItem", imp);
                        continue;
                    }
                }
            }

        }

        public void QueueTechnology()
        {
            // Adds the first available technology on every call, without checking how many items
            // the research queue already holds.
            var techs = ai.Empire.ResearchQueue.CanAdd();
            if(techs.Any())
            {
                Program.Sender.Send(ai.Empire.ResearchQueue, "AddItem", techs.First());
            }
        }
        public void Rush()
        {
        }
    }
}
