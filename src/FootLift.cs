/*
 * Keeps a replacement model's feet level with the player's own rig by comparing a model toe (or
 * foot) bone with the matching bone on the player's skinned mesh and shifting the model vertically
 * by the difference. Every live instance sits in a shared static list, and one static TickAll
 * walks that list. TickAll is run from an entry appended to Unity's PostLateUpdate player-loop
 * phase and also from a Harmony postfix on AvatarUpdater.Update. Each instance activates lazily
 * inside Tick, reading the body's replacement model, controller and player mesh by reflection and
 * caching the bones it needs, then lifts the model on every later tick.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using ModelReplacement;

namespace SolneTix
{
    public class FootLift : MonoBehaviour
    {
        /// <summary>
        /// Set by the replacement class that adds this component; activation gives up at once if it
        /// is still null on the first tick.
        /// </summary>
        public BodyReplacementBase Body;

        const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Shared by every instance: Awake adds each component once and OnDestroy removes it again,
        /// and TickAll walks this list.
        /// </summary>
        static readonly System.Collections.Generic.List<FootLift> Instances = new System.Collections.Generic.List<FootLift>();
        /// <summary>
        /// Together with loopFailed, stops InstallLoop from trying again after one success or one
        /// failure, for the whole process.
        /// </summary>
        static bool loopInstalled;
        static bool loopFailed;
        static PlayerLoopSystem.UpdateFunction tickAll;

        Animator animator;
        Transform spine;
        Transform modelFoot;
        /// <summary>
        /// Bone array taken from the player's SkinnedMeshRenderer during activation and searched by
        /// name on every tick to find the player foot.
        /// </summary>
        Transform[] playerBones;
        /// <summary>
        /// True when the model has no toe bones and its foot bone is used instead, so the player
        /// side must match foot bones rather than toe bones.
        /// </summary>
        bool usePlayerFoot;
        bool active;
        /// <summary>
        /// Once set, TryActivate returns false immediately, so an instance that never activated
        /// stays inactive for good.
        /// </summary>
        bool gaveUp;
        int attempts;
        bool logged;
        bool diagLogged;

        /// <summary>
        /// Static, so it holds the most recent accepted lift from whichever instance ticked last;
        /// it is written even when the lift is too small to apply.
        /// </summary>
        public static float LastLift;
        static bool firstTickLogged;

        void Awake()
        {
            animator = GetComponentInChildren<Animator>(true);
            if (!Instances.Contains(this)) Instances.Add(this);
            InstallLoop();
        }

        void OnDestroy()
        {
            Instances.Remove(this);
        }

        static FieldInfo replacementModelField;
        static FieldInfo controllerField;
        static PropertyInfo controllerProperty;
        static FieldInfo playerModelField;
        static PropertyInfo playerModelProperty;

        static void InstallLoop()
        {
            if (loopInstalled || loopFailed) return;
            try
            {
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                PlayerLoopSystem entry = new PlayerLoopSystem();
                entry.type = typeof(FootLift);
                entry.updateDelegate = GetTickDelegate();
                // The entry is appended after the existing subsystems of PostLateUpdate, and the
                // player loop is only replaced when that phase was found.
                if (Insert(ref loop, typeof(PostLateUpdate), entry))
                {
                    PlayerLoop.SetPlayerLoop(loop);
                    loopInstalled = true;
                    if (Plugin.Log != null) Plugin.Log.LogInfo("[FootLift] injected into PostLateUpdate");
                }
                else
                {
                    loopFailed = true;
                    if (Plugin.Log != null) Plugin.Log.LogWarning("[FootLift] PostLateUpdate not found, falling back to LateUpdate");
                }
            }
            catch (Exception ex)
            {
                loopFailed = true;
                if (Plugin.Log != null) Plugin.Log.LogWarning("[FootLift] player loop injection failed: " + ex.Message);
            }
        }

        static PlayerLoopSystem.UpdateFunction GetTickDelegate()
        {
            if (tickAll == null) tickAll = TickAll;
            return tickAll;
        }

        /// <summary>
        /// Depth-first search of the player-loop tree for the node whose type equals parentType,
        /// appending child to that node's subsystem array. PlayerLoopSystem is a struct, so each
        /// recursive call works on a copy that must be written back into its parent's array on
        /// success.
        /// </summary>
        static bool Insert(ref PlayerLoopSystem system, Type parentType, PlayerLoopSystem child)
        {
            // A node with no subsystem array is rejected before its type is checked, so a matching
            // parent without children also returns false.
            if (system.subSystemList == null) return false;
            if (system.type == parentType)
            {
                var list = new System.Collections.Generic.List<PlayerLoopSystem>(system.subSystemList);
                list.Add(child);
                system.subSystemList = list.ToArray();
                return true;
            }
            for (int i = 0; i < system.subSystemList.Length; i++)
            {
                PlayerLoopSystem sub = system.subSystemList[i];
                if (Insert(ref sub, parentType, child))
                {
                    // Writes the modified copy back so the change reaches the root loop held by
                    // the caller.
                    system.subSystemList[i] = sub;
                    return true;
                }
            }
            return false;
        }

        public static void TickAll()
        {
            for (int i = 0; i < Instances.Count; i++)
            {
                FootLift fl = Instances[i];
                // Destroyed Unity objects compare equal to null, so a stale entry is skipped
                // rather than ticked.
                if (fl == null) continue;
                try
                {
                    fl.Tick();
                }
                catch (Exception ex)
                {
                    if (Plugin.Log != null) Plugin.Log.LogError("[FootLift] tick failed: " + ex);
                    // A throwing instance is marked gaveUp and the loop carries on with the
                    // remaining instances.
                    fl.gaveUp = true;
                }
            }
        }

        void Tick()
        {
            if (!firstTickLogged)
            {
                firstTickLogged = true;
                if (Plugin.Log != null) Plugin.Log.LogInfo("[FootLift] first tick on " + name + " body=" + (Body != null) + " active=" + active + " gaveUp=" + gaveUp + " animator=" + (animator != null) + " spine=" + (spine != null) + " foot=" + (modelFoot != null));
            }
            // Activation is retried on each tick until it succeeds or TryActivate gives up.
            if (!active && !TryActivate()) return;
            if (spine == null || modelFoot == null || playerBones == null) return;

            Transform playerFoot = FindPlayerFoot();
            if (playerFoot == null) return;

            // Positive when the model foot sits below the player foot: player toe at y=0.12 and
            // model toe at y=0.05 gives lift 0.07, moving the model up by 0.07.
            float lift = playerFoot.position.y - modelFoot.position.y;
            // NaN and differences larger than 3 units are discarded without touching LastLift or
            // the model.
            if (float.IsNaN(lift) || Mathf.Abs(lift) > 3f) return;

            LastLift = lift;
            // Differences of 0.0005 or less are recorded in LastLift but not applied.
            if (Mathf.Abs(lift) <= 0.0005f) return;
            // The offset is added to the current position, so each tick closes the gap measured in
            // that same tick.
            transform.position += Vector3.up * lift;

            if (!logged)
            {
                logged = true;
                if (Plugin.Log != null)
                    Plugin.Log.LogInfo("[FootLift] " + name + " lifted model by " + lift.ToString("F3") + " (player " + playerFoot.name + " y=" + playerFoot.position.y.ToString("F3") + ", model " + modelFoot.name + " y=" + modelFoot.position.y.ToString("F3") + ")");
            }
        }

        bool TryActivate()
        {
            if (gaveUp) return false;
            if (Body == null) { gaveUp = true; return false; }
            // Caps retries at 400 ticks; the counter also appears in the diagnostic and activation
            // log lines.
            if (++attempts > 400) { gaveUp = true; Diag("gave up"); return false; }
            if (replacementModelField == null)
                replacementModelField = typeof(BodyReplacementBase).GetField("replacementModel", AnyInstance);
            GameObject repl = replacementModelField != null ? replacementModelField.GetValue(Body) as GameObject : null;
            // A missing replacement model, controller, player mesh or bone array counts as not
            // ready yet: it returns false without setting gaveUp, so the next tick tries again.
            if (repl == null) { Diag("replacementModel null"); return false; }
            // Continues only when this component's object is the replacement model, lies inside
            // it, or contains it; otherwise the component disables itself and stops for good.
            if (repl != gameObject && !gameObject.transform.IsChildOf(repl.transform) && !repl.transform.IsChildOf(gameObject.transform))
            {
                gaveUp = true;
                enabled = false;
                Diag("not the main model");
                return false;
            }
            object controller = GetController();
            if (controller == null) { Diag("controller null"); return false; }
            SkinnedMeshRenderer pm = GetPlayerModel(controller);
            if (pm == null) { Diag("thisPlayerModel null"); return false; }
            if (pm.bones == null || pm.bones.Length == 0) { Diag("player model has no bones"); return false; }
            playerBones = pm.bones;
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            // Animator, avatar and humanoid problems are treated as permanent, so each of these
            // sets gaveUp.
            if (animator == null) { Diag("animator null"); gaveUp = true; return false; }
            if (animator.avatar == null) { Diag("avatar null"); gaveUp = true; return false; }
            if (!animator.avatar.isHuman) { Diag("avatar not humanoid"); gaveUp = true; return false; }
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            // Spine falls back to Hips; only one of the two has to exist for activation to
            // succeed.
            if (spine == null) spine = animator.GetBoneTransform(HumanBodyBones.Hips);
            // Toes are preferred, left before right; if neither exists a foot bone is used and
            // usePlayerFoot switches the player-side search to foot names.
            modelFoot = animator.GetBoneTransform(HumanBodyBones.LeftToes);
            if (modelFoot == null) modelFoot = animator.GetBoneTransform(HumanBodyBones.RightToes);
            if (modelFoot == null)
            {
                modelFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                if (modelFoot == null) modelFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                usePlayerFoot = true;
            }
            if (spine == null || modelFoot == null) { Diag("spine/foot missing"); gaveUp = true; return false; }
            active = true;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[FootLift] active on " + name + " after " + attempts + " attempts (spine=" + spine.name + " foot=" + modelFoot.name + " playerToe=" + (usePlayerFoot ? "foot" : "toe") + ")");
            return true;
        }

        static object GetController(BodyReplacementBase body)
        {
            // Lookups are cached in static fields after the first success; if neither a field nor
            // a property named controller exists, the lookup repeats on every call and null is
            // returned.
            if (controllerField == null && controllerProperty == null)
            {
                Type bt = typeof(BodyReplacementBase);
                controllerField = bt.GetField("controller", AnyInstance);
                if (controllerField == null)
                    controllerProperty = bt.GetProperty("controller", AnyInstance);
            }
            if (controllerField != null) return controllerField.GetValue(body);
            if (controllerProperty != null) return controllerProperty.GetValue(body);
            return null;
        }

        object GetController()
        {
            return GetController(Body);
        }

        static SkinnedMeshRenderer GetPlayerModel(object controller)
        {
            if (playerModelField == null && playerModelProperty == null)
            {
                // The member is looked up on the runtime type of the first controller seen and
                // reused for later controllers.
                Type ct = controller.GetType();
                playerModelField = ct.GetField("thisPlayerModel", AnyInstance);
                if (playerModelField == null)
                    playerModelProperty = ct.GetProperty("thisPlayerModel", AnyInstance);
            }
            object raw = null;
            if (playerModelField != null) raw = playerModelField.GetValue(controller);
            else if (playerModelProperty != null) raw = playerModelProperty.GetValue(controller);
            return raw as SkinnedMeshRenderer;
        }

        void Diag(string why)
        {
            // Only the first diagnostic of each instance is logged, so repeated retries do not
            // flood the log.
            if (diagLogged) return;
            diagLogged = true;
            if (Plugin.Log == null) return;
            Plugin.Log.LogWarning("[FootLift] " + name + ": " + why + " (attempt " + attempts + ", body=" + (Body != null) + ", controllerField=" + (controllerField != null) + ", controllerProp=" + (controllerProperty != null) + ", playerModelField=" + (playerModelField != null) + ", playerModelProp=" + (playerModelProperty != null) + ")");
        }

        Transform FindPlayerFoot()
        {
            // Player bones are matched by lowercased name; the left side is wanted and the first
            // right-side match is kept as a fallback.
            string targetSide = usePlayerFoot ? "foot.l" : "toe.l";
            string fallbackSide = usePlayerFoot ? "foot.r" : "toe.r";
            Transform fallback = null;
            for (int i = 0; i < playerBones.Length; i++)
            {
                Transform b = playerBones[i];
                if (b == null) continue;
                string n = b.name.ToLowerInvariant();
                // Matches the exact name or one ending in '.' or '_' followed by it:
                // "Armature_Toe.L" lowercases to "armature_toe.l", which ends with "_toe.l".
                if (n == targetSide || n.EndsWith("." + targetSide) || n.EndsWith("_" + targetSide))
                    return b;
                if (fallback == null && (n == fallbackSide || n.EndsWith("." + fallbackSide) || n.EndsWith("_" + fallbackSide)))
                    fallback = b;
            }
            // Null when neither side matches, which makes Tick skip that frame.
            return fallback;
        }
    }
}
