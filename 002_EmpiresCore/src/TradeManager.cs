/*
 * Keeps the list of trade offers one empire has made and moves each offer through creation,
 * offering, acceptance or withdrawal, raising a named game event at each step. A trade is built by
 * CreateTrade, enters the list through Offer, and then leaves it either when the recipient's
 * manager accepts it or when this manager withdraws it. The same list is written to and read back
 * from JSON and is fed into the hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Empires.Core
{
	public sealed class TradeManager : IHashable
	{
		private readonly Empire empire;
		private readonly List<Trade> offers;

		public TradeManager(Empire empire)
		{
			Contract.Requires(empire != null);

			offers = new List<Trade>();
			this.empire = empire;
		}

		/// <summary>
		/// Gets the empire that this instance manages.
		/// </summary>
		[Pure]public Empire Empire => empire;
		/// <summary>
		/// Gets read-only access to all the current offers made by this empire.
		/// </summary>
		[Pure]public IReadOnlyList<Trade> Offers => offers;

		public Trade CreateTrade(Empire to)
		{
			// Creating a trade does not record it; it counts as an offer only after Offer adds it
			// to the list.
			Contract.Requires<EmpiresException>(to != Empire, "Cannot create a trade that will be offered to the trade's creator");
			return new Trade(empire, to);
		}
		public void Offer(Trade trade)
		{
			Contract.Requires<EmpiresException>(trade.From == Empire, "Can only offer trades from this empire.");

			offers.Add(trade);
			Event.Manager.Handle("OfferTrade", new Event.Arg("Empire", empire), new Event.Arg("Trade", trade));
		}
		public void Accept(Trade trade)
		{
			// Accept runs on the recipient's manager but checks the creator's list, so a trade
			// that was never offered or was already withdrawn is refused.
			Contract.Requires<EmpiresException>(trade.To == Empire && trade.From.TradeManager.Offers.Contains(trade), "Offer is not valid.");

			trade.Accept();
			// The event is raised before the trade leaves the creator's list, so handlers still
			// find it among that empire's Offers.
			Event.Manager.Handle("AcceptTrade", new Event.Arg("Empire", empire), new Event.Arg("Trade", trade));
			trade.From.TradeManager.offers.Remove(trade);
		}
		public void Withdraw(Trade trade)
		{
			Contract.Requires<EmpiresException>(trade.From == Empire && Offers.Contains(trade), "Offer is not valid.");

			// Handlers run while the trade is still listed; removal happens only afterwards.
			Event.Manager.Handle("WithdrawTrade", new Event.Arg("Empire", empire), new Event.Arg("Trade", trade));
			offers.Remove(trade);
		}

		public void Deserialize(JToken root)
		{
			// Entries are appended to any existing offers, and "From" and "To" are looked up by
			// name in the universe, so empires must already exist.
			foreach(var t in root["Offers"])
			{
				var from = Game.Universe.GetEmpire((string)t["From"]);
				var to = Game.Universe.GetEmpire((string)t["To"]);
				var trade = new Trade(from, to);
				trade.Deserialize(t);

				offers.Add(trade);
			}
		}
		public void Serialize(JsonWriter w, SerializeLevel detailLevel)
		{
			w.WriteStartObject();
			w.WritePropertyName("Offers");
			w.WriteStartArray();
			foreach(var t in offers)
			{
				t.Serialize(w, detailLevel);
			}
			w.WriteEndArray();
			w.WriteEndObject();
		}
		public void Hash(Hasher h)
		{
			Contract.Requires<ArgumentNullException>(h != null);

			// Only the offers are hashed, not the owning empire.
			h.UpdateMany(offers);
		}
	}
}
