using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

// Jobs 2 and 3: the mortar's grips are set up; hovering grips teaches and completes them.
public class GripTests : SceneTest
{
    [Fact]
    public void A_mortar_grip_gets_its_colliders_layer_and_cylinder_pose_once()
    {
        Level level = new Level();
        Game.Run(1f);
        Grip grip = level.MortarGrip;
        Assert.Same(grip.GetComponent<Collider>(), Assert.Single(grip.gripColliders));
        Assert.Equal(LayerMask.NameToLayer("Interactable"), grip.gameObject.layer);
        // The exact name wins over CylinderGripLarge, which the game lists first.
        Assert.Equal("CylinderGripSmall", grip.handPose.name);
        string log = Game.TakeLog();
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, @"\[Grip\] Grip : pose d'origine=VIDE, pose finale=CylinderGripSmall"));
    }

    [Fact]
    public void Hovering_teaches_the_game_grips_trigger_and_completes_the_mortar_grip()
    {
        Level level = new Level();
        Game.Run(0.5f);
        level.PropGrip.OnHandHoverBegin(level.RightHand, false);
        Assert.True(level.MortarGrip.GetComponent<Collider>().isTrigger);

        level.MortarGrip.handPose = null;
        level.MortarGrip.OnHandHoverBegin(level.RightHand, false);
        Assert.Equal("CylinderGripSmall", level.MortarGrip.handPose.name);
        Assert.Contains("[Grip] MORTIER survolé : MortierManif/Grip | main=Hand (right)", Game.TakeLog());

        // A grip the handler fails on: the failure is logged, the game's call goes on.
        new GameObject(null).AddComponent<Grip>().OnHandHoverBegin(level.RightHand, false);
        Assert.Contains("[ERROR] [Grip] System.NullReferenceException", Game.TakeLog());
    }
}
