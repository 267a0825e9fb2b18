/*
 * Queues technologies for one empire, paying with the empire's technology points rather than
 * production or resources. That is why the resource hooks are empty and the queue derives from
 * BaseQueue rather than the rushable queue. Completing an item marks the technology as researched
 * and raises an event. A newly queued technology may start with some progress when other empires
 * already know it.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Empires.Core
{
    public sealed class ResearchQueue : BaseQueue<Technology>
    {
        private readonly Empire empire;

        public ResearchQueue(Empire empire)
        {
            Contract.Requires<ArgumentNullException>(empire != null);
            this.empire = empire;
        }

        [Pure]
        public override Empire Owner
        {
            get { return empire; }
        }

        [Pure]
        public override double UnitsAvailable()
        {
            return empire.TechnologyPointsAvailable();
        }

        protected override void Perform(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            Owner.SetResearched(item.Type);
            Event.Manager.Handle("ResearchTechnology", new Event.Arg("Type", item.Type), new Event.Arg("Empire", Owner));
        }

        protected override void UseRequired(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // empty; no requirement for techs
        }

        protected override void ReturnRequired(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            // empty; no requirements for techs
        }

        [Pure]
        protected override Func<Technology, bool>[] CanAddFunctions()
        {
            // A technology is blocked if it is already researched, if its prerequisite is not, if
            // it is already queued, or if it is marked unresearchable.
            return new Func<Technology, bool>[]
            {
                tech => Owner.HasResearched(tech),
                tech => !Owner.HasResearched(tech.RequiredTechnology),
                tech => Contains(tech),
                tech => tech.IsUnresearchable,
            };
        }

        [Pure]
        protected override int InitialAmount(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null);
            var percentageStart = (double)GameResources.Config["MaxTechnologyPreResearch"];
            // The share of all empires in the universe that have the technology. For example, 2 of
            // 8 gives 0.25.
            var percentageEmpiresResearched = (double)Game.Universe.Empires.Where(empire => empire.HasResearched(item.Type)).Count() / (double)Game.Universe.Empires.Count;
            // The share is capped at the configured maximum and applied to the starting cost. With
            // a share of 0.25, a cap of 0.1 and a cost of 500, the start is floor(0.1 * 500) = 50,
            // and Max keeps the result from going below zero.
            return Math.Max(0, (int)Math.Floor(Math.Min(percentageEmpiresResearched, percentageStart) * item.StartingCost));
        }
    }
}
