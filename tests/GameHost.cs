/*
 * Gives each test a fresh world around one plugin instance. Start attaches the plugin once per
 * process, then clears the title message, all other root objects and the language. Run steps the
 * engine at a fixed frame, and Spawn and Box place creatures and obstacles. Parallel tests are off
 * because all of this is static state.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TrollTamerMod.Tests
{
    /// <summary>The host's part, as the example does it: the plugin loaded once, a world built and stepped.</summary>
    public static class GameHost
    {
        public const float Dt = 0.02f;
        private static bool s_loaded;

        /// <summary>Loads the plugin once per process and clears what earlier tests left in the world.</summary>
        public static void Start()
        {
            if (!s_loaded)
            {
                s_loaded = true;
                // The first type in GetTypes order that derives from BaseUnityPlugin and carries
                // BepInPlugin.
                Type plugin = typeof(TrollLocomotion).Assembly.GetTypes()
                    .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
                new GameObject("BepInEx_Manager").AddComponent(plugin);
            }
            TitleMessage.Close();
            // Only root objects are destroyed, and the manager is spared so the plugin stays
            // loaded.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.name != "BepInEx_Manager" && go.transform.parent == null) UnityEngine.Object.Destroy(go);
            Localization.instance.SetLanguage("English");
        }

        public static void Run(float seconds, Action everyFrame = null)
        {
            // Steps are seconds / Dt rounded: Run(0.3f) is 15 steps and Run(15f) is 750.
            for (int i = 0; i < Mathf.RoundToInt(seconds / Dt); i++)
            {
                // The action runs before each step, so a MoveTo call sets the direction that step
                // applies.
                everyFrame?.Invoke();
                EngineLoop.Step(Dt);
            }
        }

        public static BaseAI Spawn(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<Rigidbody>();
            go.AddComponent<Character>();
            // BaseAI's Awake looks up the Character, so Character is added before it.
            BaseAI ai = go.AddComponent<BaseAI>();
            go.AddComponent<ZNetView>();
            return ai;
        }

        public static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public static float Heading(Component c) => c.transform.eulerAngles.y;
    }
}
