// Stand-in for BoneLib's Player: the parts of the player's rig. BoneLib fills them when the game's rig
// spawns; here the host that creates the rig does. Once the rig is destroyed they compare equal to null.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static Transform Head { get; set; }
    }
}
