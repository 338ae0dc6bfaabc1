// The game's process for the tests: the mod loaded once, through the loader stand-in, from a game
// folder whose sounds are made here; frames, the scene's objects by name, and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Game
{
    public const float Dt = 1f / 60f;
    public static readonly string Sounds;
    public static readonly MelonMod Mod;
    public static readonly string LoadLog;
    private static readonly StringWriter Log = new StringWriter();

    static Game()
    {
        string folder = Directory.CreateTempSubdirectory("mortier").FullName;
        Sounds = Directory.CreateDirectory(Path.Combine(folder, "UserData", "MortierManif")).FullName;
        File.WriteAllBytes(Path.Combine(Sounds, "meche.wav"), Wav(2, 16, 44100, 4410 * 4, 4410 * 4, true));
        File.WriteAllBytes(Path.Combine(Sounds, "depart.wav"), Wav(1, 16, 22050, 44100, 4410, false));
        File.WriteAllBytes(Path.Combine(Sounds, "explosion.wav"), Wav(1, 16, 22050, 22050, 22050, false));
        Directory.SetCurrentDirectory(folder);
        Console.SetOut(Log);
        Mod = Loader.Load(Assembly.Load("MortierManif"));
        LoadLog = TakeLog();
    }

    // A PCM WAV whose data chunk declares one size and holds another, with an odd-sized chunk first if asked.
    public static byte[] Wav(short channels, short bits, int rate, int declared, int present, bool oddChunk)
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + present); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        if (oddChunk) { w.Write("LIST"u8); w.Write(5); w.Write(new byte[6]); }
        w.Write("data"u8); w.Write(declared); w.Write(new byte[present]);
        return ms.ToArray();
    }

    public static string TakeLog()
    {
        string text = Log.ToString();
        Log.GetStringBuilder().Clear();
        return text;
    }

    public static void Run(float seconds, Action eachFrame = null)
    {
        for (int n = (int)Math.Round(seconds / Dt); n > 0; n--)
        {
            Loader.RunFrame(Dt);
            eachFrame?.Invoke();
        }
    }

    public static GameObject RunUntilFirst(string name, float seconds)
    {
        for (int n = (int)(seconds / Dt); n > 0; n--)
        {
            Loader.RunFrame(Dt);
            GameObject found = Named(name).FirstOrDefault();
            if (found != null) return found;
        }
        throw new Exception("no " + name + " after " + seconds + " s");
    }

    public static List<GameObject> Named(string name)
    {
        return Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(g => g.name == name).ToList();
    }

    public static GameObject Ceiling(float height)
    {
        return Level.Box("Ceiling", null, new Vector3(0f, height + 0.5f, 0f), new Vector3(30f, 1f, 30f));
    }
}

// Each test plays in a scene of its own, unloaded after it.
public abstract class SceneTest : IDisposable
{
    protected SceneTest() { Game.TakeLog(); }
    public void Dispose() { Loader.UnloadScene(0, "Test"); }
}
