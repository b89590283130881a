/*
 * Loads one asset bundle from the folder holding this plugin's DLL and hands out prefabs from it
 * by name.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SolneTix
{
    public static class SuitAssets
    {
        public static AssetBundle Bundle;

        public static void Populate(string bundleName)
        {
            // Loads at most once; a missing file leaves Bundle null, and Model then returns null
            // for every name.
            if (Bundle != null) return;
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bundleName);
            if (!File.Exists(path))
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[Suit] missing bundle: " + path);
                return;
            }
            Bundle = AssetBundle.LoadFromFile(path);
        }

        public static GameObject Model(string prefabName)
        {
            if (Bundle == null) return null;
            return Bundle.LoadAsset<GameObject>(prefabName);
        }
    }
}
