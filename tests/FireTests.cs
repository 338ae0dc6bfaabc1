/*
 * Lights mortars in a fresh Level and checks, frame by frame through Game.Run and
 * Game.RunUntilFirst, the objects that appear under known names. It covers the fuse light, hiss
 * and sparks, then eight shots with recoil, flash and a path bent by gravity. It ends with the
 * burst: its flash pair, sparks and puffs, bodies pushed once each, and a sound delayed by
 * distance.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using UnityEngine;
using Xunit;

// Jobs 4, 5 and 6: the trigger lights a held mortar, which fires its shells, which burst.
public class FireTests : SceneTest
{
    [Fact]
    public void The_trigger_lights_a_held_mortar()
    {
        Level level = new Level();
        Level.Light(level.Mortar);
        // Assert.Single makes exactly one fuse light a requirement, and it must hang under
        // FuseTip.
        Light flame = Assert.Single(Game.Named("MortierManif_FuseLight")).GetComponent<Light>();
        Assert.Equal("FuseTip", flame.transform.parent.name);
        AudioSource hiss = Assert.Single(Game.Named("MortierManif_Son_meche")).GetComponent<AudioSource>();
        Assert.True(hiss.loop && hiss.isPlaying);
        // Half a second is 30 frames of Game.Dt, and by then at least one spark must exist.
        Game.Run(0.5f);
        Assert.NotEmpty(Game.Named("MortierManif_Spark"));
    }

    [Fact]
    public void The_trigger_is_ignored_for_a_mortar_not_held_or_already_lit()
    {
        Level level = new Level();
        // Lighting the prop grip's object must spawn no fuse light, and the second Light on the
        // mortar below must not add another.
        Level.Light(level.PropGrip.gameObject);
        Assert.Empty(Game.Named("MortierManif_FuseLight"));
        Level.Light(level.Mortar);
        Level.Light(level.Mortar);
        Assert.Single(Game.Named("MortierManif_FuseLight"));
    }

    [Fact]
    public void A_lit_mortar_fires_eight_shells_two_seconds_apart_along_its_tube()
    {
        Level level = new Level();
        // A -20° turn about z tips the tube's up axis to about (0.34, 0.94, 0). A shell should
        // therefore climb toward +x, and the recoil should push the mortar toward -x and down.
        level.Mortar.transform.rotation = Quaternion.Euler(0f, 0f, -20f);
        Level.Light(level.Mortar);
        // RunUntilFirst looks after each frame and throws if no shell has appeared within 4.2 s.
        GameObject shell = Game.RunUntilFirst("MortierManif_ObusVol", 4.2f);
        Vector3 recoil = level.Mortar.GetComponent<Rigidbody>().velocity;
        Assert.True(recoil.x < 0f && recoil.y < 0f);
        Assert.NotEmpty(Game.Named("MortierManif_Flash"));

        Vector3 p0 = shell.transform.position;
        Game.Run(0.25f);
        Vector3 p1 = shell.transform.position;
        Game.Run(0.25f);
        Vector3 p2 = shell.transform.position;
        // The slope between the last two samples must be at least 0.1 below the slope between the
        // first two, so the path curves downward.
        Assert.True(p1.x > p0.x && p1.y > p0.y);
        // Gravity bends the path down; drag alone would keep it straight.
        Assert.True((p2.y - p1.y) / (p2.x - p1.x) < (p1.y - p0.y) / (p1.x - p0.x) - 0.1f);
        Assert.NotEmpty(Game.Named("MortierManif_Puff"));

        // The first shot's time is when the shell appeared, two quarter-second runs earlier.
        List<float> shots = new List<float> { Time.time - 0.5f };
        HashSet<int> heard = new HashSet<int>();
        // A departure sound counts as a new shot only if its instance id is unseen and it comes
        // more than 1 s after the first. This skips the first shot's own sound, which is still in
        // the scene.
        Game.Run(15f, () =>
        {
            foreach (GameObject s in Game.Named("MortierManif_Son_depart"))
                if (heard.Add(s.GetInstanceID()) && Time.time - shots[0] > 1f) shots.Add(Time.time);
        });
        Assert.Equal(8, shots.Count);
        // Precision 1 rounds both values to one decimal, so each gap must be 2 s within about 0.05
        // s.
        for (int i = 1; i < 8; i++) Assert.Equal(2f, shots[i] - shots[i - 1], 1);
    }

    [Fact]
    public void A_shell_that_hits_something_bursts()
    {
        Level level = new Level();
        // The 1 m slab is centred at 2.5, so its underside is at y = 2, where the burst must
        // happen.
        Game.Ceiling(2f);
        // With the head this far away, the sound must still be silent on the burst's first frame
        // and playing 0.35 s later.
        level.Head.position = new Vector3(0f, 1.7f, 100f);
        Level.Light(level.Mortar);
        GameObject boom = Game.RunUntilFirst("MortierManif_Son_explosion", 4.5f);
        Vector3 at = boom.transform.position;
        Assert.Equal(2f, at.y, 2);
        // Exactly two flashes must sit within 1 cm of the burst point.
        Assert.Equal(2, Game.Named("MortierManif_Flash").Count(f => Vector3.Distance(f.transform.position, at) < 0.01f));
        Assert.True(Game.Named("MortierManif_Spark").Count > 190);
        Assert.True(Game.Named("MortierManif_Puff").Count >= 5);
        Assert.True(level.Crate.GetComponent<Rigidbody>().velocity.x > 0f);
        // Heard 100 m / 343 m/s after the flash.
        AudioSource sound = boom.GetComponent<AudioSource>();
        Assert.False(sound.isPlaying);
        Game.Run(0.35f);
        Assert.True(sound.isPlaying);
        // Embers fall from 0.6 s on.
        Game.Run(0.2f);
        int sparks = Game.Named("MortierManif_Spark").Count;
        Game.Run(0.1f);
        // The runs of 0.35 s and 0.2 s end just before 0.6 s after the burst, and the next 0.1 s
        // spans it, so more than 60 embers must appear.
        Assert.True(Game.Named("MortierManif_Spark").Count > sparks + 60);
    }

    [Fact]
    public void A_shell_passes_through_its_own_mortar()
    {
        Level level = new Level();
        Game.Ceiling(3f);
        // The cap sits 1.5 m up in the shell's way. A burst at the y = 3 ceiling shows the shell
        // went through it.
        Level.Box("Cap", level.Mortar, new Vector3(0f, 1.5f, 0f), new Vector3(0.4f, 0.1f, 0.4f));
        Level.Light(level.Mortar);
        Assert.Equal(3f, Game.RunUntilFirst("MortierManif_Son_explosion", 4.5f).transform.position.y, 2);
    }

    [Fact]
    public void The_blast_pushes_each_body_once_and_not_the_player()
    {
        Level level = new Level();
        Game.Ceiling(2f);
        GameObject single = Level.Box("Crate A", null, new Vector3(2f, 2f, 0f), Vector3.one * 0.5f);
        single.AddComponent<Rigidbody>();
        GameObject twice = Level.Box("Crate B", null, new Vector3(-2f, 2f, 0f), Vector3.one * 0.5f);
        twice.AddComponent<Rigidbody>();
        // Lid gives Crate B a second box. Equal speeds for the two mirrored crates show that B's
        // body was pushed once, not once per collider.
        Level.Box("Lid", twice, Vector3.zero, Vector3.one * 0.5f);
        Level.Light(level.Mortar);
        Game.RunUntilFirst("MortierManif_Son_explosion", 4.5f);
        float speed = single.GetComponent<Rigidbody>().velocity.magnitude;
        Assert.True(speed > 0f);
        Assert.Equal(speed, twice.GetComponent<Rigidbody>().velocity.magnitude, 4);
        // The player's body must not move at all.
        Assert.Equal(0f, Player.PhysicsRig.GetComponent<Rigidbody>().velocity.magnitude);
    }
}
