using Empires.Core;
using Empires.Networking.Sender;
using System.Linq;

namespace Empires.Client.AI.Thinking
{
    internal sealed class Units
    {
        readonly AI ai;
        EventSender sender => Program.Sender;

        public Units(AI ai)
        {
            this.ai = ai;
        }

        public void Explore()
        {
            var exploreMission  = NamedResource<UnitMission>.Obtain("Explore");

            var exploreUnits    = ai.Empire.OwnedUnits.Where(unit => unit.Type.Class.Missions.Contains(exploreMission));
            // Sent once per turn, before the units are handled, and only when at least one
            // explorer exists.
            if(exploreUnits.Any())
                sender.Send(ai.Empire, "PickupUnitsInEmbarkingCity");

            foreach(var unit in exploreUnits)
            {
                // Units with no movement left are skipped.
                if(unit.MovementBudget <= 0)
                    continue;

                MissionLogEntry curr    = unit.MissionLog.Log.FirstOrDefault();
                // A unit whose current mission is not Explore has its log cleared, and gets
                // Explore only if the mission's condition allows it.
                if(curr == null || curr.Mission != exploreMission)
                {
                    sender.Send(unit, "ClearMissionLog");
                    if(exploreMission.Condition(unit))
                        sender.Send(unit, "EnqueueMission", exploreMission);
                    else
                        continue;
                }

                var cmd = exploreMission.Commands.FirstOrDefault();
                if(cmd == null)
                    continue;

                // The command runs directly on the client state rather than being sent as an
                // event.
                cmd.Invoke(unit, null);
            }
        }
        
        public void UpgradeUnits()
        {
            foreach(var unit in ai.Empire.OwnedUnits)
            {
                if(unit.Type.Upgrades.Any())
                    sender.Send(unit.UnitGroup, "UpgradeTypies");
            }
        }

        public void PromoteUnits()
        {
            foreach(var unit in ai.Empire.OwnedUnits)
            {
                // Only considers types in the same class, and only when the current type's status
                // is not Always; the highest rank wins, but the request sent does not name it.
                UnitType promotableType = unit.Type.PromotesInto
                    .Where(x => x != null && unit.Type.Class == x.Class && unit.Type.PromotableStatus != UnitTypePromotableStatus.Always)
                    .OrderByDescending(x => x.PromoteRank)
                    .FirstOrDefault();

                if(promotableType != null)
                    sender.Send(unit.UnitGroup, "PromoteTypies");
            }
         }
    }
}
