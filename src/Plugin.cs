/*
 * Binds the plugin's settings, loads the asset bundle and registers the three Quadatix model types
 * with ModelReplacementAPI, then applies the Harmony patch that drives foot lifting. The static
 * Log, PerfTweaks and EnableViewModel members are read later by the model and component classes.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ModelReplacement;

namespace SolneTix
{
    [BepInPlugin(Guid, "SolneTix", "1.0.0")]
    [BepInDependency("meow.ModelReplacementAPI")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "meow.SolneTix";
        public static Plugin Instance;
        public static ManualLogSource Log;
        public static ConfigEntry<bool> EnableForAllSuits;
        public static ConfigEntry<bool> EnableAsDefault;
        public static ConfigEntry<string> SuitNames;
        public static ConfigEntry<bool> EnableViewModel;
        public static ConfigEntry<bool> PerfTweaks;

        void Awake()
        {
            Instance = this;
            // Set before the bundle loads so that SuitAssets.Populate can report a missing file
            // through this log.
            Log = Logger;

            EnableForAllSuits = Config.Bind("Suits to Replace", "Enable Model for all Suits", false, "Replace every player model with these models");
            EnableAsDefault = Config.Bind("Suits to Replace", "Enable Model as default", false, "Only replace suits nobody else registered");
            SuitNames = Config.Bind("Suits to Replace", "Extra suit names to use the model", "", "Comma separated suit names (default suits: Quadatix, Quadatix2, QuadatixKimono)");
            EnableViewModel = Config.Bind("Viewmodel", "Show model arms in first person", true, "Generate a first person viewmodel from the model's arms");
            PerfTweaks = Config.Bind("Perf", "Enable performance tweaks", true, "Disable model shadow casting, the extra shadow-only model clone, motion vectors and blendshape buffers (recommended)");

            // Loads the bundle from the plugin's folder; on failure Bundle stays null, which gates
            // the named suit registrations below.
            SuitAssets.Populate("solnetix");
            if (SuitAssets.Bundle == null)
            {
                Logger.LogError("[SolneTix] asset bundle failed to load, model will not appear");
            }

            // Every config-driven registration uses QuadatixReplacement.
            Type modelType = typeof(QuadatixReplacement);

            // These config-driven registrations run even when the bundle failed to load.
            if (EnableForAllSuits.Value)
                ModelReplacementAPI.RegisterModelReplacementOverride(modelType);
            if (EnableAsDefault.Value)
                ModelReplacementAPI.RegisterModelReplacementDefault(modelType);
            // Names are split on commas, trimmed and blanks dropped: "A, ,B" registers A and B,
            // and the empty default registers nothing.
            string[] names = SuitNames.Value.Split(',');
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i].Trim();
                if (n.Length > 0) ModelReplacementAPI.RegisterSuitModelReplacement(n, modelType);
            }

            // Each built-in suit maps to its own type, and only when the bundle is present.
            if (SuitAssets.Bundle != null)
                ModelReplacementAPI.RegisterSuitModelReplacement("Quadatix", typeof(QuadatixReplacement));
            if (SuitAssets.Bundle != null)
                ModelReplacementAPI.RegisterSuitModelReplacement("Quadatix2", typeof(Quadatix2Replacement));
            if (SuitAssets.Bundle != null)
                ModelReplacementAPI.RegisterSuitModelReplacement("QuadatixKimono", typeof(QuadatixKimonoReplacement));

            try
            {
                // Applies every Harmony patch in this assembly, including the AvatarUpdater
                // postfix below; a failure is logged and loading continues.
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
                Logger.LogInfo("[FootLift] harmony patches applied");
            }
            catch (System.Exception e)
            {
                Logger.LogError("[FootLift] harmony patch failed: " + e);
            }

            Logger.LogInfo("[SolneTix] registered replacements: Quadatix, Quadatix2, QuadatixKimono");
        }
    }

    /// <summary>
    /// Runs FootLift.TickAll after every AvatarUpdater.Update call, in addition to the player-loop
    /// entry that FootLift installs itself.
    /// </summary>
    [HarmonyPatch(typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater), "Update")]
    static class AvatarUpdaterUpdatePatch
    {
        static void Postfix()
        {
            FootLift.TickAll();
        }
    }
}
