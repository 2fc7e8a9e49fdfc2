namespace TrollTamerMod
{
    /// <summary>
    /// Tame state that the locomotion patches read from the troll's ZDO.
    /// </summary>
    public static class TrollTamePatches
    {
        // The tame menu's freeze mode writes this flag on the troll's ZDO.
        public static readonly int HashFrozen = "TrollTamer_Frozen".GetStableHashCode();

        public static bool IsFrozenTroll(Character c)
        {
            if (c == null) return false;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            ZDO zdo = nv.GetZDO();
            return zdo != null && zdo.GetBool(HashFrozen, false);
        }
    }
}
