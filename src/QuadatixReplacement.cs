/*
 * Supplies the model prefab for the Quadatix suit and prepares it for use: it adjusts the
 * OffsetBuilder beside the Animator, adds FootLift and PerfTweak tied to this body, replaces null
 * material slots and sets up TwistFollow.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine.Rendering;

namespace SolneTix
{
    /// <summary>
    /// Model for the "Quadatix" suit. It is also the type used for the config-driven override, default
    /// and extra suit names.
    /// </summary>
    public class QuadatixReplacement : BodyReplacementBase
    {
        /// <summary>
        /// Returns null only if the prefab is missing from the bundle. Missing an Animator or an
        /// OffsetBuilder, it returns the prefab as loaded and skips all later steps, leaving out
        /// foot lifting and the performance component.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            GameObject g = SuitAssets.Model("Quadatix");
            if (g == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix] prefab not found in bundle");
                return null;
            }
            var anim = g.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix] no Animator in prefab");
                return g;
            }
            var offset = anim.gameObject.GetComponent<OffsetBuilder>();
            if (offset == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix] no OffsetBuilder on animator object");
                return g;
            }
            // The viewmodel setting is read whenever the model loads, and helmet removal is always
            // turned off.
            offset.GenerateViewModel = Plugin.EnableViewModel.Value;
            offset.RemoveHelmet = false;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Quadatix] viewmodel=" + offset.GenerateViewModel + " rootScale=" + offset.rootScale);
            var foot = g.GetComponent<FootLift>();
            // Looking for an existing component first stops repeated loads from adding another
            // one.
            if (foot == null) foot = g.AddComponent<FootLift>();
            foot.Body = this;
            var perf = g.GetComponent<PerfTweak>();
            if (perf == null) perf = g.AddComponent<PerfTweak>();
            perf.Body = this;
            SanitizeMaterials.Fix(g, Plugin.Log);
            var twist = g.GetComponent<TwistFollow>();
            if (twist == null) twist = g.AddComponent<TwistFollow>();
            twist.Setup(g);
            return g;
        }
    }
}
