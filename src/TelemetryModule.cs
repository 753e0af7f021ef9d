/*
 * Hooks the game's one-shot sound, sustainer and music calls with Harmony postfixes and turns each
 * call into a log entry with metadata. Patch installs each postfix on its own, so a missing or
 * changed target skips only that hook. The sound postfixes first pass through ShouldLogSound,
 * which keeps per-frame counts in shared static state and stops logging a sound after five plays
 * in one frame; the music postfixes are not throttled. Every entry then goes through
 * RecorderCore.WriteToLog, so the menu setting can suppress all of them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;

namespace AudioBreakRecorder
{
    public static class TelemetryModule
    {
        public static void Patch(Harmony harmony)
        {
            // Sound PlayOneShot overloads
            // PlayOneShot(SoundDef soundDef, SoundInfo info)
            try
            {
                // AccessTools.Method returns null when no method matches this exact parameter
                // list, so the null check skips the patch instead of failing.
                var mOneShot = AccessTools.Method(typeof(SoundStarter), nameof(SoundStarter.PlayOneShot), new[] { typeof(SoundDef), typeof(SoundInfo) });
                // Harmony binds postfix parameters by name, so the postfix must keep the patched
                // method's parameter names soundDef and info.
                if (mOneShot != null) harmony.Patch(mOneShot, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_PlayOneShot)));
            }
            catch (Exception ex) { Log.Warning($"[Audio Break] Failed to patch PlayOneShot: {ex.Message}"); }

            // PlayOneShotOnCamera(SoundDef soundDef, Map onlyThisMap)
            try
            {
                var mOneShotOnCam = AccessTools.Method(typeof(SoundStarter), nameof(SoundStarter.PlayOneShotOnCamera), new[] { typeof(SoundDef), typeof(Map) });
                if (mOneShotOnCam != null) harmony.Patch(mOneShotOnCam, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_PlayOneShotOnCamera)));
            }
            catch (Exception ex) { Log.Warning($"[Audio Break] Failed to patch PlayOneShotOnCamera: {ex.Message}"); }

            // Sustainers
            try
            {
                var mSpawnSustainer = AccessTools.Method(typeof(SoundStarter), nameof(SoundStarter.TrySpawnSustainer), new[] { typeof(SoundDef), typeof(SoundInfo) });
                if (mSpawnSustainer != null) harmony.Patch(mSpawnSustainer, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_TrySpawnSustainer)));
            }
            catch (Exception ex) { Log.Warning($"[Audio Break] Failed to patch TrySpawnSustainer: {ex.Message}"); }

            // Music playback
            try
            {
                // The method is looked up by string rather than nameof, so a rename or a signature
                // change in the game gives a null method and a skipped patch.
                var mPlaySong = AccessTools.Method(typeof(MusicManagerPlay), "PlaySong", new[] { typeof(SongDef), typeof(bool), typeof(bool) });
                if (mPlaySong != null) harmony.Patch(mPlaySong, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_PlaySong)));
            }
            catch (Exception ex) { Log.Warning($"[Audio Break] Failed to patch PlaySong: {ex.Message}"); }

            try
            {
                var mForcePlay = AccessTools.Method(typeof(MusicManagerPlay), "ForcePlaySong", new[] { typeof(SongDef), typeof(bool) });
                if (mForcePlay != null) harmony.Patch(mForcePlay, postfix: new HarmonyMethod(typeof(TelemetryModule), nameof(Postfix_ForcePlaySong)));
            }
            catch (Exception ex) { Log.Warning($"[Audio Break] Failed to patch ForcePlaySong: {ex.Message}"); }
        }

        /// <summary>
        /// -1 is never a Unity frame count, so the first call always resets the per-frame
        /// collections.
        /// </summary>
        private static int _lastFrame = -1;
        /// <summary>
        /// Holds plays per SoundDef in the current frame and is cleared whenever the frame changes.
        /// </summary>
        private static readonly Dictionary<SoundDef, int> _frameSoundCounts = new Dictionary<SoundDef, int>();
        /// <summary>
        /// Holds the sounds already warned about this frame, so each sound gets at most one warning
        /// per frame.
        /// </summary>
        private static readonly HashSet<SoundDef> _reportedSpamThisFrame = new HashSet<SoundDef>();

        /// <summary>
        /// Worked case: a sound played 8 times in one frame logs plays 1 to 5. Play 6 writes one
        /// audio_spam_warning and returns false, and plays 7 and 8 return false silently. The next
        /// frame starts again from zero. If anything throws, the play is logged.
        /// </summary>
        private static bool ShouldLogSound(SoundDef soundDef)
        {
            if (soundDef == null) return false;
            try
            {
                int currentFrame = UnityEngine.Time.frameCount;
                if (currentFrame != _lastFrame)
                {
                    _lastFrame = currentFrame;
                    _frameSoundCounts.Clear();
                    _reportedSpamThisFrame.Clear();
                }

                int count;
                if (!_frameSoundCounts.TryGetValue(soundDef, out count))
                {
                    count = 0;
                }
                count++;
                _frameSoundCounts[soundDef] = count;

                // Anti-CPU exhaustion: Limit log volume
                if (count > 5) // Limit to 5 plays per frame per sound
                {
                    if (!_reportedSpamThisFrame.Contains(soundDef))
                    {
                        _reportedSpamThisFrame.Add(soundDef);
                        var spamMeta = new Dictionary<string, string> {
                            { "sound_def", soundDef.defName },
                            { "frame", currentFrame.ToString() }
                        };
                        RecorderCore.WriteToLog("audio_spam_warning", $"Sound {soundDef.defName} is spamming in frame {currentFrame}. Suppressing further logs for this frame.", spamMeta);
                    }
                    return false;
                }
            }
            catch { /* Ignore */ }
            return true;
        }

        private static void Postfix_PlayOneShot(SoundDef soundDef, SoundInfo info)
        {
            if (soundDef == null || !ShouldLogSound(soundDef)) return;
            try
            {
                // F2 writes two decimals, so a volumeFactor of 0.5 becomes "0.50". Booleans are
                // lower-cased, so True appears as "true".
                var meta = new Dictionary<string, string> {
                    { "sound_def", soundDef.defName },
                    { "volume_factor", info.volumeFactor.ToString("F2") },
                    { "pitch_factor", info.pitchFactor.ToString("F2") },
                    { "is_on_camera", info.IsOnCamera.ToString().ToLower() }
                };

                // "Camera" is kept when the maker has no Thing.
                string sourceDesc = "Camera";
                if (info.Maker.HasThing)
                {
                    var thing = info.Maker.Thing;
                    if (thing != null)
                    {
                        sourceDesc = thing.LabelShort;
                        meta["maker_thing"] = thing.def.defName;
                        meta["maker_id"] = thing.thingIDNumber.ToString();
                    }
                }
                // maker_cell is added separately from the thing, so an entry can carry a cell, a
                // thing, both or neither.
                if (info.Maker.Cell.IsValid)
                {
                    meta["maker_cell"] = info.Maker.Cell.ToString();
                }

                RecorderCore.WriteToLog("sound_oneshot", $"Played sound: {soundDef.defName} from source: {sourceDesc}", meta);
            }
            catch { /* Ignore errors */ }
        }

        private static void Postfix_PlayOneShotOnCamera(SoundDef soundDef, Map onlyThisMap)
        {
            if (soundDef == null || !ShouldLogSound(soundDef)) return;
            try
            {
                var meta = new Dictionary<string, string> {
                    { "sound_def", soundDef.defName },
                    { "is_on_camera", "true" }
                };
                // map_id appears only when the call is limited to one map.
                if (onlyThisMap != null)
                {
                    meta["map_id"] = onlyThisMap.uniqueID.ToString();
                }
                RecorderCore.WriteToLog("sound_oneshot_camera", $"Played UI sound: {soundDef.defName} on camera", meta);
            }
            catch { /* Ignore errors */ }
        }

        /// <summary>
        /// __result is the sustainer the original method returned, so only spawns that produced one
        /// are logged. Because ShouldLogSound is checked last, failed spawns do not count toward
        /// the per-frame limit.
        /// </summary>
        private static void Postfix_TrySpawnSustainer(SoundDef soundDef, SoundInfo info, Sustainer __result)
        {
            if (soundDef != null && __result != null && ShouldLogSound(soundDef))
            {
                try
                {
                    var meta = new Dictionary<string, string> {
                        { "sound_def", soundDef.defName },
                        { "volume_factor", info.volumeFactor.ToString("F2") },
                        { "pitch_factor", info.pitchFactor.ToString("F2") }
                    };

                    // Unlike one-shot entries, sustainer entries record the maker's def name but
                    // not its ID or cell.
                    string sourceDesc = "Camera";
                    if (info.Maker.HasThing)
                    {
                        var thing = info.Maker.Thing;
                        if (thing != null)
                        {
                            sourceDesc = thing.LabelShort;
                            meta["maker_thing"] = thing.def.defName;
                        }
                    }

                    RecorderCore.WriteToLog("sound_sustainer", $"Spawned sustainer: {soundDef.defName} from source: {sourceDesc}", meta);
                }
                catch { /* Ignore errors */ }
            }
        }

        /// <summary>
        /// Music does not go through ShouldLogSound, so each PlaySong call with a non-null song is
        /// logged, subject only to the menu setting.
        /// </summary>
        private static void Postfix_PlaySong(SongDef song, bool forced, bool ignorePrefsVolume)
        {
            if (song == null) return;
            try
            {
                var meta = new Dictionary<string, string> {
                    { "song_def", song.defName },
                    { "forced", forced.ToString().ToLower() },
                    { "ignore_prefs_volume", ignorePrefsVolume.ToString().ToLower() }
                };

                RecorderCore.WriteToLog("music_track", $"Track playing: {song.defName} (Forced: {forced})", meta);
            }
            catch { /* Ignore errors */ }
        }

        /// <summary>
        /// Entries use their own type, music_track_forced, so forced starts can be told apart from
        /// PlaySong entries, even though those carry their own forced flag.
        /// </summary>
        private static void Postfix_ForcePlaySong(SongDef song, bool ignorePrefsVolume)
        {
            if (song == null) return;
            try
            {
                var meta = new Dictionary<string, string> {
                    { "song_def", song.defName },
                    { "ignore_prefs_volume", ignorePrefsVolume.ToString().ToLower() }
                };

                RecorderCore.WriteToLog("music_track_forced", $"Force playing track: {song.defName}", meta);
            }
            catch { /* Ignore errors */ }
        }
    }
}
