/*
 * Fills every null material slot under a root object with the first material found whose shader
 * name starts with "HDRP/".
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolneTix
{
    public static class SanitizeMaterials
    {
        public static void Fix(GameObject root, ManualLogSource log)
        {
            if (root == null) return;
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            // The donor is the first match in renderer order and slot order; the search stops as
            // soon as one is found.
            Material fallback = null;
            foreach (Renderer r in rs)
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && m.shader != null && m.shader.name.StartsWith("HDRP/"))
                    {
                        fallback = m;
                        break;
                    }
                }
                if (fallback != null) break;
            }
            // Without a donor, null slots are left as they are.
            if (fallback == null)
            {
                if (log != null) log.LogError("[SanitizeMaterials] no HDRP material found on model, cannot fill null slots");
                return;
            }
            int fixedSlots = 0;
            foreach (Renderer r in rs)
            {
                // sharedMaterials returns an array copy, so edits take effect only when assigned
                // back, which happens only for renderers that had a null slot.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        mats[i] = fallback;
                        fixedSlots++;
                        changed = true;
                    }
                }
                if (changed) r.sharedMaterials = mats;
            }
            if (log != null) log.LogInfo("[SanitizeMaterials] fallback=" + fallback.name + " nulls=" + fixedSlots);
        }
    }
}
