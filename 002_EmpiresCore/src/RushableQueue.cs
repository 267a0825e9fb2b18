/*
 * Lets an empire pay to finish a queued item at once. CostToRush scales the type's rush price by
 * the item's unfinished share. CanRush requires the owner to afford that price and the item to be
 * in this queue. Rush then deducts the price, performs the item and removes it.
 */
using System;
using System.Diagnostics.Contracts;

namespace Empires.Core
{
    /// <summary>
    /// Gamelogic for rushable queues.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class RushableQueue<T> : BaseQueue<T> where T : NamedResource<T>, IQueueable, IRushable
    {
        /// <summary>
        /// How much it would cost to rush this item
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>ResourceDictionary of costs.</returns>
        [Pure]
        public static ResourceDictionary CostToRush(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");
            double percentageRemaining = item.PercentageRemaining;
            var retVal = new ResourceDictionary();

            foreach (var pair in item.Type.RushCost)
            {
                // Rounding up charges at least a partial unit, e.g. cost 30 with 50 of 200 units
                // remaining gives 0.25 and 7.5, charged as 8.
                retVal[pair.Key] = (int)Math.Ceiling(pair.Value * percentageRemaining);
            }

            return retVal;
        }


        [Pure]
        public bool CanRush(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            return Owner.ResourceManager.Enough(CostToRush(item)) && this.Contains(item);
        }

        public bool Rush(Item item)
        {
            Contract.Requires<ArgumentNullException>(item != null, "item");

            bool retVal = CanRush(item);
            if (retVal)
            {
                Owner.ResourceManager.Minus(CostToRush(item));
                Perform(item);
                // Passing false keeps the resources taken when the item was added, so rushing
                // never refunds them.
                RemoveItemAssumingExists(item, false);
            }
            return retVal;
        }
    }
}
