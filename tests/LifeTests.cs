/*
 * Checks how objects leave the scene. A spent mortar's fuse light and hiss go, and ten seconds
 * later both mortars are inactive and the pooled one despawned. A mortar despawned mid-fuse comes
 * back without fuse objects. Sparks, puffs and flashes move, grow or fade and are destroyed,
 * sparks never pass 2000 at once, and after an unload no game object is left while a new Level
 * finds its hand pose again.
 */
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

// Jobs 7, 8 and 9: a spent mortar goes, effects live and die, a scene unload drops everything.
public class LifeTests : SceneTest
{
    [Fact]
    public void A_spent_mortar_goes_out_and_despawns_ten_seconds_after_its_last_shot()
    {
        Level level = new Level();
        GameObject plain = Level.Box("MortierManif (no pool)", null, new Vector3(-3f, 0f, 2f), new Vector3(0.3f, 0.8f, 0.3f));
        Level.Light(level.Mortar, plain);
        // 4 s to the first shot plus seven 2 s gaps reaches the last shot, and the extra half
        // second comes after it; both mortars must still be active then.
        Game.Run(4f + 14f + 0.5f);
        Assert.Empty(Game.Named("MortierManif_FuseLight"));
        Assert.Empty(Game.Named("MortierManif_Son_meche"));
        Assert.True(level.Mortar.activeSelf && plain.activeSelf);
        Game.Run(10f);
        Assert.True(level.Mortar.GetComponent<Poolee>().despawned);
        // The plain box, made without a pool, must be inactive as well.
        Assert.False(level.Mortar.activeSelf || plain.activeSelf);
        Assert.Equal(6, Game.Named("MortierManif_Puff").Count(p => p.transform.position.y < 1f));
    }

    [Fact]
    public void A_mortar_despawned_while_its_fuse_burns_comes_back_from_its_pool_without_the_fuse()
    {
        Level level = new Level();
        Level.Light(level.Mortar);
        Game.Run(1f);
        level.Mortar.GetComponent<Poolee>().Despawn();
        Game.Run(0.5f);
        level.Mortar.SetActive(true);
        Assert.Empty(Game.Named("MortierManif_FuseLight"));
        Assert.Empty(Game.Named("MortierManif_Son_meche"));
    }

    [Fact]
    public void Sparks_puffs_and_flashes_move_grow_fade_and_are_destroyed()
    {
        Level level = new Level();
        Game.Ceiling(2f);
        Level.Light(level.Mortar);
        Vector3 at = Game.RunUntilFirst("MortierManif_Son_explosion", 4.5f).transform.position;
        GameObject[] sparks = Game.Named("MortierManif_Spark").ToArray();
        Vector3[] from = sparks.Select(s => s.transform.position).ToArray();
        // Of the two flashes, the one with full blue is followed.
        Light flash = Game.Named("MortierManif_Flash").Select(f => f.GetComponent<Light>()).First(l => l.color.b == 1f);
        GameObject puff = Game.Named("MortierManif_Puff").First(p => Vector3.Distance(p.transform.position, at) < 2f);
        float flashFrom = flash.intensity, puffFrom = puff.transform.localScale.x;

        Game.Run(0.5f);
        // Sparks already destroyed are skipped, and each living one must have left its starting
        // position.
        Assert.All(sparks.Where(s => s != null), s => Assert.NotEqual(from[System.Array.IndexOf(sparks, s)], s.transform.position));
        Assert.True(flash.intensity < flashFrom);
        Assert.True(puff.transform.localScale.x > puffFrom);
        Game.Run(5f);
        // After 5.5 s in all, every spark, the flash and the puff must compare equal to null, as
        // destroyed objects do in Unity.
        Assert.True(sparks.All(s => s == null) && flash == null && puff == null);
    }

    [Fact]
    public void Sparks_stay_within_their_cap()
    {
        Level level = new Level();
        Game.Ceiling(2f);
        // Twelve plain mortar boxes stand 2 m apart along x, from -11 to 11, and are lit two at a
        // time.
        GameObject[] mortars = Enumerable.Range(0, 12)
            .Select(i => Level.Box("MortierManif " + i, null, new Vector3(i * 2f - 11f, 0f, 5f), new Vector3(0.3f, 0.8f, 0.3f))).ToArray();
        for (int i = 0; i < 12; i += 2) Level.Light(mortars[i], mortars[i + 1]);
        int most = 0;
        // most records the largest spark count seen after any frame. It must reach 2000 exactly
        // and never go past it.
        Game.Run(6f, () => most = System.Math.Max(most, Game.Named("MortierManif_Spark").Count));
        Assert.Equal(2000, most);
    }

    [Fact]
    public void A_scene_unload_drops_everything_and_the_next_scene_starts_clean()
    {
        Level level = new Level();
        Game.Ceiling(2f);
        Level.Light(level.Mortar);
        Game.RunUntilFirst("MortierManif_Son_explosion", 4.5f);
        // The scene is unloaded mid-test; SceneTest's own Dispose later unloads the emptied scene
        // again.
        Dispose();
        Game.Run(1f);
        Assert.Empty(Object.FindObjectsOfType(typeof(GameObject)));
        Game.TakeLog();

        new Level();
        Game.Run(0.5f);
        // A second Level in the clean scene must find the hand pose anew.
        Assert.Contains("[Grip] Pose de main trouvée : CylinderGripSmall", Game.TakeLog());
    }
}
