// The host's part, and no more: what the mod loader and the game do to start the mod, run on the
// stand-ins in stubs/ (engine, game, mod loader).
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using TrollTamerMod;
using UnityEngine;
using UnityEngine.UI;

const float Dt = 0.02f;

// As the mod loader does: find the [BepInPlugin] class in the mod's assembly and add it to a new
// GameObject, whose Awake applies the mod's patches.
Type pluginType = Assembly.Load("TrollTamerMod").GetTypes()
    .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
BepInPlugin info = pluginType.GetCustomAttribute<BepInPlugin>();
Console.WriteLine($"Loading plugin {info.Name} {info.Version}");
new GameObject("BepInEx_Manager").AddComponent(pluginType);

// As the game does: open the title screen and run a few frames.
new GameObject("FejdStartup").AddComponent<FejdStartup>();
for (int i = 0; i < 3; i++) EngineLoop.Step(Dt);
Console.WriteLine("Welcome window open: " + TitleMessage.IsOpen);
Text body = Resources.FindObjectsOfTypeAll<Text>().FirstOrDefault(t => t.name == "Body");
if (body != null) Console.WriteLine("  " + body.text.Split('\n').First(l => l.Trim().Length > 0));

// Into the world: a troll walks to a point some metres ahead and off to the side.
var troll = new GameObject("Troll");
troll.AddComponent<Rigidbody>();
troll.AddComponent<Character>();
BaseAI ai = troll.AddComponent<BaseAI>();
troll.AddComponent<ZNetView>();
Vector3 goal = new Vector3(8f, 0f, 10f);
Console.WriteLine($"Troll spawned at {troll.transform.position}, walking to {goal}");
for (int frame = 1; frame <= 30 * 50; frame++)
{
    bool arrived = ai.MoveTo(Dt, goal, 1f, false);
    EngineLoop.Step(Dt);
    if (arrived)
    {
        Console.WriteLine($"t={Time.time:F1}s arrived at {troll.transform.position}");
        return;
    }
    if (frame % 50 == 0)
        Console.WriteLine($"t={Time.time:F1}s position {troll.transform.position} heading {troll.transform.eulerAngles.y:F0} deg");
}
Console.WriteLine("The troll did not arrive within 30 s");
