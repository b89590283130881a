/*
 * Supplies the model prefab for the QuadatixKimono suit and readies it: it sets up the
 * OffsetBuilder next to the Animator, attaches FootLift and PerfTweak bound to this body, fills
 * null material slots and runs TwistFollow setup.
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
    /// Model for the "QuadatixKimono" suit, registered in Plugin only when the bundle is loaded.
    /// </summary>
    public class QuadatixKimonoReplacement : BodyReplacementBase
    {
        /// <summary>
        /// Null comes back only when the prefab cannot be loaded. Without an Animator or an
        /// OffsetBuilder the prefab is returned untouched and every later step is skipped, so no
        /// foot lifting or performance component is added.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel()
        {
            GameObject g = SuitAssets.Model("QuadatixKimono");
            if (g == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[QuadatixKimono] prefab not found in bundle");
                return null;
            }
            var anim = g.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[QuadatixKimono] no Animator in prefab");
                return g;
            }
            var offset = anim.gameObject.GetComponent<OffsetBuilder>();
            if (offset == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[QuadatixKimono] no OffsetBuilder on animator object");
                return g;
            }
            // The viewmodel setting is read on each model load, and helmet removal is always
            // disabled.
            offset.GenerateViewModel = Plugin.EnableViewModel.Value;
            offset.RemoveHelmet = false;
            if (Plugin.Log != null) Plugin.Log.LogInfo("[QuadatixKimono] viewmodel=" + offset.GenerateViewModel + " rootScale=" + offset.rootScale);
            var foot = g.GetComponent<FootLift>();
            // Reusing an existing component prevents a second FootLift from being added when the
            // model loads again.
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
