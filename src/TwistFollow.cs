using System.Collections.Generic;
using UnityEngine;

namespace SolneTix
{
    // Bones named "<name>W" follow the bone "<name>" (e.g. leftArmW <- leftArm).
    // After every animator write, copy the source's world rotation plus the
    // rest-pose delta between the two bones.
    public class TwistFollow : MonoBehaviour
    {
        private struct Pair
        {
            public Transform twist;
            public Transform source;
            public Quaternion invSrcRest;
            public Quaternion dstRest;
        }

        private readonly List<Pair> pairs = new List<Pair>();

        // A copy of the model doesn't carry the private pairs, so it captures its own while it is
        // still in its rest pose.
        private void Awake() => Setup(gameObject);

        public void Setup(GameObject root)
        {
            pairs.Clear();
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            var byName = new Dictionary<string, Transform>();
            foreach (Transform t in all)
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;
            foreach (Transform t in all)
            {
                string n = t.name;
                if (n.Length < 2 || !n.EndsWith("W")) continue;
                if (!byName.TryGetValue(n.Substring(0, n.Length - 1), out Transform src)) continue;
                if (src == t) continue;
                // Rest rotations are captured now, so Setup must run while the model is in its
                // rest pose.
                pairs.Add(new Pair { twist = t, source = src, invSrcRest = Quaternion.Inverse(src.rotation), dstRest = t.rotation });
                SolneTix.Plugin.Log?.LogInfo($"[TwistFollow] pair {t.name} <- {src.name}");
            }
            SolneTix.Plugin.Log?.LogInfo($"[TwistFollow] pairs={pairs.Count}");
        }

        /// <summary>
        /// LateUpdate runs after the animator has written this frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = 0; i < pairs.Count; i++)
            {
                Pair p = pairs[i];
                if (p.twist == null || p.source == null) continue;
                // At rest, where source equals its captured rotation, this yields dstRest exactly.
                // Afterwards the twist bone follows the source's rotation while keeping the
                // rest-pose offset.
                p.twist.rotation = p.source.rotation * (p.invSrcRest * p.dstRest);
            }
        }
    }
}
