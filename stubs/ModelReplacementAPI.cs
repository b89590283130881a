// Small working replacement for ModelReplacementAPI, another plug-in that can't be had here, written
// from SolneTix's calls: the registrations, the choice of a body for a suit, BodyReplacementBase,
// OffsetBuilder and AvatarUpdater.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        public static Type OverrideType;
        public static Type DefaultType;
        public static readonly Dictionary<string, Type> SuitTypes = new Dictionary<string, Type>();

        public static void RegisterModelReplacementOverride(Type type) => OverrideType = type;
        public static void RegisterModelReplacementDefault(Type type) => DefaultType = type;
        public static void RegisterSuitModelReplacement(string suitName, Type type) => SuitTypes[suitName] = type;

        /// <summary>
        /// The game's call when a player puts on a suit: the old body goes, and the override, else the
        /// suit's own, else the default type is added. Null when none applies: the player keeps
        /// its own body.
        /// </summary>
        public static BodyReplacementBase SetPlayerSuit(PlayerController player, string suitName)
        {
            UnityEngine.Object.Destroy(player.GetComponent<BodyReplacementBase>());
            Type type = OverrideType ?? (SuitTypes.TryGetValue(suitName, out Type t) ? t : DefaultType);
            return type == null ? null : (BodyReplacementBase)player.gameObject.AddComponent(type);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        static readonly ManualLogSource Log = new ManualLogSource("ModelReplacementAPI");

        public PlayerController controller;
        public GameObject replacementModel;
        public GameObject replacementModelShadow;
        public GameObject replacementViewModel;
        public AvatarUpdater avatar;

        protected abstract GameObject LoadAssetsAndReturnModel();

        void Awake()
        {
            controller = GetComponent<PlayerController>();
            GameObject prefab = LoadAssetsAndReturnModel();
            if (prefab == null)
            {
                Log.LogError(GetType().Name + " returned no model");
                return;
            }
            replacementModel = Instantiate(prefab);
            replacementModelShadow = Instantiate(prefab);
            foreach (Renderer r in replacementModelShadow.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            OffsetBuilder offset = prefab.GetComponentInChildren<OffsetBuilder>(true);
            if (offset != null && offset.GenerateViewModel) replacementViewModel = Instantiate(prefab);
            avatar = new AvatarUpdater(controller, replacementModel);
        }

        void LateUpdate()
        {
            if (avatar != null) avatar.Update();
        }

        void OnDestroy()
        {
            Destroy(replacementModel);
            Destroy(replacementModelShadow);
            Destroy(replacementViewModel);
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class OffsetBuilder : MonoBehaviour
    {
        public bool GenerateViewModel = true;
        public bool RemoveHelmet = true;
        public float rootScale = 1f;
    }

    /// <summary>
    /// Poses the model on the player: its root at the player's root, and each humanoid bone turned
    /// as the player's bone for that part.
    /// </summary>
    public class AvatarUpdater
    {
        static readonly Dictionary<HumanBodyBones, string> PlayerBones = new Dictionary<HumanBodyBones, string>
        {
            [HumanBodyBones.Hips] = "hips", [HumanBodyBones.Spine] = "spine",
            [HumanBodyBones.LeftUpperLeg] = "thigh.L", [HumanBodyBones.RightUpperLeg] = "thigh.R",
            [HumanBodyBones.LeftLowerLeg] = "shin.L", [HumanBodyBones.RightLowerLeg] = "shin.R",
            [HumanBodyBones.LeftFoot] = "foot.L", [HumanBodyBones.RightFoot] = "foot.R",
            [HumanBodyBones.LeftToes] = "toe.L", [HumanBodyBones.RightToes] = "toe.R",
            [HumanBodyBones.LeftUpperArm] = "arm.L_upper", [HumanBodyBones.RightUpperArm] = "arm.R_upper",
        };

        readonly PlayerController player;
        readonly GameObject model;

        public AvatarUpdater(PlayerController player, GameObject model)
        {
            this.player = player;
            this.model = model;
        }

        // Harmony patches this at run time, so it must not be inlined into its caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (model == null) return;
            model.transform.position = player.transform.position;
            model.transform.rotation = player.transform.rotation;
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator == null) return;
            foreach (KeyValuePair<HumanBodyBones, string> part in PlayerBones)
            {
                Transform bone = animator.GetBoneTransform(part.Key);
                Transform playerBone = player.thisPlayerModel.bones.FirstOrDefault(b => b.name == part.Value);
                if (bone != null && playerBone != null) bone.rotation = playerBone.rotation;
            }
        }
    }
}
