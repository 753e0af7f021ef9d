/*
 * Does the game's part and no more: starts the mod folders it is given as the game does, then turns
 * each line of standard input into the game call that the mod's patches hook (commands in README),
 * and quits the game at the end of input. Usage: mono Example.exe [--dev] <mod folder>...
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

/// <summary>
/// Holds the shared game objects and turns each input line into one hooked call on them.
/// </summary>
static class Program
{
    // One def object per defName, as the game's defs are.
    static readonly Dictionary<string, SoundDef> Sounds = new Dictionary<string, SoundDef>();
    static readonly Dictionary<string, SongDef> Songs = new Dictionary<string, SongDef>();
    /// <summary>
    /// A single instance serves every song and forcesong command for the whole run.
    /// </summary>
    static readonly MusicManagerPlay Music = new MusicManagerPlay();

    static void Main(string[] args)
    {
        // The flag may sit anywhere among the arguments. Every other argument is taken as a mod
        // folder and made absolute against the current directory.
        Prefs.DevMode = args.Contains("--dev");
        var folders = args.Where(a => a != "--dev").Select(Path.GetFullPath).ToList();
        foreach (var dir in folders)
        {
            // A folder without About/About.xml throws here and ends the run before any input is
            // read.
            var about = XElement.Load(Path.Combine(dir, "About", "About.xml"));
            ModLister.ActiveMods.Add(new ModMetaData((string)about.Element("packageId"), dir));
        }
        // Each folder keeps its own types, so a Mod subclass gets a ModContentPack for its own
        // folder. A folder without Assemblies throws.
        var loaded = folders.Select(dir => new { dir, types = Directory.GetFiles(Path.Combine(dir, "Assemblies"), "*.dll")
            .Select(Assembly.LoadFrom).ToList().SelectMany(TypesOf).ToList() }).ToList();
        // All Mod subclasses across all folders are constructed before any startup class runs.
        // This means a mod's constructor-set state, such as the menu settings object, exists by
        // then.
        foreach (var mod in loaded)
            foreach (var type in mod.types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                Activator.CreateInstance(type, new ModContentPack(mod.dir));
        // Only classes carrying the attribute themselves are picked. The runtime runs a class
        // constructor at most once, so an already-initialized class is not run again.
        foreach (var type in loaded.SelectMany(m => m.types).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);

        string line;
        // A failing line is printed and skipped, and the loop goes on. Quit is raised only once
        // input has ended.
        while ((line = Console.ReadLine()) != null)
        {
            // Words are split on spaces only, and runs of spaces count as one.
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try { Play(w); }
            catch (Exception ex) { Console.WriteLine($"Bad line '{line}': {ex.Message}"); }
        }
        // Raises Application.quitting, so its handlers run before the process ends.
        Application.Quit();
    }

    /// <summary>
    /// When some types fail to load, the ones that did load are still returned.
    /// </summary>
    static IEnumerable<Type> TypesOf(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
    }

    /// <summary>
    /// A missing word throws IndexOutOfRangeException and a bad number throws FormatException; Main
    /// reports both. For example, "play 100 Normal 3 7" sets tick 100, speed Normal (the enum parse
    /// ignores case), 3 pawns and map id 7.
    /// </summary>
    static void Play(string[] w)
    {
        switch (w[0])
        {
            case "play":
                Current.ProgramState = ProgramState.Playing;
                Find.TickManager = new TickManager { TicksGame = int.Parse(w[1]), CurTimeSpeed = (TimeSpeed)Enum.Parse(typeof(TimeSpeed), w[2], true) };
                Find.CurrentMap = new Map { mapPawns = new MapPawns { AllPawnsCount = int.Parse(w[3]) }, uniqueID = int.Parse(w[4]) };
                break;
            case "menu":
                // Clearing the tick manager and map leaves hooked calls seeing no running game.
                Current.ProgramState = ProgramState.Entry;
                Find.TickManager = null;
                Find.CurrentMap = null;
                break;
            case "frame": Time.frameCount++; break;
            case "oneshot": Sound(w[1]).PlayOneShot(Info(w, 2)); break;
            // With a third word, a new Map carrying only that id is passed; otherwise the map is
            // null.
            case "camera": Sound(w[1]).PlayOneShotOnCamera(w.Length > 2 ? new Map { uniqueID = int.Parse(w[2]) } : null); break;
            case "sustainer":
                // The flag is set on the shared def before spawning, so TrySpawnSustainer returns
                // a Sustainer only when it is true.
                Sound(w[1]).sustain = bool.Parse(w[2]);
                Sound(w[1]).TrySpawnSustainer(Info(w, 3));
                break;
            // The forced argument is always false here, and w[2] becomes ignorePrefsVolume.
            case "song": Music.PlaySong(Song(w[1]), false, bool.Parse(w[2])); break;
            case "forcesong": Music.ForcePlaySong(Song(w[1]), bool.Parse(w[2])); break;
            case "setting":
                // Uses the first loaded assembly that defines MenuMod. If none does, First throws
                // and the line is reported as bad.
                var menuMod = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UtilityFrameworkMenu.MenuMod")).First(t => t != null);
                var settings = menuMod.GetField("settings").GetValue(null);
                settings.GetType().GetField(w[1]).SetValue(settings, bool.Parse(w[2]));
                break;
            default: throw new ArgumentException("unknown command");
        }
    }

    /// <summary>
    /// A def is created on first use, and later uses return that same object.
    /// </summary>
    static SoundDef Sound(string name) =>
        Sounds.TryGetValue(name, out var def) ? def : Sounds[name] = new SoundDef { defName = name };

    static SongDef Song(string name) =>
        Songs.TryGetValue(name, out var def) ? def : Songs[name] = new SongDef { defName = name };

    // <volume> <pitch> [thing <thingDef> <id> <label>] [cell <x> <z>] from w[i] on.
    static SoundInfo Info(string[] w, int i)
    {
        Thing thing = null;
        // Invalid has y of -1000, so with no thing and no cell the sound counts as on camera.
        var cell = IntVec3.Invalid;
        // Makers start after volume and pitch, may come in any order, and a repeated one
        // overwrites the previous. For "oneshot Shot 0.5 1.25 thing Gun 42 rifle cell 3 4" with
        // i=2, the thing reads Gun, 42 and rifle. j then moves from 4 to 8, where cell reads 3 and
        // 4.
        for (int j = i + 2; j < w.Length; j++)
        {
            if (w[j] == "thing")
            {
                thing = new Thing { def = new ThingDef { defName = w[j + 1] }, thingIDNumber = int.Parse(w[j + 2]), LabelShort = w[j + 3] };
                j += 3;
            }
            else if (w[j] == "cell")
            {
                // Only x and z are given; y is fixed at 0, so the cell is valid.
                cell = new IntVec3(int.Parse(w[j + 1]), 0, int.Parse(w[j + 2]));
                j += 2;
            }
            else throw new ArgumentException("unknown maker " + w[j]);
        }
        // Parsing with the invariant culture keeps '.' as the decimal mark on any locale.
        return new SoundInfo
        {
            Maker = new TargetInfo(thing, cell),
            volumeFactor = float.Parse(w[i], CultureInfo.InvariantCulture),
            pitchFactor = float.Parse(w[i + 1], CultureInfo.InvariantCulture)
        };
    }
}
