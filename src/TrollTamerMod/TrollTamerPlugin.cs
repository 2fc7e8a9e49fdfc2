using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace TrollTamerMod
{
    /// <summary>
    /// The mod's entry point: the mod loader adds it to a GameObject, and its Awake applies
    /// every [HarmonyPatch] class of the mod.
    /// </summary>
    [BepInPlugin(Guid, "TrollTamerMod", "1.0.0")]
    public class TrollTamerPlugin : BaseUnityPlugin
    {
        public const string Guid = "trolltamermod";

        private void Awake()
        {
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
