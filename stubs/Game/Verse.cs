/*
 * Plain stand-in for the game's own types (Verse, Verse.Sound, RimWorld), which no registry serves:
 * only the members that the mod and the example call. What the game sets while it runs (dev mode,
 * program state, tick manager, current map, active mods) is settable here, for the example to set.
 * No audio plays: the hooked sound and music calls do nothing but what their callers see.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Verse
{
    public abstract class Mod
    {
        protected Mod(ModContentPack content) { }
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public class ModMetaData
    {
        public readonly string PackageId, RootDir;
        public ModMetaData(string packageId, string rootDir) { PackageId = packageId; RootDir = rootDir; }
    }

    public static class ModLister
    {
        public static readonly List<ModMetaData> ActiveMods = new List<ModMetaData>();

        // The stand-in's identifiers carry no postfix, so ignorePostfix changes nothing here.
        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix) =>
            ActiveMods.Find(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Prefs { public static bool DevMode; }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public enum ProgramState { Entry, Playing }
    public static class Current { public static ProgramState ProgramState; }

    public enum TimeSpeed { Paused, Normal, Fast, Superfast, Ultrafast }
    public class TickManager { public int TicksGame; public TimeSpeed CurTimeSpeed; }
    public class MapPawns { public int AllPawnsCount; }
    public class Map { public int uniqueID; public MapPawns mapPawns; }
    public static class Find { public static TickManager TickManager; public static Map CurrentMap; }

    public class Def { public string defName; }
    public class ThingDef : Def { }
    public class SoundDef : Def { public bool sustain; }
    public class Thing { public ThingDef def; public int thingIDNumber; public string LabelShort; }

    public struct IntVec3
    {
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public bool IsValid => y >= 0;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct TargetInfo
    {
        public TargetInfo(Thing thing, IntVec3 cell) { Thing = thing; Cell = cell; }
        public Thing Thing { get; }
        public IntVec3 Cell { get; }
        public bool HasThing => Thing != null;
    }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo Maker;
        public float volumeFactor, pitchFactor;
        public bool IsOnCamera => !Maker.HasThing && !Maker.Cell.IsValid;
    }

    public class Sustainer { }

    // The hooked calls keep the parameter names that the patches bind to, and are never inlined,
    // so every call goes through the patched method.
    public static class SoundStarter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info) =>
            soundDef.sustain ? new Sustainer() : null;
    }
}

namespace RimWorld
{
    public class SongDef : Verse.Def { }

    public class MusicManagerPlay
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaySong(SongDef song, bool forced, bool ignorePrefsVolume) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForcePlaySong(SongDef song, bool ignorePrefsVolume) { }
    }
}
