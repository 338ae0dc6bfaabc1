/*
 * Runs a MelonLoader mod that turns a scene object whose hierarchy name contains the tag into a
 * hand-held firework mortar. OnUpdate rescans grips every half second and checks both hands for a
 * trigger press on a held mortar. It then advances mortars, shells, sparks, flashes, pops, smoke
 * puffs and embers, in that order. A lit mortar counts down a fuse and then fires shells, which
 * are moved in code and swept with raycasts; each shell ends in Burst, which spawns sparks,
 * lights, puffs, delayed embers and pops, a delayed sound and a physics impulse. Every effect is a
 * plain GameObject tracked in a list and destroyed by its own update loop, and sounds come from
 * WAV files decoded once at initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using Grip = Il2CppSLZ.Marrow.Grip;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(MortierManif.Main), "MortierManif", "1.0.0", "MortierManif")]

namespace MortierManif
{
    /// <summary>
    /// All runtime state lives in instance fields. The static _instance lets the static hook
    /// OnGripHover reach instance members such as GetCylinderPose.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// The tag marks mortars (FindMortarRoot matches any Transform whose name contains it),
        /// prefixes the name of every GameObject the mod creates, and names the user-data subfolder
        /// that holds the WAV files.
        /// </summary>
        public const string Tag = "MortierManif";

        /// <summary>
        /// Assigned in OnInitializeMelon; until then OnGripHover returns at once.
        /// </summary>
        private static Main _instance;

        /// <summary>
        /// Each setting is a Cfg whose Value is readonly and set in its constructor, so these
        /// defaults are the values every method reads.
        /// </summary>
        private static readonly Cfg<bool> _enabled = new Cfg<bool>(true);
        /// <summary>
        /// Ignite clamps this to at least 1, so a value of 0 or less still fires one shell.
        /// </summary>
        private static readonly Cfg<int> _shots = new Cfg<int>(8);
        /// <summary>
        /// Seconds between ignition and the first shot.
        /// </summary>
        private static readonly Cfg<float> _fuseTime = new Cfg<float>(4f);
        /// <summary>
        /// Delay between later shots only; the first shot comes on the first Firing frame because
        /// the fuse hands over with Timer at 0.
        /// </summary>
        private static readonly Cfg<float> _shotInterval = new Cfg<float>(2f);
        /// <summary>
        /// Initial shell speed along the tube axis. It also scales BurstAt: at 20, BurstAt =
        /// Range(1.2, 1.7) * 20 / 26, which gives about 0.92 to 1.31 s.
        /// </summary>
        private static readonly Cfg<float> _launchSpeed = new Cfg<float>(20f);
        /// <summary>
        /// When true, a shell bursts only on a raycast hit or after 8 s of flight. When false, it
        /// can also burst at BurstAt or once it falls.
        /// </summary>
        private static readonly Cfg<bool> _impactMode = new Cfg<bool>(true);
        /// <summary>
        /// Blast multiplies this by 1.0 for ground bursts and 0.6 for air bursts, so 25 becomes 25
        /// or 15.
        /// </summary>
        private static readonly Cfg<float> _blastForce = new Cfg<float>(25f);
        private static readonly Cfg<float> _blastRadius = new Cfg<float>(3.5f);
        /// <summary>
        /// When false, rigidbodies under the player's physics-rig root are skipped by Blast. When
        /// true, they receive 30% of the force.
        /// </summary>
        private static readonly Cfg<bool> _blastPlayer = new Cfg<bool>(false);
        /// <summary>
        /// Makes EndFiring return the mortar to Idle so it can be lit again, instead of Spent
        /// followed by despawn.
        /// </summary>
        private static readonly Cfg<bool> _infinite = new Cfg<bool>(false);
        /// <summary>
        /// Recoil impulse is this times 0.6, so 1.2 gives a 0.72 impulse against the firing
        /// direction.
        /// </summary>
        private static readonly Cfg<float> _recoil = new Cfg<float>(1.2f);
        /// <summary>
        /// Multiplies the volume of every sound started through Sfx.Play.
        /// </summary>
        private static readonly Cfg<float> _volume = new Cfg<float>(1f);

        /// <summary>
        /// Colour indices used across the code point into this table: 2 is blue, 3 yellow, 5 white,
        /// 6 orange and 7 light blue. GetMat turns each entry into one material, and _mats has the
        /// same length.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(1.0f, 0.15f, 0.1f), new Color(0.2f, 1.0f, 0.25f), new Color(0.25f, 0.45f, 1.0f),
            new Color(1.0f, 0.85f, 0.2f), new Color(0.85f, 0.3f, 1.0f), new Color(1f, 1f, 1f),
            new Color(1.0f, 0.5f, 0.1f), new Color(0.45f, 0.75f, 1.0f)
        };

        /// <summary>
        /// Puts every tracked mortar back to Idle: it hides the fuse FX and destroys the fuse light
        /// and the looping fuse sound, clearing their references.
        /// </summary>
        private void ReloadAll()
        {
            foreach (Mortar m in _mortars.Values)
            {
                if (m.FxFuse != null) m.FxFuse.gameObject.SetActive(false);
                if (m.FuseLight != null) Object.Destroy(m.FuseLight.gameObject);
                m.FuseLight = null;
                if (m.FuseAudio != null) Object.Destroy(m.FuseAudio.gameObject);
                m.FuseAudio = null;
                m.Phase = MPhase.Idle;
            }
        }

        /// <summary>
        /// Cycle: Idle goes to Fuse on ignition, Fuse goes to Firing when its timer runs out, and
        /// Firing goes to Spent (Idle in infinite mode) after the last shot. Spent goes back to
        /// Idle with a despawn after 10 s.
        /// </summary>
        private enum MPhase { Idle, Fuse, Firing, Spent }

        /// <summary>
        /// A holder for a readonly value.
        /// </summary>
        private sealed class Cfg<T> { public readonly T Value; public Cfg(T v) { Value = v; } }

        /// <summary>
        /// Cached per root GameObject instance ID. Child transforms are looked up by exact name and
        /// may be null, so helpers fall back to Root. Timer means fuse time left, time to the next
        /// shot or time to despawn, depending on Phase.
        /// </summary>
        private class Mortar
        {
            public Transform Root, Muzzle, TubeBase, FuseTip, FxFuse, FxLaunch, FxBurst;
            public Rigidbody Body;
            public MPhase Phase;
            public float Timer;
            public int ShotsLeft;
            public Light FuseLight;
            public AudioSource FuseAudio;
        }
        /// <summary>
        /// Pos and Vel are simulated in code and Go only mirrors Pos. Mortar is the firing root,
        /// which Sweep ignores. BurstAt is the flight age for a timed burst.
        /// </summary>
        private class Shell
        {
            public GameObject Go;
            public Transform Mortar;
            public Vector3 Pos, Vel;
            public float Age, BurstAt;
            public int ColorA, ColorB;
            public Light Glow;
            public Vector3 Spin;
            public float PuffTimer;
        }
        /// <summary>
        /// Life counts down from Max. A non-zero Grow switches scaling from a shrink to a
        /// swell-then-fade curve. Drag and Gravity are per-second rates.
        /// </summary>
        private class Spark
        {
            public GameObject Go;
            public Vector3 Vel;
            public float Life, Max, Size, Drag, Gravity, Grow;
            public bool Flicker;
        }
        /// <summary>
        /// A delayed mini-burst: T is the seconds left before it fires, and only the pop with Sound
        /// set plays audio.
        /// </summary>
        private class Pop { public float T; public Vector3 Pos; public int Color; public bool Sound; }
        /// <summary>
        /// A smoke cluster of three sphere renderers whose scale eases from Size0 to Size1 over
        /// Life. Fire puffs pass through a hot colour ramp before settling on Smoke.
        /// </summary>
        private class Puff
        {
            public GameObject Go;
            public Renderer[] Renderers;
            public Vector3 Vel;
            public float Age, Life, Size0, Size1;
            public bool Fire;
            public Color Smoke;
        }
        /// <summary>
        /// A delayed shower: once T reaches zero, 70 falling sparks spawn around Center within
        /// Radius.
        /// </summary>
        private class Ember { public float T; public Vector3 Center; public float Radius; }
        /// <summary>
        /// A point light whose intensity fades with the square of the remaining fraction of Dur.
        /// </summary>
        private class Flash { public Light Light; public float T, Dur, Intensity; }

        private readonly List<Pop> _pops = new List<Pop>();

        /// <summary>
        /// One block is shared by all puffs. It is cleared and refilled before each use, so puffs
        /// can share _puffMat yet show their own colours.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Created lazily in SpawnPuff from the shader of palette material 0.
        /// </summary>
        private Material _puffMat;
        private readonly List<Puff> _puffs = new List<Puff>();
        /// <summary>
        /// SpawnPuff drops any request past this count without a warning.
        /// </summary>
        private const int MaxPuffs = 450;
        private readonly List<Ember> _embers = new List<Ember>();

        /// <summary>
        /// Keyed by the instance ID of the mortar root's GameObject.
        /// </summary>
        private readonly Dictionary<int, Mortar> _mortars = new Dictionary<int, Mortar>();
        private readonly List<Shell> _shells = new List<Shell>();
        private readonly List<Spark> _sparks = new List<Spark>();
        private readonly List<Flash> _flashes = new List<Flash>();
        /// <summary>
        /// Filled once by GetMat, in Palette order.
        /// </summary>
        private readonly Material[] _mats = new Material[Palette.Length];
        /// <summary>
        /// One cap for every spark, star, fireball and ember; SpawnSpark refuses new ones past it.
        /// </summary>
        private const int MaxSparks = 2000;
        /// <summary>
        /// Set before the shader search, so a failed search is not retried and GetMat keeps
        /// returning the empty slots.
        /// </summary>
        private bool _matsReady;
        /// <summary>
        /// Instance IDs of grips FixMortarGrips has already handled, so each grip is changed and
        /// logged once per scene.
        /// </summary>
        private readonly HashSet<int> _fixedGrips = new HashSet<int>();
        /// <summary>
        /// Starts at 0, so the first OnUpdate scans at once.
        /// </summary>
        private float _gripScanTimer;
        /// <summary>
        /// Reused scratch list for mortar keys to drop after the dictionary loop.
        /// </summary>
        private readonly List<int> _dead = new List<int>();
        /// <summary>
        /// Reused per Blast, so a body with several colliders in range gets only one impulse.
        /// </summary>
        private readonly HashSet<int> _pushed = new HashSet<int>();

        /// <summary>
        /// The sound folder is UserData/&lt;Tag&gt;. Loading happens once, and clips live in a
        /// static dictionary.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _instance = this;
            Sfx.Load(System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, Tag));
        }

        /// <summary>
        /// Only references are dropped here and nothing is destroyed. Materials, clips, the learned
        /// reference layer and the hover log set are kept. _cylinderPose and _fixedGrips are reset,
        /// so the next scene searches for the pose again and re-adjusts its grips.
        /// </summary>
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            _mortars.Clear();
            _shells.Clear();
            _sparks.Clear();
            _flashes.Clear();
            _pops.Clear();
            _puffs.Clear();
            _embers.Clear();
            _fixedGrips.Clear();
            _cylinderPose = null;
            _mortarGrips.Clear();
        }


        public override void OnUpdate()
        {
            if (!_enabled.Value) return;
            // One frame delta feeds every update below.
            float dt = Time.deltaTime;

            _gripScanTimer -= dt;
            // FindObjectsOfType walks the whole scene, so the grip scan runs at most every 0.5 s.
            if (_gripScanTimer <= 0f)
            {
                _gripScanTimer = 0.5f;
                FixMortarGrips();
            }


            // Hand checks need the player rig; effects keep updating without it.
            if (Player.RigManager != null)
            {
                CheckHand(Player.LeftHand, Player.LeftController);
                CheckHand(Player.RightHand, Player.RightController);
            }
            // Mortars update first, so a shell fired this frame moves and sweeps in the same
            // frame, and sparks spawned earlier in the frame already age by dt.
            UpdateMortars(dt);
            UpdateShells(dt);
            UpdateSparks(dt);
            UpdateFlashes(dt);
            UpdatePops(dt);
            UpdatePuffs(dt);
            UpdateEmbers(dt);
        }

        // ---- Réglage des prises du mortier : colliders, calque et pose de main ----

        private void FixMortarGrips()
        {
            // FindObjectsOfType with an Il2Cpp type returns only active grips, as Il2Cpp objects
            // that still need casting.
            Il2CppReferenceArray<Object> all = Object.FindObjectsOfType(Il2CppType.Of<Grip>());
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                // TryCast yields null for an entry that is not a Grip, and the entry is skipped.
                Grip grip = all[i] != null ? all[i].TryCast<Grip>() : null;
                if (grip == null) continue;
                int id = grip.GetInstanceID();
                if (_fixedGrips.Contains(id)) continue;
                // Only grips that sit under a mortar root are adjusted.
                if (FindMortarRoot(grip.transform) == null) continue;

                // Marking first means the grip is never revisited, even if a later step leaves it
                // unchanged.
                _fixedGrips.Add(id);

                // gripColliders devient un Il2CppReferenceArray ? sur ce build.
                if (grip.gripColliders == null || grip.gripColliders.Length == 0)
                {
                    // With an empty gripColliders list, the colliders on the grip's own GameObject
                    // (not its children) are copied into a new Il2Cpp array and assigned.
                    Il2CppArrayBase<Collider> own = grip.GetComponents<Collider>();
                    if (own != null && own.Length > 0)
                    {
                        var arr = new Il2CppReferenceArray<Collider>(own.Length);
                        for (int c = 0; c < own.Length; c++) arr[c] = own[c];
                        grip.gripColliders = arr;
                    }
                }

                // Kept so that ApplyRefToMortars can re-layer this grip once a reference grip is
                // seen.
                _mortarGrips.Add(grip);
                ApplyGripLayer(grip);

                // Records whether a pose existed before the substitution, for the log line.
                bool hadPose = grip.handPose != null;
                if (!hadPose)
                {
                    HandPose pose = GetCylinderPose();
                    if (pose != null) grip.handPose = pose;
                }

                // Only read for the log, to report whether the mortar's body is kinematic.
                Rigidbody rb = grip.GetComponentInParent<Rigidbody>();
                MelonLogger.Msg($"[Grip] {grip.name} : pose d'origine={(hadPose ? grip.handPose.name : "VIDE")}, "
                    + $"pose finale={(grip.handPose != null ? grip.handPose.name : "VIDE")}, "
                    + string.Format("colliders={0}, ", grip.gripColliders != null ? grip.gripColliders.Length : 0)
                    + string.Format("target={0}, kinematic={1}, ", grip.targetTransform != null, rb != null && rb.isKinematic)
                    + $"layer={LayerMask.LayerToName(grip.gameObject.layer)}");
            }
        }

        // Prises ajoutées par le jeu sur les objets normaux (flingues...) : on les lit
        // pour apprendre quel calque et trigger sont les bons.
        private static readonly HashSet<int> _loggedHover = new HashSet<int>();
        /// <summary>
        /// Stays -1 until a non-mortar grip is hovered; until then ApplyGripLayer uses the
        /// "Interactable" layer.
        /// </summary>
        private static int _refLayer = -1;
        private static bool _refTrigger;
        private static bool _refFound;
        /// <summary>
        /// Mortar grips waiting for, or already given, the reference layer. Destroyed entries are
        /// pruned in ApplyRefToMortars.
        /// </summary>
        private static readonly List<Grip> _mortarGrips = new List<Grip>();

        // Le bon calque+trigger est copié SUR LE GRIP MÊME d'une prise du jeu : la main
        // réagit au grip (son surlignage), pas au collider. Plus fiable que des hypothèses.
        internal static void OnGripHover(Grip grip, Hand hand)
        {
            // With no instance yet there is no pose source, so nothing is done.
            if (grip == null || _instance == null) return;
            Transform root = FindMortarRoot(grip.transform);
            int id = grip.GetInstanceID();
            // HashSet.Add returns true only the first time an ID is seen, which limits logging to
            // one line per grip.
            bool first = _loggedHover.Add(id);

            // prise d'un autre objet : on en retient le calque/trigger de son collider
            if (root == null)
            {
                // Only the first hovered non-mortar grip that has a collider becomes the
                // reference. Later grips never replace it, because _refFound stays true.
                Collider col = grip.GetComponent<Collider>();
                if (col != null && !_refFound)
                {
                    _refLayer = col.gameObject.layer;
                    _refTrigger = col.isTrigger;
                    _refFound = true;
                    // Every known mortar grip is re-layered as soon as the reference is learned.
                    ApplyRefToMortars();
                }
                // Logs other grips only while the set holds at most 15 IDs, and mortar grips count
                // toward that limit.
                if (first && _loggedHover.Count <= 15)
                {
                    MelonLogger.Msg("[Grip] autre prise : " + Path(grip.transform)
                        + " | layer=" + LayerMask.LayerToName(grip.gameObject.layer)
                        + (col != null ? $" | collider layer={LayerMask.LayerToName(col.gameObject.layer)} trigger={col.isTrigger}" : " | pas de collider sur l'objet")
                        + string.Format(" | gripColliders={0}", grip.gripColliders != null ? grip.gripColliders.Length : -1));
                }
                return;
            }

            // Covers mortar grips still without a pose when hovered, such as one hovered before
            // the half-second scan reached it.
            if (grip.handPose == null)
            {
                HandPose pose = _instance.GetCylinderPose();
                if (pose != null) grip.handPose = pose;
            }
            if (first)
            {
                MelonLogger.Msg("[Grip] MORTIER survolé : " + Path(grip.transform)
                    + " | main=" + (hand != null ? hand.name : "NULL")
                    + " | pose=" + (grip.handPose != null ? grip.handPose.name : "VIDE") + " "
                    + string.Format("| target={0} | colliders={1} ", grip.targetTransform != null, grip.gripColliders != null ? grip.gripColliders.Length : -1)
                    + string.Format("| host={0}", grip.GetComponentInParent<InteractableHost>() != null));
            }
        }

        /// <summary>
        /// Builds a slash-separated path from the scene root down to t, for example
        /// "Root/Tube/Grip".
        /// </summary>
        private static string Path(Transform t)
        {
            string p = t.name;
            for (Transform x = t.parent; x != null; x = x.parent) p = x.name + "/" + p;
            return p;
        }

        /// <summary>
        /// Uses the learned layer, or "Interactable" when none is known. If NameToLayer returns -1
        /// nothing changes. The trigger flag on the grip's own colliders changes only once a
        /// reference exists.
        /// </summary>
        private static void ApplyGripLayer(Grip grip)
        {
            int layer = _refFound ? _refLayer : LayerMask.NameToLayer("Interactable");
            if (layer < 0) return;
            grip.gameObject.layer = layer;
            Il2CppArrayBase<Collider> cols = grip.GetComponents<Collider>();
            for (int c = 0; c < cols.Length; c++)
                if (_refFound) cols[c].isTrigger = _refTrigger;
        }

        /// <summary>
        /// Iterates backwards so that removing destroyed grips (which compare equal to null in
        /// Unity) does not skip entries.
        /// </summary>
        private static void ApplyRefToMortars()
        {
            for (int i = _mortarGrips.Count - 1; i >= 0; i--)
            {
                if (_mortarGrips[i] == null) { _mortarGrips.RemoveAt(i); continue; }
                ApplyGripLayer(_mortarGrips[i]);
            }
            MelonLogger.Msg($"[Grip] Calque de référence des prises du jeu : {LayerMask.LayerToName(_refLayer)} (trigger={_refTrigger})");
        }




        // ---- Pose de main pour les poignées tubulaires (le mortier) ----
        // Comme un canon/baïonnette : les deux mains se serrent autour du tube.
        private HandPose _cylinderPose;

        /// <summary>
        /// Cached once found. FindObjectsOfTypeAll also returns inactive objects and assets. An
        /// exact name match wins; otherwise the first name containing "Cylinder" is used. A null
        /// result is not cached, so every call repeats the search and the log line.
        /// </summary>
        private HandPose GetCylinderPose()
        {
            if (_cylinderPose != null) return _cylinderPose;
            Il2CppReferenceArray<Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<HandPose>());
            HandPose fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                HandPose p = all[i] != null ? all[i].TryCast<HandPose>() : null;
                if (p == null) continue;
                if (p.name == "CylinderGripSmall") { _cylinderPose = p; break; }            // pose du jeu (l'actuelle)
                if (fallback == null && p.name.Contains("Cylinder")) fallback = p;
            }
            if (_cylinderPose == null) _cylinderPose = fallback;
            MelonLogger.Msg("[Grip] Pose de main trouvée : " + (_cylinderPose != null ? _cylinderPose.name : "aucune")
                + string.Format(" ({0} poses dans le jeu)", all.Length));
            return _cylinderPose;
        }

        /// <summary>
        /// Uses the object the hand currently holds. Ignition happens only on the frame the primary
        /// button goes down and only from Idle, so presses during Fuse, Firing or Spent do nothing.
        /// </summary>
        private void CheckHand(Hand hand, BaseController ctrl)
        {
            if (hand == null || ctrl == null) return;
            GameObject att = hand.m_CurrentAttachedGO;
            if (att == null) return;
            Transform root = FindMortarRoot(att.transform);
            if (root == null) return;

            // proximité non vérifiée ici (déjà tenu en main)
            if (ctrl.GetPrimaryInteractionButtonDown())
            {
                Mortar m = GetMortar(root);
                if (m.Phase == MPhase.Idle) Ignite(m);
            }
        }

        /// <summary>
        /// Keeps walking after a match, so the highest ancestor whose name contains the tag wins.
        /// In "MortierManif/MortierManif_Tube/Grip", the outer object is returned.
        /// </summary>
        private static Transform FindMortarRoot(Transform t)
        {
            Transform found = null;
            while (t != null)
            {
                if (t.name.Contains(Tag)) found = t;   // remonter TOUTE la chaîne pour atteindre la racine
                t = t.parent;
            }
            return found;
        }
        /// <summary>
        /// Includes inactive descendants and the root itself, and returns the first exact name
        /// match in hierarchy order, or null.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            Il2CppArrayBase<Transform> all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++) if (all[i].name == name) return all[i];
            return null;
        }

        /// <summary>
        /// Returns the cached entry unless its Root was destroyed, in which case the entry is
        /// rebuilt and replaces the old one.
        /// </summary>
        private Mortar GetMortar(Transform root)
        {
            int id = root.gameObject.GetInstanceID();
            Mortar m;
            if (_mortars.TryGetValue(id, out m) && m.Root != null) return m;
            m = new Mortar { Root = root };
            // First Rigidbody found on the root or its children; it may be null, and then FireShot
            // skips recoil.
            m.Body = root.GetComponentInChildren<Rigidbody>();
            m.Muzzle = FindDeep(root, "Muzzle");
            m.TubeBase = FindDeep(root, "TubeBase");
            m.FuseTip = FindDeep(root, "FuseTip");
            m.FxFuse = FindDeep(root, "FX_Fuse");
            m.FxLaunch = FindDeep(root, "FX_Launch");
            m.FxBurst = FindDeep(root, "FX_Burst");
            // The three FX children stay inactive and serve as templates: FxLaunch and FxBurst are
            // cloned by SpawnTemplate, and FxFuse is switched on while burning.
            if (m.FxLaunch != null) m.FxLaunch.gameObject.SetActive(false);
            if (m.FxBurst != null) m.FxBurst.gameObject.SetActive(false);
            if (m.FxFuse != null) m.FxFuse.gameObject.SetActive(false);
            _mortars[id] = m;
            return m;
        }

        private void Ignite(Mortar m)
        {
            m.Phase = MPhase.Fuse;
            m.Timer = _fuseTime.Value;
            // Clamped so that at least one shell is fired.
            m.ShotsLeft = Mathf.Max(1, _shots.Value);
            if (m.FxFuse != null) m.FxFuse.gameObject.SetActive(true);

            // La mèche est une FLAMME : on l'éclaire (orange), pas les étincelles
            GameObject lgo = new GameObject(Tag + "_FuseLight");
            // worldPositionStays false puts the light at the fuse transform's origin and makes it
            // follow the mortar.
            lgo.transform.SetParent(FuseTransform(m), false);
            m.FuseLight = lgo.AddComponent<Light>();
            m.FuseLight.type = LightType.Point;
            m.FuseLight.color = new Color(1f, 0.55f, 0.15f);
            m.FuseLight.range = 1.5f;
            m.FuseLight.intensity = 1.5f;

            // A looping sound parented to the fuse, kept so EndFiring can destroy it. It is null
            // if "meche" did not load.
            m.FuseAudio = Sfx.Play("meche", FuseTransform(m).position, 0.7f, 25f, true, FuseTransform(m));
        }

        /// <summary>
        /// Falls back to the root when no FuseTip child exists.
        /// </summary>
        private static Transform FuseTransform(Mortar m) { return m.FuseTip != null ? m.FuseTip : m.Root; }

        /// <summary>
        /// Without a Muzzle child, the point 0.78 units up the root's local Y axis is used, with
        /// the root's scale applied.
        /// </summary>
        private static Vector3 MuzzlePos(Mortar m)
        {
            // position réelle de la bouche du mortier (avec l'animation de tir appliquée)
            return m.Muzzle != null ? m.Muzzle.position : m.Root.TransformPoint(new Vector3(0f, 0.78f, 0f));
        }
        /// <summary>
        /// The tube axis runs from TubeBase to Muzzle. It falls back to the muzzle's or root's up
        /// vector when either child is missing or the two are under 1 mm apart (sqrMagnitude at
        /// most 1e-6).
        /// </summary>
        private static Vector3 MuzzleDir(Mortar m)
        {
            if (m.Muzzle != null && m.TubeBase != null)
            {
                Vector3 d = m.Muzzle.position - m.TubeBase.position;
                if (d.sqrMagnitude > 1e-6f) return d.normalized;
            }
            return m.Muzzle != null ? m.Muzzle.up : m.Root.up;
        }

        /// <summary>
        /// Mortars whose root was destroyed or deactivated are collected first and removed after
        /// the loop, since a Dictionary cannot be modified while being enumerated; their fuse light
        /// and looping fuse sound are destroyed so a pooled mortar does not bring them back.
        /// </summary>
        private void UpdateMortars(float dt)
        {
            _dead.Clear();
            foreach (KeyValuePair<int, Mortar> kv in _mortars)
            {
                Mortar m = kv.Value;
                if (m.Root == null || !m.Root.gameObject.activeInHierarchy)
                {
                    if (m.FuseLight != null) Object.Destroy(m.FuseLight.gameObject);
                    if (m.FuseAudio != null) Object.Destroy(m.FuseAudio.gameObject);
                    _dead.Add(kv.Key); continue;
                }
                // Idle needs no work, so it has no case.
                switch (m.Phase)
                {
                    case MPhase.Fuse:
                        m.Timer -= dt;
                        FuseEffects(m, dt);
                        // Timer is set to 0 so Firing shoots on its first frame. With a 4 s fuse,
                        // 8 shots and a 2 s interval, shots leave at about 4, 6, ... 18 s.
                        if (m.Timer <= 0f) { m.Phase = MPhase.Firing; m.Timer = 0f; }
                        break;
                    case MPhase.Firing:
                        FuseEffects(m, dt);
                        // The fuse keeps burning between shots; only the last shot's EndFiring
                        // puts it out.
                        m.Timer -= dt;
                        if (m.Timer <= 0f)
                        {
                            FireShot(m);
                            m.ShotsLeft--;
                            m.Timer = _shotInterval.Value;
                            // When ShotsLeft reaches 0, EndFiring replaces the Timer just set with
                            // its own 10 s countdown.
                            if (m.ShotsLeft <= 0) EndFiring(m);
                        }
                        break;
                    case MPhase.Spent:
                        m.Timer -= dt;
                        // Phase goes to Idle before the despawn. A deactivated or pooled root is
                        // then collected as dead on the next frame.
                        if (m.Timer <= 0f) { m.Phase = MPhase.Idle; DespawnMortar(m); }
                        break;
                }
            }
            foreach (int id in _dead) _mortars.Remove(id);
        }

        /// <summary>
        /// Flickers the fuse light every frame. Code sparks are drawn only when there is no FX_Fuse
        /// child, on about 60% of frames.
        /// </summary>
        private void FuseEffects(Mortar m, float dt)
        {
            if (m.FuseLight != null) m.FuseLight.intensity = UnityEngine.Random.Range(0.8f, 2.2f);
            if (m.FxFuse == null && UnityEngine.Random.value < 0.6f)
            {
                Vector3 p = FuseTransform(m).position;
                SpawnSpark(p, UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * 0.5f,
                    UnityEngine.Random.value < 0.7f ? 3 : 6, 0.012f, UnityEngine.Random.Range(0.2f, 0.45f), 2f, 2f, true, 0.12f);
            }
        }

        /// <summary>
        /// Shuts down the fuse FX, light and sound.
        /// </summary>
        private void EndFiring(Mortar m)
        {
            if (m.FxFuse != null) m.FxFuse.gameObject.SetActive(false);
            if (m.FuseLight != null) Object.Destroy(m.FuseLight.gameObject);
            m.FuseLight = null;
            if (m.FuseAudio != null) Object.Destroy(m.FuseAudio.gameObject);
            m.FuseAudio = null;
            // mode infini : il repasse en Idle ; sinon l'objet disparaît après 10 s
            m.Phase = _infinite.Value ? MPhase.Idle : MPhase.Spent;
            // Only Spent reads this; in infinite mode Idle ignores it.
            m.Timer = 10f;
        }

        /// <summary>
        /// Leaves three grey puffs, then returns the root to its pool through the nearest Poolee
        /// ancestor. With no Poolee, or if Despawn throws, it only deactivates the root.
        /// </summary>
        private void DespawnMortar(Mortar m)
        {
            Vector3 pos = m.Root.position;
            for (int i = 0; i < 3; i++)
                SpawnPuff(pos + UnityEngine.Random.insideUnitSphere * 0.15f + Vector3.up * 0.3f,
                    Vector3.up * 0.3f, 0.1f, UnityEngine.Random.Range(0.3f, 0.45f), 1.5f, false, new Color(0.6f, 0.6f, 0.62f));
            try
            {
                Poolee p = m.Root.GetComponentInParent<Poolee>();
                if (p != null) { p.Despawn(); return; }
            }
            catch (Exception ex) { MelonLogger.Warning("Despawn : " + ex.Message); }
            m.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Muzzle position and direction are read at shot time, so the shell follows the tube's
        /// current pose.
        /// </summary>
        private void FireShot(Mortar m)
        {
            Vector3 muzzle = MuzzlePos(m);
            Vector3 dir = MuzzleDir(m);
            // Recoil goes only to a non-kinematic body, and its angular velocity is cut to 30% at
            // the same moment.
            if (m.Body != null && !m.Body.isKinematic)
            {
                m.Body.AddForce(-dir * _recoil.Value * 0.6f, ForceMode.Impulse);
                m.Body.angularVelocity *= 0.3f;
            }
            // A launch template, if present, replaces the code flash, sparks and fireball.
            if (m.FxLaunch != null)
                SpawnTemplate(m.FxLaunch, muzzle, Quaternion.LookRotation(dir), 3f);
            else
            {
                AddFlash(muzzle, new Color(1f, 0.75f, 0.35f), 8f, 0.18f, 8f);
                for (int i = 0; i < 28; i++)
                    SpawnSpark(muzzle, dir * UnityEngine.Random.Range(4f, 9f) + UnityEngine.Random.insideUnitSphere * 2.5f,
                        UnityEngine.Random.value < 0.6f ? 6 : 3, 0.018f, UnityEngine.Random.Range(0.2f, 0.5f), 3f, 3f, false, 0.15f);
                // The fireball starts 5 cm past the muzzle.
                SpawnFireball(muzzle + dir * 0.05f, 0.25f, 0.12f, 6);
            }
            Sfx.Play("depart", muzzle, 1f, 120f);

            Shell s = new Shell();
            s.Mortar = m.Root;
            // Starts 2 cm past the muzzle. Sweep also skips colliders under the mortar root, so
            // the tube itself is never hit.
            s.Pos = muzzle + dir * 0.02f;
            s.Vel = dir * _launchSpeed.Value;
            // Flight age for a timed burst, scaled by speed relative to 26: at speed 26 it is 1.2
            // to 1.7 s.
            s.BurstAt = UnityEngine.Random.Range(1.2f, 1.7f) * (_launchSpeed.Value / 26f);
            s.ColorA = 2; s.ColorB = 7;
            // Degrees per second about a random axis, applied in UpdateShells.
            s.Spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(360f, 900f);
            s.Go = CreateShellObject(m, s);
            _shells.Add(s);
        }

        /// <summary>
        /// A 3 cm sphere with its collider and any rigidbody removed, so it never takes part in
        /// physics; UpdateShells moves it. Without a palette material the renderer is disabled and
        /// no trail is added, but the glow light is still created.
        /// </summary>
        private GameObject CreateShellObject(Mortar m, Shell s)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // colliderless: a bullet, not a rigidbody
            go.transform.localScale = Vector3.one * 0.03f;
            Material mat = GetMat(5); // blanc brillant
            Renderer rr = go.GetComponent<Renderer>();
            rr.shadowCastingMode = ShadowCastingMode.Off;
            if (mat != null) rr.sharedMaterial = mat; else rr.enabled = false;
            go.name = Tag + "_ObusVol";
            go.transform.SetParent(null, true);
            go.transform.position = s.Pos;
            go.transform.rotation = UnityEngine.Random.rotation;

            Il2CppArrayBase<Collider> cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) Object.Destroy(cols[i]);
            Il2CppArrayBase<Rigidbody> rbs = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++) Object.Destroy(rbs[i]);

            GameObject lgo = new GameObject("Glow");
            lgo.transform.SetParent(go.transform, false);
            s.Glow = lgo.AddComponent<Light>();
            s.Glow.type = LightType.Point;
            s.Glow.color = new Color(1f, 0.6f, 0.25f);
            s.Glow.range = 6f;
            s.Glow.intensity = 5f;

            if (mat != null)
            {
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.12f;
                tr.startWidth = 0.045f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.05f;
                // The trail uses the yellow palette material while the body uses white.
                tr.sharedMaterial = GetMat(3);
                tr.shadowCastingMode = ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }
            return go;
        }

        /// <summary>
        /// Reverse iteration so that Kill can remove the current index safely.
        /// </summary>
        private void UpdateShells(float dt)
        {
            for (int i = _shells.Count - 1; i >= 0; i--)
            {
                Shell s = _shells[i];
                if (s.Go == null) { _shells.RemoveAt(i); continue; }
                s.Age += dt;

                Vector3 prev = s.Pos;
                // Gravity, then 12%-per-second drag, then position. At 20 m/s straight up and dt
                // 1/60, speed becomes (20 - 0.1635) * 0.998, about 19.80 m/s.
                s.Vel += Physics.gravity * dt;
                s.Vel *= (1f - 0.12f * dt);
                s.Pos += s.Vel * dt;

                // A smoke puff every 0.07 s of flight. PuffTimer starts at 0, so the first puff
                // appears on the first frame.
                s.PuffTimer -= dt;
                if (s.PuffTimer <= 0f)
                {
                    s.PuffTimer = 0.07f;
                    SpawnPuff(s.Pos - s.Vel.normalized * 0.05f, -s.Vel * 0.03f + UnityEngine.Random.insideUnitSphere * 0.15f,
                        0.06f, UnityEngine.Random.Range(0.35f, 0.5f), UnityEngine.Random.Range(1.6f, 2.2f), true, new Color(0.55f, 0.55f, 0.58f));
                }
                // Sparks are scattered along this frame's travel on about 60% of frames.
                if (UnityEngine.Random.value < 0.6f)
                {
                    SpawnSpark(s.Pos - s.Vel * dt * UnityEngine.Random.value,
                        -s.Vel * 0.05f + UnityEngine.Random.insideUnitSphere * 0.8f,
                        UnityEngine.Random.value < 0.5f ? 6 : 3, 0.012f, UnityEngine.Random.Range(0.2f, 0.4f), 1f, 1.5f, true);
                }
                Vector3 hit;
                // Only the segment covered this frame is tested, so a fast shell cannot pass
                // through thin geometry between frames.
                if (Sweep(prev, s.Pos, s.Mortar, s.Age, out hit))
                {
                    Burst(hit, s.ColorA, s.ColorB, true);
                    Kill(s, i);
                }
                else if ((!_impactMode.Value && (s.Age >= s.BurstAt || (s.Age > 0.4f && s.Vel.y < 0f))) || s.Age > 8f)
                {
                    // Air burst at the current position. In any mode a shell bursts after 8 s of
                    // flight. Without impact mode it also bursts at BurstAt, or once it is falling
                    // after 0.4 s.
                    Burst(s.Pos, s.ColorA, s.ColorB, false);
                    Kill(s, i);
                }
                else
                {
                    // Only a shell that is still alive gets its visual moved and spun.
                    s.Go.transform.position = s.Pos;
                    s.Go.transform.Rotate(s.Spin * dt, Space.World);
                }
            }
        }

        /// <summary>
        /// Casts along the segment on every layer, ignoring triggers, and keeps the nearest hit
        /// that is not part of the firing mortar. During the first 0.15 s of flight, hits on the
        /// player are skipped as well. point stays at b when nothing counts.
        /// </summary>
        private static bool Sweep(Vector3 a, Vector3 b, Transform mortar, float age, out Vector3 point)
        {
            point = b;
            Vector3 d = b - a;
            float len = d.magnitude;
            // A step shorter than 1e-5 counts as no hit, which also avoids dividing by zero.
            if (len < 1e-5f) return false;

            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(a, d / len, len, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool any = false;
            Transform playerRoot = Player.PhysicsRig != null ? Player.PhysicsRig.transform.root : null;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;
                Transform t = h.collider.transform;
                if (mortar != null && t.IsChildOf(mortar)) continue;
                // obus qui vient de sortir juste devant mes yeux : je ne m'explose pas au nez
                if (age < 0.15f && playerRoot != null && t.root == playerRoot) continue;
                if (h.distance < best) { best = h.distance; point = h.point; any = true; }
            }
            return any;
        }

        /// <summary>
        /// index must be s's current position in _shells.
        /// </summary>
        private void Kill(Shell s, int index)
        {
            if (s.Go != null) Object.Destroy(s.Go);
            _shells.RemoveAt(index);
        }

        private void Burst(Vector3 pos, int colA, int colB, bool ground)
        {
            Transform tpl = null;
            // Uses the first mortar that has an FX_Burst template and caches it in _anyBurstTpl,
            // so bursts keep the template after that mortar leaves the dictionary.
            foreach (Mortar m in _mortars.Values)
                if (m.FxBurst != null) { tpl = m.FxBurst; break; }
            if (tpl != null) _anyBurstTpl = tpl; else tpl = _anyBurstTpl;
            if (tpl != null)
            {
                SpawnTemplate(tpl, pos, Quaternion.identity, 6f);     // tes effets Unity
            }

            // The sound is delayed by distance over 343 m/s: a burst 100 m from the head is heard
            // about 0.29 s later.
            float delay = Player.Head != null ? Vector3.Distance(Player.Head.position, pos) / 343f : 0f;
            Sfx.Play("explosion", pos, 1f, 400f, false, null, UnityEngine.Random.Range(0.85f, 1.1f), delay);
            // Air bursts get a larger fireball (1.6 against 1), and brighter, wider flashes below.
            SpawnFireball(pos, ground ? 1f : 1.6f, 0.15f, 5);
            // A short white flash and a longer blue one overlap.
            AddFlash(pos, Color.white, ground ? 25f : 45f, 0.2f, ground ? 25f : 60f);
            AddFlash(pos, new Color(0.3f, 0.45f, 1f), ground ? 18f : 30f, 1.8f, ground ? 35f : 80f);

            // Stars are spread evenly over a sphere by FibDir. Ground bursts tilt each direction
            // up by adding 0.35 up before normalizing, and Star then turns any remaining downward
            // part upward.
            int n = ground ? 150 : 190;
            for (int i = 0; i < n; i++)
            {
                Vector3 v = FibDir(i, n);
                if (ground) v = (v + Vector3.up * 0.35f).normalized;
                float speed = UnityEngine.Random.Range(26f, 42f);
                Star(pos, v * speed, UnityEngine.Random.value < 0.6f ? 7 : 2,
                    0.055f, UnityEngine.Random.Range(1.6f, 2.4f), 2.4f, 3.5f, false, UnityEngine.Random.Range(0.3f, 0.45f), ground);
            }
            // Forty slower stars fill the core of the shell.
            for (int i = 0; i < 40; i++)
                Star(pos, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(8f, 16f),
                    7, 0.04f, UnityEngine.Random.Range(1.2f, 1.8f), 1.8f, 3f, false, 0.25f, ground);

            Color smokeNeutral = new Color(0.32f, 0.36f, 0.62f); // bleu-gris froid
            int puffs = ground ? 5 : 6;                           // près du sol : plus dense, en dôme
            for (int i = 0; i < puffs; i++)
            {
                // Ground puffs are mirrored into the upper half, forming a dome.
                Vector3 d = UnityEngine.Random.insideUnitSphere * (ground ? 1.2f : 1.6f);
                if (ground && d.y < 0f) d.y = -d.y;
                SpawnPuff(pos + d, d * 0.35f + Vector3.up * 0.25f, 0.3f, UnityEngine.Random.Range(1.4f, 2.2f),
                    UnityEngine.Random.Range(3.5f, 5f), false, smokeNeutral);
            }

            // An ember shower follows 0.6 s later, with a wider spread for air bursts.
            _embers.Add(new Ember { T = 0.6f, Center = pos, Radius = ground ? 6f : 9f });
            // Half of all bursts add 12 to 21 pops (the integer Range excludes 22). They sit
            // within 8 m, shifted down up to 2 m, fire after 0.8 to 1.7 s, and only the first one
            // sounds.
            if (UnityEngine.Random.value < 0.5f)
            {
                int pops = UnityEngine.Random.Range(12, 22);
                for (int p = 0; p < pops; p++)
                    _pops.Add(new Pop
                    {
                        T = UnityEngine.Random.Range(0.8f, 1.70f),
                        Pos = pos + UnityEngine.Random.insideUnitSphere * 8f + Vector3.down * UnityEngine.Random.Range(0f, 2f),
                        Color = 7,
                        Sound = (p == 0)
                    });
            }
            // Ground bursts push at full force and air bursts at 60%.
            Blast(pos, ground ? 1.0f : 0.6f);
        }

        /// <summary>
        /// Each ember waits out its T, then spawns its shower once and is removed.
        /// </summary>
        private void UpdateEmbers(float dt)
        {
            for (int e = _embers.Count - 1; e >= 0; e--)
            {
                Ember em = _embers[e];
                em.T -= dt;
                if (em.T > 0f) continue;
                // braises qui retombent et s'éteignent (cendres plus sombres, presque éteintes)
                const int count = 70;
                for (int i = 0; i < count; i++)
                {
                    Vector3 p = em.Center + UnityEngine.Random.insideUnitSphere * em.Radius;
                    // Height is reset to between 1 m below the centre and 60% of the radius above
                    // it; the horizontal spread comes from the sphere sample.
                    p.y = em.Center.y + UnityEngine.Random.Range(-1f, em.Radius * 0.6f);
                    // Drifts down at 0.5 to 1.5 m/s. Every third spark is blue and the rest light
                    // blue, and 30% flicker.
                    SpawnSpark(p, new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(-1.5f, -0.5f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                        i % 3 == 0 ? 2 : 7, 0.02f, UnityEngine.Random.Range(2.0f, 3.2f), 0.8f, 1.2f, UnityEngine.Random.value < 0.3f, 0.12f);
                }
                _embers.RemoveAt(e);
            }
        }

        /// <summary>
        /// The puff material is built from palette material 0's shader, so without any palette
        /// shader no puffs appear. Colour comes from the property block rather than the material.
        /// </summary>
        private void SpawnPuff(Vector3 pos, Vector3 vel, float size0, float size1, float life, bool fire, Color smoke)
        {
            if (_puffs.Count >= MaxPuffs) return;
            if (_puffMat == null)
            {
                Material src = GetMat(0);
                if (src == null) return;
                _puffMat = new Material(src.shader);
                _puffMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            GameObject go = new GameObject(Tag + "_Puff");
            go.transform.position = pos;
            go.transform.rotation = UnityEngine.Random.rotation;

            // 2-3 sphères superposées = volume pelucheux (pas une boule lisse)
            Renderer[] rs = new Renderer[3];
            // Three overlapping unit spheres make one puff: the first is centred and the others
            // are offset up to 0.45 and scaled 0.55 to 0.8.
            for (int i = 0; i < 3; i++)
            {
                GameObject part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Only the collider goes; the parent is scaled below and each part keeps its local
                // layout.
                Object.Destroy(part.GetComponent<Collider>());
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = i == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.45f;
                part.transform.localScale = Vector3.one * (i == 0 ? 1f : UnityEngine.Random.Range(0.55f, 0.8f));
                Renderer rr = part.GetComponent<Renderer>();
                rr.sharedMaterial = _puffMat;
                rr.shadowCastingMode = ShadowCastingMode.Off;
                rr.receiveShadows = false;
                rs[i] = rr;
            }
            go.transform.localScale = Vector3.one * size0;

            Puff p = new Puff { Go = go, Renderers = rs, Vel = vel, Life = life, Size0 = size0, Size1 = size1, Fire = fire, Smoke = smoke };
            _puffs.Add(p);
            // Sets the colour for age 0 right away, so a fire puff starts white.
            ApplyPuffColor(p, 0f);
        }

        /// <summary>
        /// The fire ramp runs on Age in seconds: white below 0.08 s, white to orange by 0.25 s,
        /// orange to dark red by 0.55 s, then to Smoke by 1.05 s. At 0.165 s it sits halfway
        /// between white and orange.
        /// </summary>
        private void ApplyPuffColor(Puff p, float t)
        {
            Color c;
            if (p.Fire)
            {
                Color white = new Color(1f, 0.95f, 0.8f) * 4f;
                Color orange = new Color(1f, 0.45f, 0.1f) * 2.5f;
                Color darkRed = new Color(0.6f, 0.3f, 0.15f); // sous-exposé pour éviter le rose
                float a = p.Age;
                if (a < 0.08f) c = white;
                else if (a < 0.25f) c = Color.Lerp(white, orange, (a - 0.08f) / 0.17f);
                else if (a < 0.55f) c = Color.Lerp(orange, darkRed, (a - 0.25f) / 0.30f);
                else c = Color.Lerp(darkRed, p.Smoke, Mathf.Clamp01((a - 0.55f) / 0.5f));
            }
            else
                c = p.Smoke;
            c.a = 1f;
            _mpb.Clear();
            // Both colour names are set so that URP and built-in style shaders alike pick the
            // value up.
            _mpb.SetColor("_BaseColor", c);
            _mpb.SetColor("_Color", c);
            for (int i = 0; i < p.Renderers.Length; i++)
                if (p.Renderers[i] != null) p.Renderers[i].SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// A puff is removed once its age reaches Life, or when its object is gone.
        /// </summary>
        private void UpdatePuffs(float dt)
        {
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                Puff p = _puffs[i];
                p.Age += dt;
                if (p.Go == null || p.Age >= p.Life)
                {
                    if (p.Go != null) Object.Destroy(p.Go);
                    _puffs.RemoveAt(i);
                    continue;
                }
                float t = p.Age / p.Life;
                // Drag of 1.5 per second (clamped so it never reverses velocity), plus a slight
                // upward pull.
                p.Vel *= Mathf.Max(0f, 1f - 1.5f * dt);
                p.Vel += Vector3.up * 0.08f * dt;             // la fumée monte doucement, comme les vraies
                p.Go.transform.position += p.Vel * dt;
                // Ease-out cubic growth: at t = 0.5, grow = 0.875. Over the last 20% of life the
                // size shrinks linearly to zero, so at t = 0.9 it is about half of Size1.
                float grow = 1f - (1f - t) * (1f - t) * (1f - t);
                float s = Mathf.Lerp(p.Size0, p.Size1, grow);
                if (t > 0.8f) s *= 1f - (t - 0.8f) / 0.2f;
                p.Go.transform.localScale = Vector3.one * s;
                // Colour is updated only for fire puffs younger than 1.2 s; the ramp has already
                // reached Smoke at 1.05 s.
                if (p.Fire && p.Age < 1.2f) ApplyPuffColor(p, t);
            }
        }


        /// <summary>
        /// y steps evenly from near 1 to near -1, and each point sits on a ring of radius sqrt(1 -
        /// y²) rotated by a fixed 2.3999631 rad per index. For i = 0 and n = 150: y ≈ 0.9933, r ≈
        /// 0.1153, giving (0.1153, 0.9933, 0).
        /// </summary>
        private static Vector3 FibDir(int i, int n)
        {
            float y = 1f - ((i + 0.5f) / n) * 2f;
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            float phi = i * 2.3999631f;
            return new Vector3(Mathf.Cos(phi) * r, y, Mathf.Sin(phi) * r);
        }

        // étoile = vraie étincelle brillante, projetée quelle que soit la direction
        private void Star(Vector3 pos, Vector3 v, int col, float size, float life, float drag, float gravity, bool flicker, float trail, bool ground)
        {
            if (ground && v.y < 0f) v.y = -v.y * 0.5f;
            SpawnSpark(pos, v, col, size, life, drag, gravity, flicker, trail);
        }

        /// <summary>
        /// Each pop fires once when its delay runs out and is then removed.
        /// </summary>
        private void UpdatePops(float dt)
        {
            for (int i = _pops.Count - 1; i >= 0; i--)
            {
                Pop p = _pops[i];
                p.T -= dt;
                if (p.T > 0f) continue;
                for (int s = 0; s < 7; s++)          // brève gerbe (étoile)
                    SpawnSpark(p.Pos, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.5f, 3f),
                        p.Color, 0.03f, UnityEngine.Random.Range(0.12f, 0.3f), 3f, 1f, true, 0f);
                // A quarter of pops add a brief white flash.
                if (UnityEngine.Random.value < 0.25f) AddFlash(p.Pos, Color.white, 4f, 0.08f, 6f);
                if (p.Sound)
                {
                    // écho lointain du feu d'artifice (file d'attente à 343 m/s)
                    float delay = Player.Head != null ? Vector3.Distance(Player.Head.position, p.Pos) / 343f : 0f;
                    // Delayed by distance at 343 m/s, like the burst sound.
                    Sfx.Play("crepitement", p.Pos, 0.9f, 300f, false, null, UnityEngine.Random.Range(0.9f, 1.1f), delay);
                }
                _pops.RemoveAt(i);
            }
        }

        /// <summary>
        /// A spark with no velocity, drag or gravity. Setting Grow makes UpdateSparks swell it to
        /// maxSize at half life and shrink it back to zero.
        /// </summary>
        private void SpawnFireball(Vector3 pos, float maxSize, float life, int col)
        {
            int before = _sparks.Count;
            // always a burst, never a torch
            SpawnSpark(pos, Vector3.zero, col, maxSize, life, 0f, 0f, false, 0f);
            // SpawnSpark can refuse (spark cap reached or no material); only a spark it added gets
            // the Grow value.
            if (_sparks.Count > before) _sparks[_sparks.Count - 1].Grow = maxSize;
        }

        /// <summary>
        /// An impulse at the burst point for every non-kinematic rigidbody in the radius.
        /// </summary>
        private void Blast(Vector3 pos, float mult)
        {
            float force = _blastForce.Value * mult;
            float radius = _blastRadius.Value;
            // Zero or negative force skips the overlap query entirely.
            if (force <= 0f) return;
            Transform playerRoot = Player.PhysicsRig != null ? Player.PhysicsRig.transform.root : null;
            _pushed.Clear();

            // Every layer is included and triggers are ignored.
            Il2CppReferenceArray<Collider> cols = Physics.OverlapSphere(pos, radius, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                Rigidbody rb = cols[i] != null ? cols[i].attachedRigidbody : null;
                if (rb == null || rb.isKinematic) continue;
                if (!_pushed.Add(rb.GetInstanceID())) continue;
                bool isPlayer = playerRoot != null && rb.transform.root == playerRoot;
                if (isPlayer && !_blastPlayer.Value) continue;
                // AddExplosionForce scales the impulse down with distance inside the radius and
                // adds an upward modifier of 0.4. Player bodies get 30% of the force.
                rb.AddExplosionForce(isPlayer ? force * 0.3f : force, pos, radius, 0.4f, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// The clone is unparented and activated (templates stay inactive), then destroyed after
        /// life seconds.
        /// </summary>
        private static void SpawnTemplate(Transform tpl, Vector3 pos, Quaternion rot, float life)
        {
            GameObject go = Object.Instantiate(tpl.gameObject, pos, rot);
            go.transform.SetParent(null, true);
            go.SetActive(true);
            Object.Destroy(go, life);
        }

        /// <summary>
        /// Each flash is a new GameObject, destroyed by UpdateFlashes when its fade ends.
        /// </summary>
        private void AddFlash(Vector3 pos, Color c, float intensity, float dur, float range)
        {
            GameObject go = new GameObject(Tag + "_Flash");
            go.transform.position = pos;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            _flashes.Add(new Flash { Light = l, T = 0f, Dur = dur, Intensity = intensity });
        }

        /// <summary>
        /// k = 1 - T/Dur, and intensity is Intensity * k². With Dur 0.2, at T = 0.1 the flash is at
        /// 25%.
        /// </summary>
        private void UpdateFlashes(float dt)
        {
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                Flash f = _flashes[i];
                // Drops entries whose light was destroyed elsewhere.
                if (f.Light == null) { _flashes.RemoveAt(i); continue; }
                f.T += dt;
                float k = 1f - f.T / f.Dur;
                if (k <= 0f)
                {
                    Object.Destroy(f.Light.gameObject);
                    _flashes.RemoveAt(i);
                }
                else f.Light.intensity = f.Intensity * k * k;
            }
        }

        // Grow > 0 : déployé puis estompé (étoile du feu d'artifice : petite >> vite grosse >> s'évanouit)
        // Flicker quasi nul : pas de scintillement, pas de torche.
        private void SpawnSpark(Vector3 pos, Vector3 vel, int colorIndex, float size, float life,
                                float drag, float gravity, bool flicker, float trail = 0f)
        {
            // Past the cap, or without a material, nothing is spawned; SpawnFireball checks the
            // list count to tell.
            if (_sparks.Count >= MaxSparks) return;
            Material mat = GetMat(colorIndex);
            if (mat == null) return;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed, so sparks are purely visual and never hit by Sweep or
            // Blast.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = Tag + "_Spark";
            go.transform.position = pos;
            go.transform.localScale = Vector3.one * size;
            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The trail uses the spark's own material and starts at 80% of its width.
            if (trail > 0f)
            {
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.time = trail;
                tr.startWidth = size * 0.8f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.08f;
                tr.sharedMaterial = mat;
                tr.shadowCastingMode = ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }
            _sparks.Add(new Spark { Go = go, Vel = vel, Life = life, Max = life, Size = size, Drag = drag, Gravity = gravity, Flicker = flicker });
        }

        /// <summary>
        /// Life drops before the check, so a spark lasts about its Life in seconds.
        /// </summary>
        private void UpdateSparks(float dt)
        {
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                Spark s = _sparks[i];
                s.Life -= dt;
                if (s.Go == null || s.Life <= 0f)
                {
                    if (s.Go != null) Object.Destroy(s.Go);
                    _sparks.RemoveAt(i);
                    continue;
                }
                // Gravity and drag are per-second rates; drag is clamped so velocity never flips.
                s.Vel += Vector3.down * s.Gravity * dt;
                s.Vel *= Mathf.Max(0f, 1f - s.Drag * dt);
                Transform t = s.Go.transform;
                t.position += s.Vel * dt;
                // tcur goes from 1 to 0. A normal spark scales by sqrt(tcur), so at half life it
                // is 0.707 of Size. A Grow spark follows sin(pi * (1 - tcur)) and peaks at half
                // life.
                float tcur = s.Life / s.Max;
                float cur;
                if (s.Grow > 0f)
                    cur = s.Grow * Mathf.Sin(Mathf.Clamp01(1f - tcur) * Mathf.PI);   // déployé puis éteint
                else
                    cur = s.Size * Mathf.Sqrt(tcur);
                // A flickering spark is hidden on about 35% of frames.
                if (s.Flicker && UnityEngine.Random.value < 0.35f) cur = 0f;
                t.localScale = Vector3.one * cur;
            }
        }

        /// <summary>
        /// The first call tries the shader names in order. If none exists it warns and returns
        /// null, and since _matsReady is already set, later calls return the empty slots.
        /// Out-of-range indices are clamped: 9 gives 7 and -1 gives 0.
        /// </summary>
        private Material GetMat(int index)
        {
            if (!_matsReady)
            {
                _matsReady = true;
                string[] candidates = { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Particles/Unlit", "Unlit/Color", "Sprites/Default" };
                Shader sh = null;
                foreach (string n in candidates) { sh = Shader.Find(n); if (sh != null) break; }
                if (sh == null)
                {
                    MelonLogger.Warning("Aucun shader unlit trouvé : étincelles code désactivées (ajoute FX_Burst dans Unity).");
                    return null;
                }
                for (int i = 0; i < Palette.Length; i++)
                {
                    Material m = new Material(sh);
                    // Colours are boosted 4x with alpha forced to 1, and the materials are kept
                    // from unloading.
                    Color c = Palette[i] * 4f;   // emissif : l'étincelle se colore, anti-aliasée
                    c.a = 1f;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                    if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                    m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    _mats[i] = m;
                }
            }
            return _mats[Mathf.Clamp(index, 0, _mats.Length - 1)];
        }
        /// <summary>
        /// The burst template kept by Burst for when no tracked mortar has one.
        /// </summary>
        private Transform _anyBurstTpl;

        // ---------------- Sons : fichiers .wav ----------------
        private static class Sfx
        {
            /// <summary>
            /// Keyed by base file name; Play returns null for a name that is missing here.
            /// </summary>
            private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

            /// <summary>
            /// Each of the four files is loaded on its own: a missing file logs a warning and a
            /// parse exception is caught, so one bad file does not block the others.
            /// </summary>
            public static void Load(string dir)
            {
                foreach (string n in new[] { "meche", "depart", "explosion", "crepitement" })
                {
                    string path = System.IO.Path.Combine(dir, n + ".wav");
                    try
                    {
                        if (!File.Exists(path)) { MelonLogger.Warning("[Son] introuvable : " + path); continue; }
                        AudioClip c = LoadWav(path, n);
                        if (c != null) Clips[n] = c;
                    }
                    catch (Exception e) { MelonLogger.Warning("[Son] " + n + " : " + e.Message); }
                }
                MelonLogger.Msg(string.Format("[Son] {0}/4 sons chargés", Clips.Count));
            }

            // WAV 16 bits PCM lu à la main
            private static AudioClip LoadWav(string path, string name)
            {
                byte[] b = File.ReadAllBytes(path);
                // These defaults apply if no "fmt " chunk comes before "data".
                int channels = 1, rate = 44100, bits = 16, dataStart = -1, dataLen = 0;
                // Skips the 12-byte RIFF header and walks the chunks after it.
                int p = 12;                                   // après "RIFF"+taille+"WAVE"
                // Each chunk has a 4-byte id and a little-endian 4-byte size. The fmt fields sit
                // at body offsets 2 (channels), 4 (sample rate) and 14 (bits per sample).
                while (p + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                    int size = BitConverter.ToInt32(b, p + 4);
                    if (id == "fmt ")
                    {
                        channels = BitConverter.ToInt16(b, p + 10);
                        rate = BitConverter.ToInt32(b, p + 12);
                        bits = BitConverter.ToInt16(b, p + 22);
                    }
                    else if (id == "data")
                    {
                        dataStart = p + 8;
                        // Clamped to the bytes actually present, in case the declared size runs
                        // past the end of the file.
                        dataLen = Math.Min(size, b.Length - dataStart);
                        break;
                    }
                    // RIFF pads odd-sized chunks to an even length, so one extra byte is skipped
                    // for an odd size.
                    p += 8 + size + (size & 1);
                }
                // Only 16-bit PCM with a data chunk is accepted; anything else returns null and
                // Load skips it.
                if (dataStart < 0 || bits != 16) return null;

                int n = dataLen / 2;
                float[] f = new float[n];
                // Each signed 16-bit sample is divided by 32768: -32768 becomes -1.0 and 16384
                // becomes 0.5.
                for (int i = 0; i < n; i++) f[i] = BitConverter.ToInt16(b, dataStart + i * 2) / 32768f;
                // Samples are interleaved, so the clip length in frames is n / channels: 88200
                // stereo samples make 44100 frames, one second at 44100 Hz.
                AudioClip clip = AudioClip.Create(Tag + "_" + name, n / channels, channels, rate, false);
                clip.SetData(new Il2CppStructArray<float>(f), 0);
                // ne jamais décharger ces clips : garde explicite contre le GC Il2Cpp
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return clip;
            }

            // spatialisé 3D, audible de loin
            public static AudioSource Play(string name, Vector3 pos, float vol, float maxDist, bool loop = false, Transform parent = null, float pitch = 1f, float delay = 0f)
            {
                // Returns null when the clip is not loaded, so callers must accept a null source.
                AudioClip clip;
                if (!Clips.TryGetValue(name, out clip) || clip == null) return null;
                GameObject go = new GameObject(Tag + "_Son_" + name);
                // A parented source sits at the parent's origin and pos is ignored.
                if (parent != null) go.transform.SetParent(parent, false);
                else go.transform.position = pos;
                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.volume = vol * _volume.Value;
                src.pitch = pitch;
                src.loop = loop;
                // Fully 3D with no Doppler, fading linearly from 2 m out to maxDist.
                src.spatialBlend = 1f;
                src.dopplerLevel = 0f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = maxDist;
                // Delays of 0.01 s or less play at once.
                if (delay > 0.01f) src.PlayDelayed(delay); else src.Play();
                // One-shot sources destroy themselves after length / pitch + delay + 0.5 s: a 3 s
                // clip at pitch 0.85 with a 0.29 s delay lasts about 4.32 s. Looping sources are
                // left for the caller to destroy.
                if (!loop) Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + delay + 0.5f);
                return src;
            }
        }
    }
}
