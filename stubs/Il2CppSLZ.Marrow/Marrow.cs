// Stand-in for the game's own types (Il2CppSLZ.Marrow, Il2CppSLZ.Marrow.Pool) with the members the
// mod and the host use; the game's logic behind them is not rebuilt.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Grip : MonoBehaviour
    {
        public Il2CppReferenceArray<Collider> gripColliders { get; set; }
        public HandPose handPose { get; set; }
        public Transform targetTransform { get; set; }

        // The game calls this when a hand starts hovering the grip; its highlight is not simulated.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandHoverBegin(Hand hand, bool isInstant) { }
    }

    public class Hand : MonoBehaviour
    {
        public GameObject m_CurrentAttachedGO { get; set; }
    }

    public class HandPose : ScriptableObject { }

    public class InteractableHost : MonoBehaviour { }

    public class BaseController : MonoBehaviour
    {
        private bool _held;
        private int _downFrame = -1;

        // The device: the host holds or releases the primary (trigger) button between frames.
        public void SetPrimaryButton(bool held)
        {
            if (held && !_held) _downFrame = Time.frameCount;
            _held = held;
        }

        // True in the one frame in which the button went down.
        public bool GetPrimaryInteractionButtonDown() { return _held && _downFrame == Time.frameCount; }
    }

    public class RigManager : MonoBehaviour { }

    public class PhysicsRig : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        // Whether the object is back in its pool.
        public bool despawned { get; private set; }

        public void Despawn()
        {
            despawned = true;
            gameObject.SetActive(false);
        }
    }
}
