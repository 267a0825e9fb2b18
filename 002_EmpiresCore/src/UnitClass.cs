using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Empires.Utils;
#if CONTRACTS_FULL
using System.Diagnostics.Contracts;
#endif

namespace Empires.Core {
  public sealed class UnitClass : NamedResource<UnitClass> {
    //Something is either Land, Air or Sea, but not 2 or more
    public enum Type { Land, Air, Sea }

    #region ////////////////////////////////////////////////////////////////////////// jsonResult
    string name;
    Type type;
    IReadOnlyList<Relief> paysMovementCostRelief;
    IReadOnlyList<Flora> paysMovementCostFlora;
    bool paysMovementCostRiver;
    Technology paysMovementCostRiverStopsWith;
    Building requiredBuilding = null;
    IReadOnlyList<UnitClass> canAttack;
    IReadOnlyList<UnitClass> canCarry;
    IReadOnlyList<UnitMission> missions;
    #endregion ///////////////////////////////////////////////////////////////////////// jsonResult
    [Pure]
    public static implicit operator UnitClass(string name) {
      return Obtain(name);
    }

    private readonly OnLandform moveOn = default(OnLandform);

    private UnitClass(Newtonsoft.Json.Linq.JToken child)
    {
      #region ////////////////////////////////////////////////////////////////////////// Name
      name = (string)child["Name"];
      if (name == null)
        throw new EmpiresException("A UnitClass must have a name");
      #endregion ///////////////////////////////////////////////////////////////////////// Name
      GameResources.ReadEnum(child, "Type", out type, Type.Land);

      GameResources.Read<Relief>(child["PaysMovementCost"], "Relief", out paysMovementCostRelief);
      GameResources.Read<Flora>(child["PaysMovementCost"], "Flora", out paysMovementCostFlora);
      var paysMovementCostRiverObj = child["PaysMovementCost"]?["River"];
      if (paysMovementCostRiverObj != null) {
        GameResources.Read(paysMovementCostRiverObj, "Value", out paysMovementCostRiver, false);
        if (paysMovementCostRiver)
          GameResources.Read(paysMovementCostRiverObj, "StopsWith", out paysMovementCostRiverStopsWith, null);
        else
          paysMovementCostRiverStopsWith = null;
      }
      GameResources.Read(child, "CanCarry", out canCarry);
      GameResources.Read(child, "Missions", out missions);
      GameResources.Read(child, "RequiredBuilding", out requiredBuilding, null);
      GameResources.ReadStruct(child, "MoveOn", ref moveOn);
    }
    #region ////////////////////////////////////////////////////////////////////////// Properties
    [Pure]
    public override string Name { get { return name; } }
    [Pure]
    public Building RequiredBuilding { get { return requiredBuilding; } }
    [Pure]
    public IEnumerable<UnitClass> CanAttack { get { return canAttack; } }
    [Pure]
    public IEnumerable<UnitClass> CanCarry { get { return canCarry; } }
    [Pure]
    public OnLandform MoveOn { get { return moveOn; } }
    [Pure]
    public IEnumerable<Relief> PaysReliefMovementCost { get { return paysMovementCostRelief; } }
    [Pure]
    public IEnumerable<Flora> PaysFloraMovementCost { get { return paysMovementCostFlora; } }
    [Pure]
    public IEnumerable<UnitMission> Missions { get { return missions; } }
    [Pure]
    public bool PaysRiverMovementCost { get { return paysMovementCostRiver; } }
    [Pure]
    public Technology StopsPayingRiverMovementCostWith { get { return paysMovementCostRiverStopsWith; } }
    #endregion ///////////////////////////////////////////////////////////////////////// Properties
    #region ////////////////////////////////////////////////////////////////////////// IsCarrier
    [Pure]
    public bool IsCarrier() {
      return canCarry.Any();
    }
    #endregion ///////////////////////////////////////////////////////////////////////// IsCarrier
    #region ////////////////////////////////////////////////////////////////////////// CanTravelOn
    public bool CanTravelOn(Improvement improvement) {
      Contract.Requires<ArgumentNullException>(improvement != null, "improvement != null");
      //Cannot travel on impassable improvements.
      if (improvement.TravelableFor == Travelable.None)
        return false;
      //Only land units can travel on land.
      if (type == Type.Land && improvement.TravelableFor == Travelable.Land)
        return true;
      //Only air units can travel in the air.
      if (type == Type.Air && improvement.TravelableFor == Travelable.Air)
        return true;
      //Only sea units can travel in the sea.
      if (type == Type.Sea && improvement.TravelableFor == Travelable.Sea)
        return true;
      return false;
    }
    #endregion ///////////////////////////////////////////////////////////////////////// CanTravelOn
    internal static void LoadAll(string location) {
      using (var sr = File.OpenText(location))
      using (var textReader = new Newtonsoft.Json.JsonTextReader(sr)) {
        Newtonsoft.Json.Linq.JArray jroot = Newtonsoft.Json.Linq.JArray.Load(textReader);
        foreach (var child in jroot)
          items.Add(new UnitClass(child));
        // A second pass reads CanAttack, which names other unit classes, once all are loaded.
        foreach (var child in jroot) {
          UnitClass unitClass = Obtain((string)child["Name"]);
          GameResources.Read(child, "CanAttack", out unitClass.canAttack);
        }
      }
    }
  }
}
