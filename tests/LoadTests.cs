using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Job 1: the loader finds the mod and patches it, the mod reads its WAV files.
public class LoadTests : SceneTest
{
    private static AudioClip Clip(string name)
    {
        return Resources.FindObjectsOfTypeAll(typeof(AudioClip)).Cast<AudioClip>().Last(c => c.name == "MortierManif_" + name);
    }

    [Fact]
    public void The_loader_loads_the_mod_which_reads_its_sounds()
    {
        Assert.Contains("Loaded MortierManif v1.0.0", Game.LoadLog);
        Assert.Contains("[WARNING] [Son] introuvable : " + Path.Combine(Game.Sounds, "crepitement.wav"), Game.LoadLog);
        Assert.Contains("[Son] 3/4 sons chargés", Game.LoadLog);
        // Stereo, behind an odd-sized chunk and its pad byte: 4410 frames at 44100 Hz.
        AudioClip fuse = Clip("meche");
        Assert.Equal(2, fuse.channels);
        Assert.Equal(0.1f, fuse.length, 4);
        // The data chunk declares 1 s, the file holds 0.1 s.
        Assert.Equal(0.1f, Clip("depart").length, 4);
    }

    [Fact]
    public void An_8_bit_file_is_skipped()
    {
        File.WriteAllBytes(Path.Combine(Game.Sounds, "crepitement.wav"), Game.Wav(1, 8, 22050, 2205, 2205, false));
        try
        {
            Game.Mod.OnInitializeMelon();
            Assert.Contains("[Son] 3/4 sons chargés", Game.TakeLog());
        }
        finally { File.Delete(Path.Combine(Game.Sounds, "crepitement.wav")); }
    }
}
