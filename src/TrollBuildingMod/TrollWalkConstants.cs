namespace TrollBuildingMod;

public static class TrollWalkConstants {
    // ZDO key under which the route walker flags a troll's route as active.
    public static readonly int HashActive = "TrollWalk_Active".GetStableHashCode();
}
