/*
 * Turns off costly rendering features on a replacement model once, then keeps the body's separate
 * shadow model hidden. Start applies at once and schedules a rescan half a second later; Update
 * then reapplies once per second while the PerfTweaks setting stays on. Apply does nothing unless
 * the body's replacementModel is this very object.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using ModelReplacement;

namespace SolneTix
{
    public class PerfTweak : MonoBehaviour
    {
        public BodyReplacementBase Body;

        static FieldInfo _shadowField;
        static bool _typeLogged;

        /// <summary>
        /// Counts Apply calls that passed the checks; only the first one changes renderers.
        /// </summary>
        int _applied;
        float _nextScan;

        void Start()
        {
            Apply();
            _nextScan = Time.time + 0.5f;
        }

        void Update()
        {
            if (!Plugin.PerfTweaks.Value) return;
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 1.0f;
            Apply();
        }

        void Apply()
        {
            if (!Plugin.PerfTweaks.Value) return;
            if (Body == null) return;
            var repl = Body.replacementModel;
            if (repl != gameObject) return;

            // Runs only on the first Apply that gets past the checks above.
            if (_applied == 0)
            {
                Renderer[] rs = GetComponentsInChildren<Renderer>(true);
                int blendshapesFreed = 0;
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer r = rs[i];
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    SkinnedMeshRenderer sm = r as SkinnedMeshRenderer;
                    if (sm != null)
                    {
                        sm.skinnedMotionVectors = false;
                        if (sm.sharedMesh != null)
                        {
                            // Clearing blend shapes on sharedMesh changes the mesh asset itself,
                            // so every renderer sharing that mesh loses them too; the logged total
                            // counts shapes before clearing.
                            blendshapesFreed += sm.sharedMesh.blendShapeCount;
                            if (sm.sharedMesh.blendShapeCount > 0)
                                sm.sharedMesh.ClearBlendShapes();
                        }
                    }
                }
                if (Plugin.Log != null) Plugin.Log.LogInfo("[Perf] " + name + " renderers=" + rs.Length + " blendshapesCleared=" + blendshapesFreed);
            }
            _applied++;

            if (_shadowField == null)
            {
                // Read from Body's runtime type and cached statically; while not found, the lookup
                // repeats on each Apply, but its result is logged only once.
                _shadowField = Body.GetType().GetField("replacementModelShadow", AnyInstance);
                if (!_typeLogged && Plugin.Log != null)
                {
                    _typeLogged = true;
                    Plugin.Log.LogInfo("[Perf] shadow field=" + (_shadowField != null));
                }
            }
            GameObject shadow = _shadowField != null ? _shadowField.GetValue(Body) as GameObject : null;
            // Checked on every Apply, so a shadow object re-enabled elsewhere is turned off again
            // within about a second.
            if (shadow != null && shadow.activeSelf)
                shadow.SetActive(false);
        }

        const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    }
}
