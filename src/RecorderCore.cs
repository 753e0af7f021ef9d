/*
 * Starts the recorder once per session and gates every telemetry entry on a menu setting.
 * Whichever runs first, the mod constructor or the startup static constructor, creates the logger
 * under the mod's Logs folder and applies the Harmony patches; the later call does nothing.
 * WriteToLog is the entry point the patches use.
 */
using System;
using System.IO;
using Verse;
using HarmonyLib;
using System.Collections.Generic;

namespace AudioBreakRecorder
{
    public class RecorderMod : Mod
    {
        public RecorderMod(ModContentPack content) : base(content)
        {
            RecorderCore.Initialize(content.RootDir.ToString());
        }
    }

    [StaticConstructorOnStartup]
    public static class RecorderCore
    {
        private static string _logPath;
        private static bool _initialized = false;

        static RecorderCore()
        {
            if (!_initialized)
            {
                // This is a fallback lookup by the same identifier used for Harmony; if that mod
                // is not active, nothing is initialized here.
                var mod = ModLister.GetActiveModWithIdentifier("sentinel.audio.recorder", false);
                if (mod != null) Initialize(mod.RootDir.ToString());
            }
        }

        public static void Initialize(string rootDir)
        {
            if (_initialized) return;
            // The flag is set before the try, so a setup that fails is not attempted again.
            _initialized = true;

            try
            {
                _logPath = Path.Combine(rootDir, "Logs", "audio_break.jsonl");
                
                // Initialize robust async logger
                RobustLogger.Initialize(_logPath);
                
                if (Prefs.DevMode)
                {
                    // This entry is written through RobustLogger directly, so the menu setting
                    // checked in WriteToLog does not apply to it.
                    RobustLogger.Log("foundation", "Audio Telemetry Monitor Active");
                }

                var harmony = new Harmony("sentinel.audio.recorder");
                
                // Run telemetry patches
                TelemetryModule.Patch(harmony);
                
                Log.Message("[Audio Break] Acoustic Audit Protocol — ONLINE.");
            }
            catch (Exception ex)
            {
                Log.Error($"[Audio Break] Recorder failure: {ex.Message}");
            }
        }

        public static void WriteToLog(string type, string message, Dictionary<string, string> meta = null)
        {
            // When the setting is off, the entry is dropped before any JSON is built.
            if (!GetMenuSetting("breakRecorderAudio", true)) return;
            RobustLogger.Log(type, message, meta);
        }

        /// <summary>
        /// Uses reflection to read a bool field by name from the static settings object of the type
        /// found by name. It returns defaultValue if that type, field or object is absent, or if
        /// any step throws, including a field value that is not a bool.
        /// </summary>
        private static bool GetMenuSetting(string fieldName, bool defaultValue)
        {
            try
            {
                var menuModType = AccessTools.TypeByName("UtilityFrameworkMenu.MenuMod");
                if (menuModType != null)
                {
                    var settingsField = AccessTools.Field(menuModType, "settings");
                    if (settingsField != null)
                    {
                        var settingsObj = settingsField.GetValue(null);
                        if (settingsObj != null)
                        {
                            var field = AccessTools.Field(settingsObj.GetType(), fieldName);
                            if (field != null)
                            {
                                return (bool)field.GetValue(settingsObj);
                            }
                        }
                    }
                }
            }
            catch { /* Ignore */ }
            return defaultValue;
        }
    }
}
