/*
 * Supplies the model prefab for the Quadatix2 suit and prepares it: it configures the
 * OffsetBuilder found beside the Animator, attaches FootLift and PerfTweak pointed at this body,
 * fills empty material slots and sets up TwistFollow.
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
    /// Model for the "Quadatix2" suit, registered in Plugin only when the bundle loads.
    /// </summary>
    public class Quadatix2Replacement : BodyReplacementBase
    {
        /// <summary>
        /// Returns null only when the prefab is absent. A missing Animator or OffsetBuilder returns
        /// the prefab as loaded and skips every later step, so no foot lifting or performance
        /// component is attached.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            GameObject g = SuitAssets.Model("Quadatix2");
            if (g == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix2] prefab not found in bundle");
                return null;
            }
            var anim = g.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix2] no Animator in prefab");
                return g;
            }
            var offset = anim.gameObject.GetComponent<OffsetBuilder>();
            if (offset == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Quadatix2] no OffsetBuilder on animator object");
                return g;
            }
            // The viewmodel setting is read each time the model loads, and helmet removal is
            // always off.
            offset.GenerateViewModel = Plugin.EnableViewModel.Value;
            offset.RemoveHelmet = false;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Quadatix2] viewmodel=" + offset.GenerateViewModel + " rootScale=" + offset.rootScale);
            var foot = g.GetComponent<FootLift>();
            // Get-or-add keeps repeated loads from putting a second component on the same object.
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
