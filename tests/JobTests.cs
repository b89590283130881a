using System;
using System.IO;
using System.Linq;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using SolneTix;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using Xunit;

// The plug-in's state is static, so these run one after another, each from a clean start.
public class JobTests : IDisposable
{
    /// <summary>
    /// The stub's BaseUnityPlugin builds its config path as BepInEx/config/&lt;GUID&gt;.cfg, so
    /// this is the file the plug-in with GUID meow.SolneTix reads at start and writes back on every
    /// Bind.
    /// </summary>
    const string Cfg = "BepInEx/config/meow.SolneTix.cfg";
    /// <summary>
    /// A bundle in the stub's text form: prefab Quadatix with child A, which carries an Animator
    /// and an OffsetBuilder. The Animator argument "generic" has no '=', so the stub makes an
    /// Avatar with no bones and isHuman stays false.
    /// </summary>
    const string Armature = "Quadatix\n  A\n    +Animator generic\n    +OffsetBuilder\n";
    /// <summary>
    /// ManualLogSource writes to Console, so after Console.SetOut every log line lands here.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    readonly PlayerController player = Host.MakePlayer();

    public JobTests()
    {
        Console.SetOut(log);
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        // With no file, the next Start binds every setting to its default and writes the file
        // fresh.
        File.Delete(Cfg);
        // These statics outlive a test, so each is reset here, or one test's bundle or
        // registrations would leak into the next.
        SuitAssets.Bundle = null;
        ModelReplacementAPI.OverrideType = ModelReplacementAPI.DefaultType = null;
        ModelReplacementAPI.SuitTypes.Clear();
    }

    public void Dispose() => UnityEngine.Object.Destroy(player.gameObject);

    // Starts the plug-in as the example does, with these lines as its config file.
    static void Start(params string[] settings)
    {
        // The stub's ConfigFile reads the file only when it is built, so these lines must be on
        // disk before StartPlugins.
        if (settings.Length > 0) File.WriteAllLines(Cfg, settings);
        Host.StartPlugins();
    }

    static void UseBundle(string text)
    {
        // LoadFromFile returns null if the text fails to parse, so a malformed bundle leaves
        // Bundle null.
        File.WriteAllText("test.bundle", text);
        SuitAssets.Bundle = AssetBundle.LoadFromFile("test.bundle");
    }

    /// <summary>
    /// Passing true also finds bones under inactive objects.
    /// </summary>
    static Transform Bone(GameObject model, string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    [Fact]
    public void StartWritesDefaultSettingsAndReadsEditedOnes()
    {
        Start();
        string written = File.ReadAllText(Cfg);
        foreach (string line in new[] { "Enable Model for all Suits = False", "Enable Model as default = False", "Extra suit names to use the model = ", "Show model arms in first person = True", "Enable performance tweaks = True" })
            Assert.Contains(line, written);
        Assert.Contains("harmony patches applied", log.ToString());
        Assert.Contains("registered replacements", log.ToString());
        Assert.Null(ModelReplacementAPI.OverrideType);

        // The lower-case "true" still parses, because Convert.ChangeType to bool ignores case.
        File.WriteAllText(Cfg, written.Replace("Enable Model for all Suits = False", "Enable Model for all Suits = true"));
        Start();
        Assert.Equal(typeof(QuadatixReplacement), ModelReplacementAPI.OverrideType);
    }

    [Fact]
    public void StartedAsTheExampleDoesTheModelsToesStandLevelWithThePlayers()
    {
        Start();
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 10);
        // The last argument rounds both heights to three decimals before comparing.
        Assert.Equal(Host.PlayerBone(player, "toe.L").position.y, Bone(body.replacementModel, "LeftToes").position.y, 3);
    }

    [Fact]
    public void WithoutTheBundleTheNamedSuitsAreSkippedAndTheSettingDrivenOnesRegister()
    {
        // The real bundle file beside the test binary is moved away so the load fails, and the
        // finally block puts it back even if Start throws, since later tests need it.
        string bundle = Path.Combine(AppContext.BaseDirectory, "solnetix");
        File.Move(bundle, bundle + ".away");
        try { Start("[Suits to Replace]", "Extra suit names to use the model = A"); }
        finally { File.Move(bundle + ".away", bundle); }
        Assert.Contains("asset bundle failed to load", log.ToString());
        // Only the suit named by the setting registers; Quadatix, Quadatix2 and QuadatixKimono are
        // absent.
        Assert.Equal(new[] { "A" }, ModelReplacementAPI.SuitTypes.Keys);
    }

    [Fact]
    public void EachSuitShowsItsOwnPrefabAndAnotherSuitNone()
    {
        Start();
        foreach (string suit in new[] { "Quadatix", "Quadatix2", "QuadatixKimono" })
        {
            BodyReplacementBase body = Host.Wear(player, suit, 1);
            Assert.Equal(suit + "Replacement", body.GetType().Name);
            Assert.Equal(suit, body.replacementModel.name);
        }
        // A suit that nothing registered gives no body at all.
        Assert.Null(Host.Wear(player, "Other", 1));
    }

    [Fact]
    public void AMissingPrefabShowsNoModelAndAMissingAnimatorOrOffsetBuilderShowsItWithoutHelpers()
    {
        // Quadatix is missing from this bundle; Quadatix2 has only a bare Body child with no
        // Animator; QuadatixKimono has an Animator but no OffsetBuilder.
        UseBundle("Quadatix2\n  Body\nQuadatixKimono\n  A\n    +Animator generic\n");
        Start();
        Assert.Null(Host.Wear(player, "Quadatix", 1).replacementModel);
        foreach (string suit in new[] { "Quadatix2", "QuadatixKimono" })
        {
            GameObject model = Host.Wear(player, suit, 1).replacementModel;
            Assert.NotNull(model);
            Assert.Null(model.GetComponent<FootLift>());
        }
        Assert.Contains("[Quadatix2] no Animator in prefab", log.ToString());
        Assert.Contains("[QuadatixKimono] no OffsetBuilder", log.ToString());
    }

    [Fact]
    public void ModelForAllSuitsOverridesEverySuit()
    {
        Start("[Suits to Replace]", "Enable Model for all Suits = true");
        Assert.IsType<QuadatixReplacement>(Host.Wear(player, "Other", 1));
        Assert.IsType<QuadatixReplacement>(Host.Wear(player, "Quadatix2", 1));
    }

    [Fact]
    public void ModelAsDefaultTakesOnlyUnregisteredSuits()
    {
        Start("[Suits to Replace]", "Enable Model as default = true");
        Assert.IsType<QuadatixReplacement>(Host.Wear(player, "Other", 1));
        Assert.IsType<Quadatix2Replacement>(Host.Wear(player, "Quadatix2", 1));
    }

    [Fact]
    public void ExtraSuitNamesAreTrimmedAndEmptyOnesSkipped()
    {
        // "A, ,B" yields A, a blank and B; the blank is dropped, and the expected key order puts
        // the extra names ahead of the built-in suits.
        Start("[Suits to Replace]", "Extra suit names to use the model = A, ,B");
        Assert.Equal(new[] { "A", "B", "Quadatix", "Quadatix2", "QuadatixKimono" }, ModelReplacementAPI.SuitTypes.Keys);
        Assert.IsType<QuadatixReplacement>(Host.Wear(player, "B", 1));
    }

    [Fact]
    public void TheViewmodelSettingDecidesTheFirstPersonModelAndTheHelmetIsKept()
    {
        Start("[Viewmodel]", "Show model arms in first person = false");
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 1);
        Assert.Null(body.replacementViewModel);
        // The helmet stays even with the arms switched off.
        Assert.False(body.replacementModel.GetComponentInChildren<OffsetBuilder>(true).RemoveHelmet);
        // Setting Value directly, with no Start, must change what the next Wear builds.
        Plugin.EnableViewModel.Value = true;
        Assert.NotNull(Host.Wear(player, "Quadatix2", 1).replacementViewModel);
    }

    [Fact]
    public void FootLiftUsesTheFeetWithoutToeBonesAndCopiesSwitchThemselvesOff()
    {
        // H stands for both Hips and Spine and F for LeftFoot, with no toe bones; F sits 0.9 below
        // H, which sits 0.9 above A, so at rest F is level with A.
        UseBundle("Quadatix\n  A\n    +Animator Hips=H Spine=H LeftFoot=F\n    +OffsetBuilder\n    H 0 0.9 0\n      F 0 -0.9 0\n");
        Start();
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 5);
        Assert.Equal(Host.PlayerBone(player, "foot.L").position.y, Bone(body.replacementModel, "F").position.y, 3);
        Assert.True(body.replacementModel.GetComponent<FootLift>().enabled);
        // The shadow copy carries a FootLift too, but it must be off.
        Assert.False(body.replacementModelShadow.GetComponent<FootLift>().enabled);
    }

    [Fact]
    public void FootLiftSkipsJumpsOverThreeAndGivesUpAfter400Tries()
    {
        Start();
        // Dropping the player's toe four units down asks for a jump over three, so the model must
        // stay at height 0.
        Host.PlayerBone(player, "toe.L").localPosition = new Vector3(0, -4, 0);
        Assert.Equal(0f, Bone(Host.Wear(player, "Quadatix", 5).replacementModel, "LeftToes").position.y, 3);

        Host.PlayerBone(player, "toe.L").localPosition = new Vector3(0, -0.08f, 0.12f);
        BodyReplacementBase body = Host.Wear(player, "Quadatix2", 0);
        GameObject model = body.replacementModel;
        // With the model taken away, 400 ticks find nothing to lift; once it comes back, one more
        // tick must still leave it at 0.
        body.replacementModel = null;
        for (int i = 0; i < 400; i++) FootLift.TickAll();
        body.replacementModel = model;
        FootLift.TickAll();
        Assert.Equal(0f, model.transform.position.y);
    }

    [Fact]
    public void EveryAvatarUpdaterUpdateAlsoLiftsTheModel()
    {
        Start();
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 0);
        // Calling the avatar updater's Update directly must lift the model.
        body.avatar.Update();
        Assert.Equal(Host.PlayerBone(player, "toe.L").position.y, Bone(body.replacementModel, "LeftToes").position.y, 3);
    }

    [Fact]
    public void PerfTweaksTurnOffShadowsAndBlendShapesAndKeepTheShadowCopyHidden()
    {
        Start();
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 1);
        SkinnedMeshRenderer skin = body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // The tuple checks shadow casting, shadow receiving, motion vectors and blend-shape count
        // in one assertion.
        Assert.Equal((ShadowCastingMode.Off, false, false, 0), (skin.shadowCastingMode, skin.receiveShadows, skin.skinnedMotionVectors, skin.sharedMesh.blendShapeCount));
        Assert.False(body.replacementModelShadow.activeSelf);
        // Turning the shadow copy back on must not last: after 60 frames it is hidden again.
        body.replacementModelShadow.SetActive(true);
        for (int i = 0; i < 60; i++) PlayerLoop.RunFrame();
        Assert.False(body.replacementModelShadow.activeSelf);
    }

    [Fact]
    public void PerfTweaksOffChangeNothing()
    {
        Start("[Perf]", "Enable performance tweaks = false");
        BodyReplacementBase body = Host.Wear(player, "Quadatix", 60);
        SkinnedMeshRenderer skin = body.replacementModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // On, true and true are the stub's defaults, and 2 is the blend-shape count from the
        // bundle, so nothing was touched.
        Assert.Equal((ShadowCastingMode.On, true, true, 2), (skin.shadowCastingMode, skin.receiveShadows, skin.skinnedMotionVectors, skin.sharedMesh.blendShapeCount));
        Assert.True(body.replacementModelShadow.activeSelf);
    }

    [Fact]
    public void EmptyMaterialSlotsTakeTheFirstHdrpMaterialOrStayEmpty()
    {
        Start();
        Material[] slots = Host.Wear(player, "Quadatix", 0).replacementModel.GetComponentInChildren<Renderer>(true).sharedMaterials;
        // Both slots read Skin.
        Assert.Equal(new[] { "Skin", "Skin" }, slots.Select(m => m.name));

        // Body's SkinnedMeshRenderer gets a mesh with 0 blend shapes, a material named Plain with
        // shader Standard, and an empty slot from "-"; with no HDRP material on offer, that slot
        // must stay null.
        UseBundle(Armature + "  Body\n    +SkinnedMeshRenderer 0 Plain:Standard -\n");
        Start();
        slots = Host.Wear(player, "Quadatix", 0).replacementModel.GetComponentInChildren<Renderer>(true).sharedMaterials;
        Assert.Null(slots[1]);
        Assert.Contains("no HDRP material found", log.ToString());
    }

    [Fact]
    public void TwistBonesKeepTheirRestOffsetOnTheShownModel()
    {
        Start();
        GameObject model = Host.Wear(player, "Quadatix", 20).replacementModel;
        Quaternion arm = Bone(model, "leftArm").rotation;
        // Both sides go through Quaternion.ToString with three decimals, so tiny float noise does
        // not fail the check; the twist bone must keep a 15-degree offset about z from its arm.
        Assert.NotEqual(Quaternion.identity.ToString(), arm.ToString());
        Assert.Equal(Quaternion.Euler(0, 0, 15).ToString(), (Quaternion.Inverse(arm) * Bone(model, "leftArmW").rotation).ToString());
    }
}
