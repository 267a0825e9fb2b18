/*
 * Models one game unit owned by an empire: its type, strength, experience and promotions, the
 * units it carries inside a group, and a queue of missions. Movement enters through the inherited
 * Move, which lands in DoMove(path). That method steps tile by tile, reveals tiles around each
 * step and may conquer them. Combat runs AttackMove, then ChooseUnitToAttack, then PerformAttack,
 * with a UnitCombat snapshot for each side. Queued missions advance once per end of turn in
 * PerformMissionEndTurn. Changes are announced through Manager.Handle, and Serialize, Deserialize
 * and Hash all cover the same state; Deserialize needs the referenced groups and units to exist in
 * World already.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;
using Empires.Core.Crypto;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Empires.Utils;
using Empires.Utils.Collections;
using Empires.Utils.Numeric;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IndexOutOfRangeException = System.IndexOutOfRangeException;

#endregion

namespace Empires.Core
{
    /// <summary>
    /// Strength runs from 0 up to the type's Strength; a unit whose strength is 0 or below counts
    /// as dead, and the combat code removes it from the world.
    /// </summary>
    public sealed class Unit : Movable, IDeserializable, ISerializable, IHashable
    {
        /// <summary>
        /// Fixed at construction; serialization, hashing and the Carrying arrays use it to refer to
        /// this unit.
        /// </summary>
        private readonly int id;
        private UnitGroup group;
        /// <summary>
        /// Only meaningful while grouped: AddUnitToCarry demands a shared group, and Serialize
        /// writes this list only under GroupID.
        /// </summary>
        private readonly List<Unit> carrying = new List<Unit>();
        private Empire owner;
        private UnitType type;
        private double strength;
        private int experience;
        /// <summary>
        /// Experience already spent on promotions; the amount left to spend is experience minus
        /// experienceUsed.
        /// </summary>
        private int experienceUsed;
        private readonly List<UnitPromotion> promotions = new List<UnitPromotion>();
        /// <summary>
        /// The front entry is the current mission; each entry keeps its own Length counter, which
        /// end of turn counts down.
        /// </summary>
        private readonly LinkedList<MissionDetails> missionQueue = new LinkedList<MissionDetails>();

        public Unit(int id, [NotNull] UnitType type, [NotNull] Empire owner, [NotNull] Tile location)
            : base(location)
        {
            Contract.Requires<ArgumentNullException>(location != null);
            Contract.Requires<ArgumentNullException>(type != null);
            Contract.Requires<ArgumentNullException>(owner != null);

            this.id = id;
            this.owner = owner;
            this.type = type;

            // A new unit starts at its type's full strength with a full movement allowance.
            strength = this.type.Strength;
            maximumMovement = this.type.MaximumMovement;
            movementRemaining = maximumMovement;
        }

        [Pure]
        public int Id
        {
            get { return id; }
        }

        [Pure]
        public override OnLandform MoveOn
        {
            get { return type.Class.MoveOn; }
        }

        public UnitGroup Group
        {
            get { return group; }
            // Accepts a group only if that group already lists this unit, and clears to null only
            // once the group no longer lists it, so the group must update its Members before
            // setting this; any other assignment is silently ignored.
            internal set
            {
                if (value == null)
                {
                    if (group != null && !group.Members.Contains(this))
                    {
                        group = null;
                    }
                }
                else if (value.Members.Contains(this))
                {
                    group = value;
                }
            }
        }

        [Pure]
        public UnitType Type
        {
            get { return type; }
        }

        public override Empire Owner
        {
            [Pure] get { return owner; }
            // Assigning the current owner does nothing and raises no event. A real change first
            // leaves any group, then swaps the owner and reports both old and new owners.
            set
            {
                if (value != owner)
                {
                    Empire old = owner;
                    if (IsGrouped)
                    {
                        Ungroup();
                    }
                    owner = value;
                    Manager.Handle("UnitChangeOwner", new Arg("Unit", this), new Arg("NewOwner", value),
                        new Arg("OldOwner", old));
                }
            }
        }

        [Pure]
        public double Strength
        {
            get { return strength; }
        }

        [Pure]
        public bool IsGrouped
        {
            get { return group != null; }
        }

        /// <summary>
        /// Detaching is left to the group's Remove; this unit's own field is only ever cleared
        /// through the Group setter.
        /// </summary>
        public void Ungroup()
        {
            if (IsGrouped)
            {
                @group.Remove(this);
            }
        }

        [Pure]
        public IReadOnlyList<Unit> UnitsCarrying
        {
            get { return carrying; }
        }

        [Pure]
        public bool CanCarry([NotNull] Unit unit)
        {
            return IsGrouped && ReferenceEquals(@group, unit.group) && type.Class.CanCarry.Contains(unit.Type.Class) &&
                   !(carrying.Count + 1 > Type.NumberOfUnitsCanCarry);
        }

        /// <summary>
        /// Checks run in order: same group, an allowed unit class, then spare capacity. Each
        /// failure throws an EmpiresException with its own message.
        /// </summary>
        public void AddUnitToCarry([NotNull] Unit unit)
        {
            if (IsGrouped && ReferenceEquals(@group, unit.group))
            {
                if (type.Class.CanCarry.Contains(unit.Type.Class))
                {
                    if (carrying.Count + 1 <= Type.NumberOfUnitsCanCarry)
                    {
                        carrying.Add(unit);
                    }
                    else
                    {
                        throw new EmpiresException("Already carrying the maximum number of units possible.");
                    }
                }
                else
                {
                    throw new EmpiresException("Cannot carry this unit class.");
                }
            }
            else
            {
                throw new EmpiresException("Cannot carry unit when not in the same group.");
            }
        }

        /// <summary>
        /// Removing a unit that is not carried leaves the list unchanged.
        /// </summary>
        public void RemoveUnitToCarry([NotNull] Unit unit)
        {
            Contract.Requires<ArgumentNullException>(unit != null, "unit");

            carrying.Remove(unit);
        }


        /// <summary>
        /// Searches the group's carrying members for one whose list holds this unit and returns
        /// null if none does; SingleOrDefault throws if more than one lists it.
        /// </summary>
        public Unit CarryingUnit()
        {
            if (group == null)
            {
                throw new EmpiresException("Unit needs to be grouped to have a carrier");
            }
            return @group.CarryingMembers.SingleOrDefault(carrier => carrier.UnitsCarrying.Contains(this));
        }


        /// <summary>
        /// Does nothing at full strength. Otherwise it adds up a heal rate as a fraction of the
        /// type's full strength and applies it once. The base rate depends on whether this unit's
        /// owner owns the tile, and promotions, nearby units, improvements and buildings all add to
        /// it.
        /// </summary>
        public void Heal()
        {
            if (strength < type.Strength)
            {
                int distance = (int)GameResources.Config["DistantHealPromotionDistance"];

                double healRate = Location.Owner != Owner
                    ? (double)GameResources.Config["UnitBaseHealRate"]
                    : (double)GameResources.Config["UnitHealRateOnOwnedTile"];

                foreach (UnitPromotion promotion in promotions)
                {
                    healRate += promotion.HealRate;
                }

                Tile[] surroundingTiles = Location.SurroundingTiles(distance, true).ToArray();
                // Every unit in the world is checked, whatever its owner, and any one standing
                // within the configured distance adds its promotions' DistantHealRate.
                foreach (Unit unit in World.Units)
                {
                    if (surroundingTiles.Contains(unit.Location))
                    {
                        foreach (UnitPromotion promotion in unit.Promotions)
                        {
                            healRate += promotion.DistantHealRate;
                        }
                    }
                }
                // Improvements and settlement buildings only add to the rate on a tile owned by
                // this unit's owner.
                if (Location.Owner == owner)
                {
                    foreach (Improvement improvement in Location.Improvements)
                    {
                        healRate += improvement.UnitHealRate;
                    }
                    Settlement settlement;
                    if (Location.TryGetSettlement(out settlement))
                    {
                        foreach (Building building in settlement.Buildings)
                        {
                            healRate += building.UnitHealRate;
                        }
                    }
                }
                // Example: type strength 10, current 4, rate 0.2 gives heal 2 and strength 6; a
                // large rate is clamped so strength never passes 10.
                double heal = healRate * type.Strength;
                strength = (heal + strength).Clamp(0, type.Strength);
            }
        }

        [Pure]
        public IReadOnlyList<UnitPromotion> Promotions
        {
            get { return promotions; }
        }

        [Pure]
        private Func<UnitPromotion, bool>[] PromoteFn()
        {
            return new Func<UnitPromotion, bool>[]
            {
                promotion => experienceUsed + promotion.ExperienceRequired > experience,
                promotion => promotion.Requires != null && !Promotions.Contains(promotion.Requires),
                promotion => Promotions.Contains(promotion),
                promotion => !promotion.AppliesTo.Contains(Type.Class)
            };
        }

        [Pure]
        public bool CanPromoteTo([NotNull] UnitPromotion promotion)
        {
            Contract.Requires<ArgumentNullException>(promotion != null);

            return PromoteFn().None(fn => fn(promotion));
        }


        [Pure]
        public IEnumerable<UnitPromotion> CanPromoteTo()
        {
            Func<UnitPromotion, bool>[] fns = PromoteFn();
            return NamedResource<UnitPromotion>.All().Where(promotion => fns.None(fn => fn(promotion)));
        }

        [Pure]
        public bool CanPromote()
        {
            return CanPromoteTo().Any();
        }

        /// <summary>
        /// Charges the experience cost only when the checks pass and the promotion was actually
        /// added.
        /// </summary>
        public bool Promote([NotNull] UnitPromotion promotion)
        {
            Contract.Requires<ArgumentNullException>(promotion != null);

            bool promoted = CanPromoteTo(promotion) && SetPromoted(promotion);
            if (promoted)
            {
                experienceUsed += promotion.ExperienceRequired;
            }
            return promoted;
        }

        /// <summary>
        /// Adds without charging experience or checking prerequisites; it only refuses duplicates
        /// and classes the promotion doesn't apply to. Deserialize uses it for that reason.
        /// </summary>
        public bool SetPromoted([NotNull] UnitPromotion promotion)
        {
            Contract.Requires<ArgumentNullException>(promotion != null, "promotion");

            bool promoted = !promotions.Contains(promotion) && promotion.AppliesTo.Contains(type.Class);
            if (promoted)
            {
                promotions.Add(promotion);
            }
            return promoted;
        }

        /// <summary>
        /// Raises UnitGainedExperience on every call, even when exp is 0.
        /// </summary>
        public void AddExperience(int exp)
        {
            Contract.Requires<ArgumentOutOfRangeException>(exp >= 0);

            experience += exp;
            Manager.Handle("UnitGainedExperience", new Arg("Unit", this));
        }

        [Pure]
        public int Experience
        {
            get { return experience; }
        }

        [Pure]
        public int ExperienceUsed
        {
            get { return experienceUsed; }
        }


        [Pure]
        public ResourceDictionary UpgradeCost([NotNull] UnitType upgrade)
        {
            Contract.Requires<ArgumentNullException>(upgrade != null);

            return Resource.Minus(upgrade.ResourceRequired, Type.ResourceRequired);
        }


        [Pure]
        public bool CanUpgradeTo([NotNull] UnitType upgrade)
        {
            Contract.Requires<ArgumentNullException>(upgrade != null);

            return Owner.ResourceManager.Enough(UpgradeCost(upgrade)) && Owner.HasResearched(upgrade.RequiredTechnology) &&
                   type.UpgradesTo.Contains(upgrade);
        }


        [Pure]
        public IEnumerable<UnitType> CanUpgradeTo()
        {
            return type.UpgradesTo.Where(CanUpgradeTo);
        }


        [Pure]
        public bool CanUpgrade()
        {
            return type.UpgradesTo.Any(CanUpgradeTo);
        }


        /// <summary>
        /// Only the type changes; strength, movement values, promotions and experience stay as they
        /// are. If any CanUpgradeTo check fails it throws instead.
        /// </summary>
        public void Upgrade([NotNull] UnitType upgrade)
        {
            Contract.Requires<ArgumentNullException>(upgrade != null);

            if (CanUpgradeTo(upgrade))
            {
                owner.ResourceManager.Minus(UpgradeCost(upgrade));
                type = upgrade;
            }
            else
            {
                throw new EmpiresException("Cannot upgrade unit as there are no types it can be upgraded to");
            }
        }

        [Pure]
        public int VisibleDistance()
        {
            var distance = 1;
            foreach (UnitPromotion promotion in promotions)
            {
                distance += promotion.VisibilityIncrease;
            }
            if (distance < 0)
            {
                distance = 0;
            }
            return distance;
        }

        [Pure]
        public IEnumerable<Tile> VisibleTiles()
        {
            return Location.SurroundingTiles(VisibleDistance(), true);
        }

        [Pure]
        public override bool AllowedOn([NotNull] Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null);

            // A grouped unit follows its group's landform rules, not its own class's.
            return IsGrouped
                ? Group.MoveOn.Allowed(tile)
                : MoveOn.Allowed(tile);
        }

        public override bool Move(Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null, "to");

            // A grouped unit must move with its group, so moving it alone throws.
            if (IsGrouped)
            {
                throw new EmpiresException(
                    "Cannot move unit on its own when it is in a group. Either ungroup it and then move, or move the group as a whole.");
            }
            return base.Move(to);
        }

        /// <summary>
        /// Stops at the first step that the tile refuses. Movement is charged by the Goal of the
        /// last member reached, and the UnitMove event reports the full path along with how far the
        /// unit got. The owner option is parsed with bool.Parse, so any text other than True or
        /// False throws.
        /// </summary>
        internal override bool DoMove(IReadOnlyList<PathMember> path)
        {
            bool conquerWhileMoving = bool.Parse(Owner.Options["ConquerWhileMoving"]);
            // Visibility is computed once, before the loop, and used for every step.
            int visibility = VisibleDistance();
            Tile tileFrom = Location;
            PathMember reached = null;

            foreach (PathMember member in path)
            {
                if (!DoMove(member.Tile, visibility, conquerWhileMoving))
                {
                    break;
                }
                reached = member;
            }

            if (reached != null)
            {
                UseMovement(reached.Goal);
            }
            // With an empty path, reached stays null, so the short-circuit skips path.Last(),
            // which would otherwise throw on an empty list, and the result is false.
            bool completedPath = reached != null && ReferenceEquals(reached, path.Last());
            Manager.Handle("UnitMove",
                new Arg("Unit", this),
                new Arg("From", tileFrom),
                new Arg("To", Location),
                new Arg("Path", path.Select(m => m.Tile).ToArray()),
                new Arg("Reached", reached != null ? reached.Tile : null),
                new Arg("Complete", completedPath));
            return completedPath;
        }

        /// <summary>
        /// The Location setter signals a refused tile by throwing InvalidDestination, which becomes
        /// false here. After a successful step, tiles within visibility are revealed to the owner,
        /// and the tile is conquered if the option is on.
        /// </summary>
        internal bool DoMove(Tile to, int visibility, bool conquerWhileMoving)
        {
            try
            {
                Location = to;
            }
            catch (InvalidDestination)
            {
                return false;
            }
            foreach (Tile tile in Location.SurroundingTiles(visibility, true))
            {
                Owner.DiscoverTile(tile);
            }
            if (conquerWhileMoving)
            {
                Owner.ConquerTile(Location);
            }
            return true;
        }

        [Pure]
        public override bool ShouldPayMovementCost([NotNull] Relief relief)
        {
            Contract.Requires<ArgumentNullException>(relief != null);

            return type.Class.PaysReliefMovementCost.Contains(relief);
        }

        [Pure]
        public override bool ShouldPayMovementCost([NotNull] Flora flora)
        {
            Contract.Requires<ArgumentNullException>(flora != null);

            return type.Class.PaysFloraMovementCost.Contains(flora);
        }

        /// <summary>
        /// A class that pays river costs stops paying once its owner has researched the class's
        /// stopping technology, if one is set.
        /// </summary>
        [Pure]
        public override bool ShouldPayRiverMovementCost()
        {
            return Type.Class.PaysRiverMovementCost &&
                   (Type.Class.StopsPayingRiverMovementCostWith == null ||
                    !owner.HasResearched(Type.Class.StopsPayingRiverMovementCostWith));
        }

        [Pure]
        public override bool CanTravelOn([NotNull] Improvement improvement)
        {
            Contract.Requires<ArgumentNullException>(improvement != null);

            return type.Class.CanTravelOn(improvement);
        }

        [Pure]
        public bool CanAttack([NotNull] Unit unit)
        {
            Contract.Requires<ArgumentNullException>(unit != null, "unit");

            return Type.Class.CanAttack.Contains(unit.Type.Class);
        }

        [Pure]
        public bool CanAttackThoseOn([NotNull] Tile tile)
        {
            Contract.Requires<ArgumentNullException>(tile != null, "tile");

            // IsEnemyOn is compared with true, so a null answer counts the same as no enemy.
            return tile.UnitsOn.Any(unit => CanAttack(unit)) &&
                   Owner.IsEnemyOn(tile) == true;
        }

        [Pure]
        public bool CanAttackMove([NotNull] Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null, "to");

            return CanAttackThoseOn(to) && CanMove(to);
        }

        /// <summary>
        /// If the target is not the unit's own tile, it first moves to the tile just before the
        /// target on the path, then attacks from there. If the attack is won and no enemy is left,
        /// it tries to move onto the target.
        /// </summary>
        public bool AttackMove([NotNull] Tile to)
        {
            Contract.Requires<ArgumentNullException>(to != null, "to");

            if (!ReferenceEquals(to, Location))
            {
                var path = GetPath(Location, to);
                // The second-to-last path member is the tile next to the target; if the unit
                // already stands there, no move is needed.
                Tile nextToAttackLocation = path[path.Count - 2].Tile;
                if (!ReferenceEquals(nextToAttackLocation, Location))
                {
                    // An approach that stops short leaves the target out of reach.
                    if (!Move(nextToAttackLocation))
                        return false;
                }
            }

            Unit defending = ChooseUnitToAttack(to);

            if (!PerformAttack(defending))
            {
                Manager.Handle("AttackFailed", new Arg("Attacker", this), new Arg("Defender", defending));
                return false;
            }

            Manager.Handle("AttackSucceeded", new Arg("Attacker", this), new Arg("Defender", defending));

            // Covers both false and null. Refusals while moving in are swallowed, so a won attack
            // still returns true.
            if (Owner.IsEnemyOn(to) != true)
            {
                // No units remaining or all remaining units are neutral
                try
                {
                    Move(to);
                }
                catch (EmpiresException)
                {
                    // This can happen if there are only neutral units left.
                }
            }
            return true;
        }

        [Pure]
        private Unit ChooseUnitToAttack(Tile tile)
        {
            Empire[] enemies = Owner.Diplomacy.Enemies().ToArray();
            IEnumerable<Unit> enemyUnits = tile.UnitsOn.Where(unit => enemies.Contains(unit.Owner));
            if (enemyUnits.None())
            {
                throw new EmpiresException("No units on " + tile.Name + " to attack.");
            }
            return enemyUnits.First();
        }

        /// <summary>
        /// Builds a fixed snapshot for each side. The side with the higher FirstStrike strikes
        /// first, and on a tie this unit does. Sides alternate until one reaches 0 strength or five
        /// strikes have been made. Each strike's damage is the striker's Attack × 0.1 minus the
        /// target's Defence × 0.01; Attack 10 against Defence 20 deals 1 − 0.2 = 0.8. Damage of 0
        /// or less is only logged.
        /// </summary>
        private bool PerformAttack(Unit defending)
        {
            var attacker = new UnitCombat(this, defending);
            var opposition = new UnitCombat(defending, this);

            if (opposition.FirstStrike > attacker.FirstStrike)
            {
                UnitCombat temp = attacker;
                attacker = opposition;
                opposition = temp;
            }

            Debug.Info("Attack Details:\r\nAttacker {0}\r\nDefender {1}", attacker, opposition);

            // Five strikes in total means the first striker gets three and the other side two.
            const int numberOfAttacks = 5;
            int attackNo = 0;

            while (attacker.IsAlive() && opposition.IsAlive() && attackNo != numberOfAttacks)
            {
                double damage = attacker.Attack * 0.1 - opposition.Defence * 0.01;
                if (damage <= 0)
                {
                    Debug.Info("Unit " + attacker.Unit.Id + " will do no damage against unit " + opposition.Unit.Id + "\r\n" +
                                    "Damage: " + damage + "(" + attacker.Attack + " * 0.1) - (" + opposition.Defence + "* 0.05)\n");
                }
                else
                {
                    // Damage goes straight to the live strength, while Attack and Defence stay as
                    // the snapshot took them at the start.
                    opposition.Unit.strength -= damage;
                }
                UnitCombat temp = attacker;
                attacker = opposition;
                opposition = temp;
                attackNo += 1;
            }

            // After the swaps this unit may sit in either variable, so both are checked.
            bool thisAlive = (attacker.Unit == this && attacker.IsAlive()) || (opposition.Unit == this && opposition.IsAlive());

            // Both sides end: a dead unit is removed from the world, and a survivor gains
            // experience. If both survive five strikes, both gain experience.
            attacker.End();
            opposition.End();

            return thisAlive;
        }

        /// <summary>
        /// One side's combat numbers, fixed when the fight starts, paired with its opponent.
        /// </summary>
        private class UnitCombat
        {
            public readonly Unit Unit;
            public readonly Unit Against;
            public readonly double Attack;
            public readonly double Defence;
            public readonly double FirstStrike;

            /// <summary>
            /// Unit attacking
            /// </summary>
            public UnitCombat(Unit attacker, Unit defender)
            {
                // Attack and Defence both start from the unit's current strength and are
                // multiplied by 1 plus the bonuses of promotions effective against this defender.
                // Settlement strength adds to both when the unit stands in a settlement. Example:
                // strength 8 with one promotion of Attack 0.5 gives 8 × 1.5 = 12.
                Unit = attacker;
                Against = defender;
                Attack = attacker.Strength;
                Defence = attacker.Strength;
                FirstStrike = 0;

                bool isAttackerInSettlement = attacker.Location.HasSettlement();
                double attackPromoBonus = 1;
                double defencePromoBonus = 1;

                foreach (UnitPromotion promotion in attacker.Promotions)
                {
                    if (promotion.IsEffectiveAgainst(defender))
                    {
                        if (isAttackerInSettlement)
                        {
                            attackPromoBonus += promotion.SettlementStrength;
                            defencePromoBonus += promotion.SettlementStrength;
                        }
                        attackPromoBonus += promotion.Attack;
                        defencePromoBonus += promotion.Defence;
                        FirstStrike += promotion.FirstStrike;
                    }
                }
                Attack *= attackPromoBonus;
                Defence *= defencePromoBonus;
            }

            public void End()
            {
                if (!IsAlive())
                {
                    // Must run after all strikes have landed, since it reads the live strength to
                    // choose between removal and experience.
                    Unit.World.RemoveUnit(Unit);
                }
                else
                {
                    // The experience awarded comes from the opponent's type.
                    Unit.AddExperience(Against.Type.Experience);
                }
            }

            [Pure]
            public bool IsAlive()
            {
                // Reads the live strength, so it sees damage dealt earlier in the fight.
                return Unit.Strength > 0;
            }

            public override string ToString()
            {
                return "Unit: " + Unit.Id + " Attack: " + Attack + " Defence: " + Defence + " First Strike: " + FirstStrike;
            }
        }

        [Pure]
        public IEnumerable<UnitMission> Missions
        {
            // The missions on offer come from the unit's class, not from the unit.
            get { return Type.Class.Missions; }
        }


        [Pure]
        public int MissionQueueLength
        {
            get { return missionQueue.Count; }
        }


        /// <summary>
        /// Gets the current mission of this unit. Will either be null, or the first mission in the queue.
        /// </summary>
        [Pure]
        public UnitMission CurrentMission
        {
            get
            {
                return missionQueue.Count != 0 ? missionQueue.First().Mission : null;
            }
        }


        /// <summary>
        /// Can check whether this unit can perform this mission on tile.
        /// </summary>
        /// <param name="mission">mission to check</param>
        /// <param name="tile">optional tile to check on. If not specified, the units current tile will be used.</param>
        /// <returns>boolean result of whether the performance is possible</returns>
        [Pure]
        public bool CanPerformMission([NotNull] UnitMission mission, Tile tile = null)
        {
            Contract.Requires<ArgumentNullException>(mission != null, "mission");

            // With no tile given, the unit's current tile is used.
            if (tile == null)
            {
                tile = Location;
            }
            return Missions.Contains(mission) && mission.CanPerform(this, tile);
        }

        /// <summary>
        /// Returns false and changes nothing if the mission can't be performed. A mission of length
        /// 0 runs at once and never enters the queue; any other is appended with its own copy of
        /// Length to count down.
        /// </summary>
        public bool EnqueueMission([NotNull] UnitMission mission, Tile tile = null)
        {
            Contract.Requires<ArgumentNullException>(mission != null, "mission");

            if (tile == null)
            {
                tile = Location;
            }
            bool queued = CanPerformMission(mission, tile);
            if (queued)
            {
                if (mission.Length == 0)
                {
                    DoPerformMission(mission, tile);
                }
                else
                {
                    missionQueue.AddLast(new MissionDetails { Mission = mission, Location = tile, Length = mission.Length });
                }
            }
            return queued;
        }

        public void ClearMissionQueue()
        {
            missionQueue.Clear();
        }

        /// <summary>
        /// Handles only the front entry each turn. If the mission can no longer be done, the owner
        /// is notified and the whole queue is cleared, not just that entry.
        /// </summary>
        internal void PerformMissionEndTurn()
        {
            if (missionQueue.Count > 0)
            {
                MissionDetails details = missionQueue.First();
                if (!details.Mission.CanPerform(this, details.Location))
                {
                    Owner.Notify("CannotPerformQueuedMission",
                        "Unit " + Id + " cannot continue performing mission " + details.Mission.Name + " on " +
                        details.Location.Name + ".",
                        new Dictionary<string, string>
                            {
                                {"Unit", Id.ToString()},
                                {"Mission", details.Mission.Name},
                                {"Tile", details.Location.Name}
                            }
                        );
                    ClearMissionQueue();
                    return;
                }

                // Example: Length 3, not incremental: turns one and two count down to 1; turn
                // three reaches 0, performs the mission and dequeues it. An incremental mission
                // performs every turn. A never-ending mission never counts down, so it leaves the
                // queue only when it can no longer be performed.
                if (!details.Mission.LastsForever)
                {
                    details.Length -= 1;
                }
                if (details.Length == 0 || details.Mission.Incremental)
                {
                    DoPerformMission(details.Mission, details.Location);
                }
                // This recheck uses the unit's current Location, not the tile stored with the
                // mission.
                if (details.Length == 0 || !details.Mission.CanPerform(this, Location))
                {
                    missionQueue.RemoveFirst();
                }
            }
        }

        private void DoPerformMission(UnitMission mission, Tile tile)
        {
            mission.Perform(this, tile);
            Manager.Handle("PerformMission", new Arg("Unit", this), new Arg("Mission", mission), new Arg("Tile", tile));
        }



        /// <summary>
        /// Clears groups, promotions, carrying and missions first, so loading into an existing unit
        /// replaces its state rather than merging. ID, Type, Owner and Location, which Serialize
        /// writes, are not read here.
        /// </summary>
        public void Deserialize(JToken root)
        {
            Contract.Requires<ArgumentNullException>(root != null);

            group = null;
            promotions.Clear();
            carrying.Clear();
            missionQueue.Clear();

            JToken token = root["GroupID"];
            if (token != null)
            {
                // Sets the field directly, bypassing the Group setter's membership check; the
                // group and carried units are looked up by id in World.
                group = World.GetUnitGroup((int)token);
                JToken carryingToken = root["Carrying"];
                if (carryingToken != null)
                {
                    foreach (JToken carryingUnit in carryingToken)
                    {
                        carrying.Add(World.GetUnit((int)carryingUnit));
                    }
                }
            }

            GameResources.Read(root, "Strength", out strength);
            GameResources.Read(root, "MaximumMovement", out maximumMovement);
            GameResources.Read(root, "MovementRemaining", out movementRemaining);
            GameResources.Read(root, "Experience", out experience);
            GameResources.Read(root, "ExperienceUsed", out experienceUsed);

            IReadOnlyList<UnitPromotion> unitPromotions;
            GameResources.Read(root, "Promotions", out unitPromotions);
            foreach (UnitPromotion promotion in unitPromotions)
            {
                // Promotions go through SetPromoted, so no experience is charged and entries that
                // are duplicates or don't fit the class are dropped.
                SetPromoted(promotion);
            }
            JToken missions = root["Missions"];
            if (missions != null)
            {
                // The saved Length is restored as it stands, so each mission's countdown resumes
                // where it stopped.
                foreach (JObject jObject in missions.Values<JObject>())
                {
                    var mission = new MissionDetails
                    {
                        Mission = NamedResource<UnitMission>.Obtain((string)jObject["Mission"]),
                        Location = WorldMap.Get((string)jObject["Location"]),
                        Length = (int)jObject["Length"]
                    };
                    missionQueue.AddLast(mission);
                }
            }
        }

        /// <summary>
        /// Mutable, so PerformMissionEndTurn can decrement Length in place inside the queue.
        /// </summary>
        private sealed class MissionDetails
        {
            public UnitMission Mission { get; set; }
            public Tile Location { get; set; }
            public int Length { get; set; }
        }

        /// <summary>
        /// Writes one JSON object. Other objects are referred to by name or id. GroupID and
        /// Carrying appear only when grouped, Promotions and Missions only when not empty, and
        /// MoveOn only at the Detailed level.
        /// </summary>
        public void Serialize(JsonWriter w, SerializeLevel detailLevel)
        {
            Contract.Requires<ArgumentNullException>(w != null);

            w.WriteStartObject();

            w.WritePropertyName("ID");
            w.WriteValue(id);

            w.WritePropertyName("Type");
            w.WriteValue(type.Name);

            w.WritePropertyName("Owner");
            w.WriteValue(owner.Name);

            w.WritePropertyName("Location");
            w.WriteValue(Location.Name);

            if (IsGrouped)
            {
                w.WritePropertyName("GroupID");
                w.WriteValue(group.Id);

                if (carrying.Any())
                {
                    w.WritePropertyName("Carrying");

                    w.WriteStartArray();
                    foreach (Unit unit in carrying)
                    {
                        w.WriteValue(unit.Id);
                    }
                    w.WriteEndArray();
                }
            }

            w.WritePropertyName("MaximumMovement");
            w.WriteValue(maximumMovement);

            w.WritePropertyName("MovementRemaining");
            w.WriteValue(movementRemaining);

            if (detailLevel == SerializeLevel.Detailed)
            {
                w.WritePropertyName("MoveOn");
                MoveOn.Serialize(w, detailLevel);
            }
            w.WritePropertyName("Strength");
            w.WriteValue(strength);

            w.WritePropertyName("Experience");
            w.WriteValue(experience);

            w.WritePropertyName("ExperienceUsed");
            w.WriteValue(experienceUsed);


            if (promotions.Any())
            {
                w.WritePropertyName("Promotions");

                w.WriteStartArray();
                foreach (UnitPromotion promotion in promotions)
                {
                    w.WriteValue(promotion.Name);
                }
                w.WriteEndArray();
            }

            if (missionQueue.Any())
            {
                w.WritePropertyName("Missions");
                w.WriteStartArray();
                foreach (MissionDetails details in missionQueue)
                {
                    w.WriteStartObject();

                    w.WritePropertyName("Mission");
                    w.WriteValue(details.Mission.Name);

                    w.WritePropertyName("Location");
                    w.WriteValue(details.Location.Name);

                    w.WritePropertyName("Length");
                    w.WriteValue(details.Length);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
        }

        /// <summary>
        /// Hashes the same state that Serialize writes, except that mission tiles use Index rather
        /// than Name. Group data is included only when grouped, and the queue is hashed in order,
        /// so reordering missions changes the hash.
        /// </summary>
        public override void Hash(Hasher h)
        {
            Contract.Requires<ArgumentNullException>(h != null);

            base.Hash(h);
            h.Update(id);
            if (group != null)
            {
                h.Update(group.Id);
                h.UpdateMany(carrying, unit => unit.Id, unit => unit.Id);
            }
            h.Update(owner.Name);
            h.Update(type.Name);
            h.Update(strength);
            h.Update(experience);
            h.Update(experienceUsed);
            h.UpdateMany(promotions, promotion => promotion.Name, promotion => promotion.Name);
            foreach (MissionDetails details in missionQueue)
            {
                h.Update(details.Mission.Name);
                h.Update(details.Location.Index);
                h.Update(details.Length);
            }
        }
    }
}
