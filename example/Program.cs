// The host's part: the game's process as the mod loader drives it. It loads the mod, makes the level
// and plays a player: hover, grab, trigger, wait, scene unload. Each simulated second it prints what
// the scene shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

const float dt = 1f / 60f;
int frame = 0;
HashSet<int> heard = new HashSet<int>();
List<string> sounds = new List<string>();

Loader.Load(Assembly.Load("MortierManif"));
Level level = new Level();
Run(1f);
level.PropGrip.OnHandHoverBegin(level.RightHand, false);
level.MortarGrip.OnHandHoverBegin(level.RightHand, false);
Level.Light(level.MortarGrip.gameObject);
Run(31f);
Loader.UnloadScene(0, "Level");
Console.WriteLine("Scene unloaded");
Run(1f);

void Run(float seconds)
{
    for (int n = (int)Math.Round(seconds / dt); n > 0; n--)
    {
        Loader.RunFrame(dt);
        foreach (AudioSource s in Object.FindObjectsOfType(typeof(AudioSource)))
            if (s.isPlaying && heard.Add(s.GetInstanceID())) sounds.Add(s.clip.name.Replace("MortierManif_", ""));
        if (++frame % 60 == 0) Report();
    }
}

void Report()
{
    IEnumerable<string> kinds = Object.FindObjectsOfType(typeof(GameObject)).Select(o => o.name)
        .Where(n => n.StartsWith("MortierManif_")).GroupBy(n => n).Select(g => g.Key.Substring(13) + " x" + g.Count());
    string mortar = level.Mortar == null ? "gone" : level.Mortar.GetComponent<Poolee>().despawned ? "back in its pool"
        : level.Mortar.transform.GetComponentInChildren<Light>() != null ? "lit" : "not lit";
    Console.WriteLine(string.Format("[{0,2} s] mortar {1} | crate {2:F2} m/s | sounds: {3} | {4}", frame / 60, mortar,
        level.Crate == null ? 0f : level.Crate.GetComponent<Rigidbody>().velocity.magnitude, string.Join(", ", sounds), string.Join(", ", kinds)));
    sounds.Clear();
}
