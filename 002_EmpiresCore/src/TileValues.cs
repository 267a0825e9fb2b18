/*
 * Holds tile and settlement yields as plain doubles. Operators build new instances, while
 * PlusEquals and ApplyPercentage change the receiver in place. SettlementValues adds culture and
 * research to the four tile fields. The predicated variants attach an optional named script
 * function, and CheckedPlusEquals consults it before adding. Each type reads its fields from a
 * JSON token through GameResources.Read, writes the same property names back, and feeds its fields
 * to a Hasher in a fixed order: the tile fields, then culture and research, then the predicate
 * name.
 */
using Empires.Core.Crypto;
using Empires.Core.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace Empires.Core {
	/// <summary>
	/// Mutable value bundle, so an instance shared by several owners changes for all of them when
	/// PlusEquals or ApplyPercentage is called on it.
	/// </summary>
	public class TileValues : IDeserializable, ISerializable, IHashable {
		protected double commerce;
		public double Commerce {
			[Pure]
			get { return commerce; }
			set { commerce = value; }
		}

		protected double happiness;
		public double Happiness {
			[Pure]
			get { return happiness; }
			set { happiness = value; }
		}

		protected double population;
		public double Population {
			[Pure]
			get { return population; }
			set { population = value; }
		}

		protected double production;
		public double Production {
			[Pure]
			get { return production; }
			set { production = value; }
		}

		[Pure]
		public override string ToString() {
			// For example, new TileValues(1, 2, 3, 4) prints "(1 2 3 4)". Subclasses rely on the
			// closing parenthesis being the last character when they splice in extra fields.
			return "(" + commerce + " " + happiness + " " + population + " " + production + ")";
		}

		public TileValues(double commerce = 0, double happiness = 0, double population = 0, double production = 0) {
			this.commerce = commerce;
			this.happiness = happiness;
			this.population = population;
			this.production = production;
		}

		[Pure]
		public static TileValues operator +(TileValues left, TileValues right) {
			// Both operands must be non-null, since their fields are read directly. The result is
			// a fresh TileValues even when the operands are subclasses.
			return new TileValues(left.commerce + right.commerce, left.happiness + right.happiness, left.population + right.population, left.production + right.production);
		}

		[Pure]
		public static TileValues operator -(TileValues left, TileValues right) {
			return new TileValues(left.commerce - right.commerce, left.happiness - right.happiness, left.population - right.population, left.production - right.production);
		}

		[Pure]
		public static TileValues operator *(TileValues left, double value) {
			// Scales every field by the same factor, e.g. (2, 0, 4, 1) * 0.5 gives (1, 0, 2, 0.5).
			return new TileValues(left.commerce * value, left.happiness * value, left.population * value, left.production * value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void PlusEquals(TileValues right) {
			commerce += right.Commerce;
			happiness += right.Happiness;
			population += right.Population;
			production += right.Production;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void CheckedPlusEquals(Tile tile, PredicatedTileValues right) {
			if(right.CheckPredicate(tile)) {
				PlusEquals(right);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ApplyPercentage(TileValues sum) {
			commerce += commerce * sum.Commerce;
			happiness += happiness * sum.Happiness;
			population += population * sum.Population;
			production += production * sum.Production;
		}

		public virtual void Deserialize(JToken e) {
			Contract.Requires<ArgumentNullException>(e != null);
			// On a null token all four fields are reset to zero instead of read.
			if(e != null) {
				// Each property is read straight into its field with 0 passed as the fallback
				// argument.
				GameResources.Read(e, "Production", out production, 0);
				GameResources.Read(e, "Population", out population, 0);
				GameResources.Read(e, "Commerce", out commerce, 0);
				GameResources.Read(e, "Happiness", out happiness, 0);
			} else {
				commerce = happiness = population = production = 0;
			}
		}

		public virtual void Serialize(JsonWriter w, SerializeLevel detailLevel) {
			Contract.Requires<ArgumentNullException>(w != null);
			// Writes a single flat object whose property names match those Deserialize reads, so
			// the four values round-trip.
			w.WriteStartObject();
			w.WritePropertyName("Commerce");
			w.WriteValue(commerce);
			w.WritePropertyName("Happiness");
			w.WriteValue(happiness);
			w.WritePropertyName("Population");
			w.WriteValue(population);
			w.WritePropertyName("Production");
			w.WriteValue(production);
			w.WriteEndObject();
		}

		public virtual void Hash(Hasher h) {
			Contract.Requires<ArgumentNullException>(h != null);
			// The field order fixes the digest, so reordering these calls changes every hash
			// produced.
			h.Update(commerce);
			h.Update(happiness);
			h.Update(population);
			h.Update(production);
		}
	}

	/// <summary>
	/// Extends tile values with culture and research, which only settlements carry.
	/// </summary>
	public class SettlementValues : TileValues {
		protected double culture;
		public double Culture {
			[Pure]
			get { return culture; }
			set { culture = value; }
		}

		protected double research;
		public double Research {
			[Pure]
			get { return research; }
			set { research = value; }
		}

		public SettlementValues(double commerce = 0, double happiness = 0, double population = 0, double production = 0, double culture = 0, double research = 0) :
			base(commerce, happiness, population, production) {
			this.culture = culture;
			this.research = research;
		}

		[Pure]
		public static SettlementValues operator +(SettlementValues left, TileValues right) {
			return new SettlementValues(left.commerce + right.Commerce,
				left.happiness + right.Happiness, left.population + right.Population,
				left.production + right.Production, left.culture, left.research);
		}

		[Pure]
		public static SettlementValues operator +(SettlementValues left, SettlementValues right) {
			return new SettlementValues(left.commerce + right.commerce,
				left.happiness + right.happiness, left.population + right.population,
				left.production + right.production, left.culture + right.culture,
				left.research + right.research);
		}

		[Pure]
		public static SettlementValues operator -(SettlementValues left, TileValues right) {
			return new SettlementValues(left.commerce - right.Commerce,
				left.happiness - right.Happiness, left.population - right.Population,
				left.production - right.Production, left.culture, left.research);
		}

		[Pure]
		public static SettlementValues operator -(SettlementValues left, SettlementValues right) {
			return new SettlementValues(left.commerce - right.commerce,
				left.happiness - right.happiness, left.population - right.population,
				left.production - right.production, left.culture - right.culture,
				left.research - right.research);
		}

		[Pure]
		public static SettlementValues operator *(SettlementValues left, TileValues right) {
			return new SettlementValues(left.commerce * right.Commerce,
				left.happiness * right.Happiness, left.population * right.Population,
				left.production * right.Production, left.culture, left.research);
		}

		[Pure]
		public static SettlementValues operator *(SettlementValues left, double value) {
			// Unlike the TileValues overload, scales culture and research too.
			return new SettlementValues(left.commerce * value, left.happiness * value, left.population * value,
				left.production * value, left.culture * value, left.research * value);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void PlusEquals(SettlementValues right) {
			// The base call adds the four tile fields. A caller holding right only as TileValues
			// would bind to the base method and leave culture and research untouched.
			base.PlusEquals(right);
			culture += right.Culture;
			research += right.Research;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void CheckedPlusEquals(Settlement settlement, PredicatedSettlementValues right) {
			if(right.CheckPredicate(settlement)) {
				PlusEquals(right);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ApplyPercentage(SettlementValues sum) {
			// Applies the four tile bonuses first, then the two settlement bonuses in the same
			// way.
			base.ApplyPercentage(sum);
			culture += culture * sum.Culture;
			research += research * sum.Research;
		}

		[Pure]
		public override string ToString() {
			var str = base.ToString();
			// Drops the base's closing parenthesis, so (1, 2, 3, 4, 5, 6) prints "(1 2 3 4 5 6)".
			return str.Substring(0, str.Length - 1) + " " + culture + " " + research + ")";
		}

		public override void Deserialize(JToken e) {
			Contract.Requires<ArgumentNullException>(e != null);
			// The base reads the four shared fields from the same token before the settlement
			// fields are read.
			base.Deserialize(e);
			if(e != null) {
				GameResources.Read(e, "Culture", out culture, 0);
				GameResources.Read(e, "Research", out research, 0);
			} else {
				culture = research = 0;
			}
		}

		public override void Serialize(JsonWriter w, SerializeLevel detailLevel) {
			Contract.Requires<ArgumentNullException>(w != null);
			// Writes all six properties here rather than calling the base, because the base opens
			// and closes its own object.
			w.WriteStartObject();
			w.WritePropertyName("Commerce");
			w.WriteValue(commerce);
			w.WritePropertyName("Happiness");
			w.WriteValue(happiness);
			w.WritePropertyName("Population");
			w.WriteValue(population);
			w.WritePropertyName("Production");
			w.WriteValue(production);
			w.WritePropertyName("Culture");
			w.WriteValue(culture);
			w.WritePropertyName("Research");
			w.WriteValue(research);
			w.WriteEndObject();
		}

		public override void Hash(Hasher h) {
			Contract.Requires<ArgumentNullException>(h != null);
			// Base fields are hashed first, then culture and research.
			base.Hash(h);
			h.Update(culture);
			h.Update(research);
		}
	}

	/// <summary>
	/// Tile values that apply only when a script predicate accepts the tile. The predicate is
	/// resolved by name when the values are loaded.
	/// </summary>
	public class PredicatedTileValues : TileValues {
		/// <summary>
		/// A null predicate means the values apply to every tile.
		/// </summary>
		Func<Tile, bool> predicate;
		string predicateName;

		public PredicatedTileValues(double commerce = 0, double happiness = 0, double population = 0, double production = 0) :
			base(commerce, happiness, population, production) {
		}

		public bool CheckPredicate(Tile tile) {
			// Without a predicate this returns true without calling anything.
			return predicate == null || predicate(tile);
		}

		[Pure]
		public override string ToString() {
			var str = base.ToString();
			// Appends the predicate name, or "-" when none is set, e.g. "(1 2 3 4 -)".
			return str.Substring(0, str.Length - 1) + " " + (predicateName ?? "-") + ")";
		}

		public override void Deserialize(JToken e) {
			Contract.Requires<ArgumentNullException>(e != null);
			base.Deserialize(e);
			// The local shadows the predicate field, which is why the assignments below use this.
			var predicate = e["Predicate"];
			if(predicate != null) {
				this.predicateName = (string)predicate;
				// The named function is fetched from the script scope at this moment, so that
				// scope must already define it when deserialization runs.
				this.predicate = GameResources.ScriptScope.GetVariable<Func<Tile, bool>>(predicateName);
			} else {
				this.predicateName = null;
				// Both fields are cleared, so reusing an instance for a token without Predicate
				// removes any earlier condition.
				this.predicate = null;
			}
		}

		public override void Serialize(JsonWriter w, SerializeLevel detailLevel) {
			Contract.Requires<ArgumentNullException>(w != null);
			w.WriteStartObject();
			w.WritePropertyName("Commerce");
			w.WriteValue(commerce);
			w.WritePropertyName("Happiness");
			w.WriteValue(happiness);
			w.WritePropertyName("Population");
			w.WriteValue(population);
			w.WritePropertyName("Production");
			w.WriteValue(production);
			// The name is written only when a predicate was resolved, keeping the output readable
			// by Deserialize.
			if(predicate != null) {
				w.WritePropertyName("Predicate");
				w.WriteValue(predicateName);
			}
			w.WriteEndObject();
		}

		public override void Hash(Hasher h) {
			Contract.Requires<ArgumentNullException>(h != null);
			base.Hash(h);
			// Hashes the predicate name, which is null when absent, rather than the delegate
			// itself.
			h.Update(predicateName);
		}
	}

	/// <summary>
	/// Settlement counterpart of PredicatedTileValues, gating its six values on a script predicate
	/// over the settlement.
	/// </summary>
	public class PredicatedSettlementValues : SettlementValues {
		Func<Settlement, bool> predicate;
		string predicateName;

		public PredicatedSettlementValues(double commerce = 0, double happiness = 0, double population = 0, double production = 0, double culture = 0, double research = 0) :
			base(commerce, happiness, population, production, culture, research) {
		}

		public bool CheckPredicate(Settlement settlement) {
			return predicate == null || predicate(settlement);
		}

		[Pure]
		public static PredicatedSettlementValues operator *(PredicatedSettlementValues left, double value) {
			// The inherited scalar operator would return a plain SettlementValues, so this
			// overload rebuilds the subclass and copies the predicate and its name. The + and -
			// operators still drop them.
			var result = new PredicatedSettlementValues(left.commerce * value, left.happiness * value, left.population * value,
				left.production * value, left.culture * value, left.research * value);
			result.predicate = left.predicate;
			result.predicateName = left.predicateName;
			return result;
		}

		[Pure]
		public override string ToString() {
			var str = base.ToString();
			// Builds on the settlement text, e.g. "(1 2 3 4 5 6 -)".
			return str.Substring(0, str.Length - 1) + " " + (predicateName ?? "-") + ")";
		}

		public override void Deserialize(JToken e) {
			Contract.Requires<ArgumentNullException>(e != null);
			base.Deserialize(e);
			var predicate = e["Predicate"];
			if(predicate != null) {
				this.predicateName = (string)predicate;
				// Resolved from the script scope now, just as for tiles.
				this.predicate = GameResources.ScriptScope.GetVariable<Func<Settlement, bool>>(predicateName);
			} else {
				this.predicateName = null;
				this.predicate = null;
			}
		}

		public override void Serialize(JsonWriter w, SerializeLevel detailLevel) {
			Contract.Requires<ArgumentNullException>(w != null);
			w.WriteStartObject();
			w.WritePropertyName("Commerce");
			w.WriteValue(commerce);
			w.WritePropertyName("Happiness");
			w.WriteValue(happiness);
			w.WritePropertyName("Population");
			w.WriteValue(population);
			w.WritePropertyName("Production");
			w.WriteValue(production);
			w.WritePropertyName("Culture");
			w.WriteValue(culture);
			w.WritePropertyName("Research");
			w.WriteValue(research);
			// The Predicate property is emitted only when a resolved predicate exists.
			if(predicate != null) {
				w.WritePropertyName("Predicate");
				w.WriteValue(predicateName);
			}
			w.WriteEndObject();
		}

		public override void Hash(Hasher h) {
			Contract.Requires<ArgumentNullException>(h != null);
			base.Hash(h);
			// The name follows all six numeric fields in the hash.
			h.Update(predicateName);
		}
	}
}
