using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Empires.Core.Crypto;
using Empires.Core.Event;
using Empires.Core.Serialization;
using Empires.Utils;
using Empires.Utils.Collections;
#if CONTRACTS_FULL
using System.Diagnostics.Contracts;

#endif

namespace Empires.Core {
  public sealed class UnitGroup : Movable, IDeserializable, ISerializable, IHashable {
    #region ////////////////////////////////////////////////////////////////////////// Fields
    readonly int id;
    Empire owner;
    readonly List<Unit> members;
    OnLandform moveOn;
    #endregion ///////////////////////////////////////////////////////////////////////// Fields
    #region ////////////////////////////////////////////////////////////////////////// CheckUnitsOnSameTile
    [Pure]
    public static bool CheckUnitsOnSameTile(IEnumerable<Unit> units) {
      Contract.Requires<ArgumentNullException>(units != null, "units != null");
      if (units.Any()) {
        Tile tile = units.First().Location;
        foreach (Unit unit in units.Skip(1)) {
          if (tile != unit.Location)
            return false;
        }
      }
      return true;
    }
    #endregion ///////////////////////////////////////////////////////////////////////// CheckUnitsOnSameTile
    public UnitGroup(int id, Empire owner, Tile location) : base(location) {
      Contract.Requires<ArgumentNullException>(owner != null);
      members = new List<Unit>();
      moveOn = default(OnLandform);
      this.id = id;
      //DO NOT USE THE OWNER SETTER BECAUSE IT CALLS AND EVENT THAT ASSUMES THE OBJECT IS CREATED.
      this.owner = owner;
    }
    #region ////////////////////////////////////////////////////////////////////////// Properties
    [Pure]
    public int Id { get { return id; } }
    public override Empire Owner {
      [Pure]
      get { return owner; }
      set {
        if (value != owner && value != null) {
          Empire old = owner;
          foreach (Unit member in Members)
            member.Owner = value;
          owner = value;
          Manager.Handle("UnitGroupChangeOwner",
                new Arg("Group", this), new Arg("NewOwner", value), new Arg("OldOwner", old));
        }
      }
    }
    [Pure]
    public IReadOnlyList<Unit> Members { get => members; }
    [Pure]
    public IEnumerable<Unit> CarryingMembers { get => members.Where(unit => unit.Type.Class.IsCarrier()); }
    [Pure]
    public IEnumerable<Unit> CarriedMembers { get => CarryingMembers.SelectMany(unit => unit.UnitsCarrying); }
    [Pure]
    public IEnumerable<Unit> UncarriedMembers { get => members.Except(CarriedMembers).Except(CarryingMembers); }
    [Pure]
    public override OnLandform MoveOn { get => moveOn; }
    #endregion ///////////////////////////////////////////////////////////////////////// Properties
    #region ////////////////////////////////////////////////////////////////////////// IsEmpty
    [Pure]
    public bool IsEmpty() {
      return members.Count == 0;
    }
    #endregion ///////////////////////////////////////////////////////////////////////// IsEmpty
    #region ////////////////////////////////////////////////////////////////////////// Add
    public void Add(Unit unit) {
      Contract.Requires<ArgumentNullException>(unit != null, "unit != null");
      Add(new[] { unit });
    }
    public void Add(IEnumerable<Unit> units) {
      Contract.Requires<ArgumentNullException>(units != null, "units != null");
      Contract.Requires<ArgumentNullException>(Contract.ForAll(units, unit => unit != null));
      foreach (Unit unit in units) {
        if (unit.IsGrouped)
          throw new EmpiresException("Unit (" + unit.Id + ") is already in a group.");
        if (unit.Location != Location)
          throw new EmpiresException("The locations given were not equal (" + (string)unit.Location + ", " +
                (string)Location + ").");
        if (unit.Owner != Owner)
          throw new EmpiresException("The owners of the given items were not equal.");
      }
      foreach (Unit unit in units) {
        members.Add(unit);
        unit.Group = this;
        if (!unit.Type.Class.IsCarrier()) {
          foreach (Unit carrier in CarryingMembers) {
            if (carrier.CanCarry(unit)) {
              carrier.AddUnitToCarry(unit);
              break;
            }
          }
        }
      }
      UpdateValues();
    }
    #endregion ///////////////////////////////////////////////////////////////////////// Add
    #region ////////////////////////////////////////////////////////////////////////// Remove
    public void Remove(Unit unit) {
      if (unit.Group == this) {
        if (unit.UnitsCarrying.Count > 0)
          throw new EmpiresException(
              "This unit is carrying other units, so cannot be removed from the group.");
        members.Remove(unit);
        Unit carrier = unit.CarryingUnit();
        if (carrier != null)
          carrier.RemoveUnitToCarry(unit);
        unit.Group = null;
        UpdateValues();
        return;
      }
      throw new EmpiresException(
        "Unit (" + unit.Id + ") is not in the group (" + Id + ").");
    }

    public void RemoveAll() {
      if (members.Count > 0) {
        Unit[] unitsBeingRemoved = members.ToArray();
        members.Clear();
        foreach (Unit member in unitsBeingRemoved) {
          member.Group = null;
          foreach (Unit unitBeingRemoved in member.UnitsCarrying) {
            member.RemoveUnitToCarry(unitBeingRemoved);
          }
        }
      }
      UpdateValues();
    }
    #endregion ///////////////////////////////////////////////////////////////////////// Remove
    #region ////////////////////////////////////////////////////////////////////////// MissionsMembersCanPerform
    public IEnumerable<UnitMission> MissionsMembersCanPerform() {
      return NamedResource<UnitMission>.All().Where(m => Members.All(u => u.Missions.Contains(m)));
    }
    #endregion ///////////////////////////////////////////////////////////////////////// MissionsMembersCanPerform
    #region ////////////////////////////////////////////////////////////////////////// UpdateValues
    public void UpdateValues() {
      UpdateMaximumMovement();
      RecalculateMovementRemaining();
      UpdateMoveOn();
    }
    #region ////////////////////////////////////////////////////////////////////////// UpdateMaximumMovement
    void UpdateMaximumMovement() {
      maximumMovement = IsEmpty() ? 0 : members.Min(unit => unit.MaximumMovement);
    }
    #endregion ///////////////////////////////////////////////////////////////////////// UpdateMaximumMovement
    #region ////////////////////////////////////////////////////////////////////////// UpdateMovementRemaining
    void RecalculateMovementRemaining() {
      if (IsEmpty()) {
        movementRemaining = 0;
        return;
      }
      movementRemaining = members.Min(unit => unit.MovementRemaining);
      if (movementRemaining > maximumMovement)
        movementRemaining = maximumMovement;
    }
    #endregion ///////////////////////////////////////////////////////////////////////// UpdateMovementRemaining
    #region ////////////////////////////////////////////////////////////////////////// UpdateMoveOn
    void UpdateMoveOn() {
      moveOn.SetTo(members.Any());
      if (CarryingMembers.Any()) {
        IEnumerable<Unit> noncarriedMembers = members.Except(CarriedMembers);
        foreach (Unit noncarriedMember in noncarriedMembers)
          moveOn &= noncarriedMember.Type.Class.MoveOn;
      }
      else {
        foreach (Unit member in members)
          moveOn &= member.Type.Class.MoveOn;
      }
    }
    #endregion ///////////////////////////////////////////////////////////////////////// UpdateMoveOn
    #endregion ///////////////////////////////////////////////////////////////////////// UpdateValues
    #region ////////////////////////////////////////////////////////////////////////// VisibleDistance
    [Pure]
    public int VisibleDistance() {
      return members.Max(unit => unit.VisibleDistance());
    }
    #endregion ///////////////////////////////////////////////////////////////////////// VisibleDistance
    #region ////////////////////////////////////////////////////////////////////////// VisibleTiles
    /// <summary>
    /// Get the tiles that are visible to the group.
    /// </summary>
    [Pure]
    public IEnumerable<Tile> VisibleTiles() {
      return Location.SurroundingTiles(VisibleDistance(), true);
    }
    #endregion ///////////////////////////////////////////////////////////////////////// VisibleTiles
    #region ////////////////////////////////////////////////////////////////////////// Movable Overrides
    #region ////////////////////////////////////////////////////////////////////////// AllowedOn
    [Pure]
    public override bool AllowedOn(Tile tile) {
      Contract.Requires<ArgumentNullException>(tile != null);
      OnLandform moveOn = MoveOn;
      return moveOn.Allowed(tile);
    }
    #endregion ///////////////////////////////////////////////////////////////////////// AllowedOn
    #region ////////////////////////////////////////////////////////////////////////// Move
    internal override bool DoMove(IReadOnlyList<PathMember> tton) {
      if (members.Count == 0)
        throw new EmpiresException("No group members to move.");
      bool conquerWhileMoving = bool.Parse(Owner.Options["ConquerWhileMoving"]);
      Tile from = Location;
      PathMember stoppedOn = null;
      foreach (PathMember member in tton) {
        bool unitsMadeIt = true;
        foreach (Unit unit in members)
          unitsMadeIt &= unit.DoMove(member.Tile, unit.VisibleDistance(), conquerWhileMoving);
        if (unitsMadeIt) {
          stoppedOn = member;
          Location = stoppedOn.Tile;
        }
        else { //Unit was stopped, so this group stops here.
          //If it is null, the group fails to move at all, and units that moved go back.
          foreach (Unit unit in members)
            unit.Location = stoppedOn != null ? stoppedOn.Tile : from;
          break;
        }
      }
      if (stoppedOn != null) {
        foreach (Unit unit in members)
          unit.UseMovement(stoppedOn.Goal);
        UseMovement(stoppedOn.Goal);
      }
      bool completed = (stoppedOn != null && stoppedOn == tton.Last());
      Manager.Handle("UnitGroupMove",
        new Arg("UnitGroup", this),
        new Arg("From", from), new Arg("To", Location),
        new Arg("Path", tton.Select(m => m.Tile).ToArray()),
        new Arg("Reached", stoppedOn != null ? stoppedOn.Tile : null),
        new Arg("Complete", completed));
      return completed;
    }
    #endregion ///////////////////////////////////////////////////////////////////////// Move
    #region ////////////////////////////////////////////////////////////////////////// MovingOnRelief
    [Pure]
    public override bool ShouldPayMovementCost(Relief relief) {
      Contract.Requires<ArgumentNullException>(relief != null);
      return members.Any(unit => unit.ShouldPayMovementCost(relief));
    }
    #endregion ///////////////////////////////////////////////////////////////////////// MovingOnRelief
    #region ////////////////////////////////////////////////////////////////////////// MovingOnFlora
    [Pure]
    public override bool ShouldPayMovementCost(Flora flora) {
      Contract.Requires<ArgumentNullException>(flora != null);
      return members.Any(unit => unit.ShouldPayMovementCost(flora));
    }
    #endregion ///////////////////////////////////////////////////////////////////////// MovingOnFlora
    #region ////////////////////////////////////////////////////////////////////////// MovingOnRiver
    [Pure]
    public override bool ShouldPayRiverMovementCost() {
      return members.Any(unit => unit.ShouldPayRiverMovementCost());
    }
    #endregion ///////////////////////////////////////////////////////////////////////// MovingOnRiver
    #region ////////////////////////////////////////////////////////////////////////// CanTravelOn
    [Pure]
    public override bool CanTravelOn(Improvement improvement) {
      Contract.Requires<ArgumentNullException>(improvement != null);
      return members.All(unit => unit.CanTravelOn(improvement));
    }
    #endregion ///////////////////////////////////////////////////////////////////////// CanTravelOn
    #endregion ///////////////////////////////////////////////////////////////////////// Movable Overrides
    #region ////////////////////////////////////////////////////////////////////////// IDeserializable
    public void Deserialize(Newtonsoft.Json.Linq.JToken root) {
      Contract.Requires<ArgumentNullException>(root != null);
      members.Clear();
      GameResources.Read(root, "MaximumMovement", out maximumMovement, 0d);
      GameResources.Read(root, "MovementRemaining", out movementRemaining, 0d);
      foreach (var child in root["Members"]) {
        Unit unit = World.GetUnit((int)child);
        members.Add(unit);
      }
      UpdateMoveOn();
    }
    #endregion ///////////////////////////////////////////////////////////////////////// IDeserializable
    #region ////////////////////////////////////////////////////////////////////////// ISerializable
    public void Serialize(Newtonsoft.Json.JsonWriter w, SerializeLevel detailLevel) {
      Contract.Requires<ArgumentNullException>(w != null);
      w.WriteStartObject(); {
        w.WritePropertyName("ID");
        w.WriteValue(id);
        w.WritePropertyName("Owner");
        w.WriteValue(owner.Name);
        w.WritePropertyName("Location");
        w.WriteValue(Location.Name);
        w.WritePropertyName("MaximumMovement");
        w.WriteValue(maximumMovement);
        w.WritePropertyName("MovementRemaining");
        w.WriteValue(movementRemaining);
        w.WritePropertyName("MoveOn");
        moveOn.Serialize(w, detailLevel);
        w.WritePropertyName("Members");
        w.WriteStartArray(); {
          foreach (Unit member in members)
            w.WriteValue(member.Id);
        } w.WriteEndArray();
      } w.WriteEndObject();
    }
    #endregion ///////////////////////////////////////////////////////////////////////// ISerializable
    #region ////////////////////////////////////////////////////////////////////////// IHashable
    public override void Hash(Hasher h) {
      Contract.Requires<ArgumentNullException>(h != null);
      base.Hash(h);
      h.Update(id);
      h.Update(owner.Name);
      h.UpdateMany(members, unit => unit.Id, unit => unit.Id);
      h.Update(moveOn);
    }
    #endregion ///////////////////////////////////////////////////////////////////////// IHashable
  }
}
