// The level as the game would make it: ground, the player's rig, the game's hand poses, a prop with
// its own grip, a crate and a pooled mortar. The tests build the same level.
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

public sealed class Level
{
    /// <summary>
    /// Static, so it holds for every Level built in one process: poses made for the first level are
    /// reused, not made again.
    /// </summary>
    private static bool _posesMade;
    public readonly Hand RightHand;
    public readonly Transform Head;
    public readonly Grip PropGrip, MortarGrip;
    public readonly GameObject Crate, Mortar;

    public Level()
    {
        if (!_posesMade)
        {
            // Hand poses are game assets: made once, they outlive scenes.
            _posesMade = true;
            foreach (string pose in new[] { "SphereGripSmall", "CylinderGripLarge", "CylinderGripSmall" })
                ScriptableObject.CreateInstance<HandPose>().name = pose;
        }
        // A 1 m tall box centred at y = -0.5 spans -1 to 0, so the ground's top is at y = 0.
        Box("Ground", null, new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));

        GameObject rig = new GameObject("[RigManager (Blank)]");
        Player.RigManager = rig.AddComponent<RigManager>();
        // Centred at 0.85 with height 1.7, the body spans y = 0 to 1.7 and stands on the ground.
        GameObject body = Box("PhysicsRig", rig, new Vector3(0f, 0.85f, -1.5f), new Vector3(0.5f, 1.7f, 0.3f));
        body.AddComponent<Rigidbody>().mass = 70f;
        Player.PhysicsRig = body.AddComponent<PhysicsRig>();
        // Node offsets are local to the body's centre, so the head sits at (0, 1.65, -1.5) in the
        // world and the right hand at (0.25, 1.05, -1.2).
        Player.Head = Head = Node("Head", body, new Vector3(0f, 0.8f, 0f)).transform;
        Player.LeftHand = Node("Hand (left)", body, new Vector3(-0.25f, 0.2f, 0.3f)).AddComponent<Hand>();
        Player.RightHand = RightHand = Node("Hand (right)", body, new Vector3(0.25f, 0.2f, 0.3f)).AddComponent<Hand>();
        Player.LeftController = Node("Controller (left)", rig, Vector3.zero).AddComponent<BaseController>();
        Player.RightController = Node("Controller (right)", rig, Vector3.zero).AddComponent<BaseController>();

        GameObject prop = Box("Flashlight", null, new Vector3(-1f, 0.9f, -1f), new Vector3(0.05f, 0.05f, 0.25f));
        prop.AddComponent<Rigidbody>();
        PropGrip = GripOn(Box("Grip", prop, Vector3.zero, Vector3.one), true);
        // Objects are listed in creation order, so index 0 is SphereGripSmall unless another
        // HandPose was made earlier; with none at all, this index throws.
        PropGrip.handPose = (HandPose)Resources.FindObjectsOfTypeAll(typeof(HandPose))[0];
        PropGrip.gripColliders = new Il2CppReferenceArray<Collider>(new Collider[] { PropGrip.GetComponent<Collider>() });

        // Centred at y = 0.4 with side 0.8, the crate rests on the ground.
        Crate = Box("Crate", null, new Vector3(2f, 0.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f));
        Crate.AddComponent<Rigidbody>().mass = 5f;

        // The collider centre (0, 0.4, 0) lifts the 0.8 m box to span y = 0 to 0.8, so the
        // mortar's origin is its base and the child offsets below are heights above it.
        Mortar = Box("MortierManif", null, Vector3.zero, new Vector3(0.3f, 0.8f, 0.3f), new Vector3(0f, 0.4f, 0f));
        Mortar.AddComponent<Rigidbody>().mass = 2f;
        Mortar.AddComponent<Poolee>();
        Node("Muzzle", Mortar, new Vector3(0f, 0.78f, 0f));
        Node("TubeBase", Mortar, new Vector3(0f, 0.1f, 0f));
        Node("FuseTip", Mortar, new Vector3(0.12f, 0.15f, 0f));
        MortarGrip = GripOn(Box("Grip", Mortar, new Vector3(0f, 0.4f, 0f), new Vector3(0.35f, 0.5f, 0.35f)), false);
    }

    // The player grabs what each hand is given, presses both triggers for one frame and lets go.
    public static void Light(GameObject right, GameObject left = null)
    {
        Player.RightHand.m_CurrentAttachedGO = right;
        Player.LeftHand.m_CurrentAttachedGO = left;
        // SetPrimaryButton notes the current frame; RunFrame calls each mod's OnUpdate before
        // advancing frameCount, so the button reads as pressed down in that one frame only, with
        // both hands already holding.
        Player.RightController.SetPrimaryButton(true);
        Player.LeftController.SetPrimaryButton(true);
        Loader.RunFrame(1f / 60f);
        Player.RightController.SetPrimaryButton(false);
        Player.LeftController.SetPrimaryButton(false);
        // Both hands are emptied; left defaults to null, so a one-hand call leaves the left hand
        // holding nothing throughout.
        Player.RightHand.m_CurrentAttachedGO = Player.LeftHand.m_CurrentAttachedGO = null;
    }

    public static GameObject Node(string name, GameObject parent, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        // Without keeping world position, the local position set next is relative to the parent.
        if (parent != null) go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    public static GameObject Box(string name, GameObject parent, Vector3 localPosition, Vector3 size, Vector3 center = default(Vector3))
    {
        GameObject go = Node(name, parent, localPosition);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        return go;
    }

    private static Grip GripOn(GameObject go, bool trigger)
    {
        // A game grip is an Interactable trigger; the mortar's comes from outside the game, plain.
        if (trigger) go.layer = LayerMask.NameToLayer("Interactable");
        go.GetComponent<Collider>().isTrigger = trigger;
        return go.AddComponent<Grip>();
    }
}
