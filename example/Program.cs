// The hosts' part and no more: loads the plug-in as the mod loader does, makes a player as the game
// does, puts suits on it through the API replacement, runs frames and prints what the player sees.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ModelReplacement;
using UnityEngine;
using UnityEngine.LowLevel;

public static class Host
{
    /// <summary>
    /// Loads SolneTix.dll from this program's folder and adds each [BepInPlugin] class of it to a
    /// new GameObject.
    /// </summary>
    public static void StartPlugins()
    {
        Assembly plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SolneTix.dll"));
        foreach (Type type in plugins.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.Name).AddComponent(type);
    }

    /// <summary>
    /// A standing player: its toes a little above the ground, as the game's are.
    /// </summary>
    public static PlayerController MakePlayer()
    {
        PlayerController player = new GameObject("Player").AddComponent<PlayerController>();
        Transform hips = Bone("hips", player.transform, 0, 1, 0);
        Transform spine = Bone("spine", hips, 0, 0.15f, 0);
        Bone("arm.L_upper", spine, 0.2f, 0.3f, 0);
        Bone("arm.R_upper", spine, -0.2f, 0.3f, 0);
        foreach (string side in new[] { "L", "R" })
            Bone("toe." + side, Bone("foot." + side, Bone("shin." + side, Bone("thigh." + side, hips, side == "L" ? 0.1f : -0.1f, 0, 0), 0, -0.45f, 0), 0, -0.42f, 0), 0, -0.08f, 0.12f);
        player.thisPlayerModel = Bone("LOD1", player.transform, 0, 0, 0).gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModel.bones = hips.GetComponentsInChildren<Transform>(true);
        return player;
    }

    static Transform Bone(string name, Transform parent, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.parent = parent;
        t.localPosition = new Vector3(x, y, z);
        return t;
    }

    public static Transform PlayerBone(PlayerController player, string name) => player.thisPlayerModel.bones.First(b => b.name == name);

    /// <summary>
    /// Puts the suit on and runs the frames, turning the player's upper arm a little each frame.
    /// </summary>
    public static BodyReplacementBase Wear(PlayerController player, string suit, int frames)
    {
        BodyReplacementBase body = ModelReplacementAPI.SetPlayerSuit(player, suit);
        Transform arm = PlayerBone(player, "arm.L_upper");
        for (int i = 0; i < frames; i++)
        {
            arm.localRotation = arm.localRotation * Quaternion.Euler(0, 0, 0.5f);
            PlayerLoop.RunFrame();
        }
        return body;
    }

    static void Main(string[] suits)
    {
        StartPlugins();
        PlayerController player = MakePlayer();
        foreach (string suit in suits)
        {
            BodyReplacementBase body = Wear(player, suit, 100);
            string seen = suit + ": body=" + (body == null ? "none" : body.GetType().Name) + " playerToe=" + PlayerBone(player, "toe.L").position.y.ToString("F3");
            GameObject model = body == null ? null : body.replacementModel;
            if (model != null)
            {
                Transform toe = model.GetComponentInChildren<Animator>(true)?.GetBoneTransform(HumanBodyBones.LeftToes);
                Transform[] bones = model.GetComponentsInChildren<Transform>(true);
                Transform twist = bones.FirstOrDefault(t => t.name.Length > 1 && t.name.EndsWith("W"));
                Transform source = twist == null ? null : bones.FirstOrDefault(t => t.name == twist.name.Substring(0, twist.name.Length - 1));
                seen += " modelToe=" + (toe == null ? "-" : toe.position.y.ToString("F3")) + " shadowCopyActive=" + body.replacementModelShadow.activeSelf + " viewModel=" + (body.replacementViewModel != null);
                if (source != null) seen += " " + twist.name + "=" + twist.rotation + " " + source.name + "=" + source.rotation;
            }
            Console.WriteLine(seen);
        }
    }
}
