/*
 * Entry point BepInEx loads. Awake publishes the logger, settings and the mod's own folder through
 * static fields. It then applies the Harmony patches and the shared icon-bar patch, and creates
 * one hidden, persistent GameObject carrying the ShellWindow. OnDestroy destroys that object along
 * with the plugin.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BubbleShell
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.bubbleshell";
        public const string PluginName = "Bubble Shell";
        public const string PluginVersion = "0.1.0";

        internal static ManualLogSource Log;
        internal static Settings Settings;
        internal static string ModFolder;

        private GameObject _host;

        private void Awake()
        {
            // These statics are set before any patching or window creation, so code reached from
            // either finds them assigned.
            Log = Logger;
            Settings = new Settings(Config);
            ModFolder = Path.GetDirectoryName(Info.Location);

            // The GUID serves as the Harmony instance id. PatchAll applies every HarmonyPatch
            // class in this assembly.
            new Harmony(PluginGuid).PatchAll();
            OnTogetherMods.Shared.IconBar.Patch();

            // DontDestroyOnLoad keeps this and everything under it alive while levels change;
            // HideFlags keeps it out of Hierarchy views and scene saves.
            _host = new GameObject("BubbleShell");
            _host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_host);
            _host.AddComponent<ShellWindow>();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {Settings.ConsoleKey.Value} (or click the bubble icon) for the console.");
        }

        private void OnDestroy()
        {
            if (_host != null) Destroy(_host);
        }
    }
}
