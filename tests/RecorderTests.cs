/*
 * Checks the mod's audio recorder from outside the game. Most tests copy the mod's About and
 * Assemblies folders to a fresh temporary folder and run Example.exe under mono on that copy. They
 * feed it semicolon-separated commands and, after the process exits, read the JSON lines written
 * to Logs/audio_break.jsonl. One test builds RecorderMod in-process instead and raises
 * Application.Quit itself. Each run gets its own copy, so no log or backup carries over between
 * tests. Assertions match exact substrings, so field order and number formatting are part of what
 * is checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AudioBreakRecorder;
using UnityEngine;
using Verse;
using Verse.Sound;
using Xunit;

public class RecorderTests
{
    /// <summary>
    /// Walks up from the test binaries to the first folder holding About/About.xml.
    /// </summary>
    static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    // A temporary copy of a mod folder: its About/ and Assemblies/.
    static string CopyMod(string source)
    {
        // A new GUID folder per call keeps each copy apart.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Logs of the source folder are left out. The filter and the TrimStart below expect '/'
        // separators.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)
                     .Where(f => f.Contains("/About/") || f.Contains("/Assemblies/")))
        {
            var target = Path.Combine(dir, file.Substring(source.Length).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return dir;
    }

    // Runs the example on a copy of the mod (and of the menu stand-in when asked), feeding it the
    // input; gives the game log and the lines of the mod's log file after the game has quit.
    static (string Out, string[] Lines, string Mod) Run(string input, string args = "", bool menu = false, Action<string> prepare = null)
    {
        var mod = CopyMod(Root);
        // Runs on the copy before the process starts, so it can plant files that the recorder
        // finds at startup.
        prepare?.Invoke(mod);
        if (menu) args += " " + CopyMod(Path.Combine(Root, "stubs", "UtilityFrameworkMenu"));
        var start = new ProcessStartInfo("mono", $"Example.exe {args} {mod}")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using (var process = Process.Start(start))
        {
            // Each ';' becomes a line break. Closing input ends the example's loop, which makes it
            // call Application.Quit.
            process.StandardInput.Write(input.Replace(";", "\n"));
            process.StandardInput.Close();
            // Output is read to the end before waiting, since otherwise the child could block on a
            // full pipe while the test waits for it.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            var log = Path.Combine(mod, "Logs", "audio_break.jsonl");
            // A missing log gives no lines, so a test can assert that nothing was written.
            return (output, File.Exists(log) ? File.ReadAllLines(log) : new string[0], mod);
        }
    }

    /// <summary>
    /// Each copy ends in ';', so another command can be appended directly.
    /// </summary>
    static string Repeat(string line, int times) => string.Concat(Enumerable.Repeat(line + ";", times));

    /// <summary>
    /// Splitting gives one more piece than there are matches: "a-b-c" on "-" gives 3 pieces, so 2.
    /// </summary>
    static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void Job1_ModClassStartsRecorderUnderItsFolder()
    {
        var dir = CopyMod(Root);
        new RecorderMod(new ModContentPack(dir));
        new SoundDef { defName = "Click" }.PlayOneShotOnCamera();
        // Raising quit before reading the file lets the recorder finish its writes.
        Application.Quit();
        Assert.Contains("\"s\":\"sound_oneshot_camera\"", File.ReadAllText(Path.Combine(dir, "Logs", "audio_break.jsonl")));
    }

    [Fact]
    public void Job2_StartupClassStartsOnceFromActiveMod()
    {
        var run = Run("camera Click");
        Assert.Equal(1, Count(run.Out, "[Audio Break] Acoustic Audit Protocol — ONLINE."));
        Assert.Single(run.Lines);
    }

    [Fact]
    public void Job3_OneShotWithAndWithoutMaker()
    {
        // Volume 0.5 must appear as "0.50", with two decimals. The second oneshot has no maker, so
        // it is on camera.
        var run = Run("play 100 Normal 3 7;oneshot Shot 0.5 1.25 thing Gun 42 rifle cell 3 4;oneshot Wind 1 1");
        Assert.Equal(2, run.Lines.Length); // no foundation entry without --dev
        Assert.Contains("\"s\":\"sound_oneshot\",\"m\":\"Played sound: Shot from source: rifle\"", run.Lines[0]);
        Assert.Contains("\"meta\":{\"sound_def\":\"Shot\",\"volume_factor\":\"0.50\",\"pitch_factor\":\"1.25\",\"is_on_camera\":\"false\","
            + "\"maker_thing\":\"Gun\",\"maker_id\":\"42\",\"maker_cell\":\"(3, 0, 4)\"}", run.Lines[0]);
        Assert.Contains("from source: Camera\"", run.Lines[1]);
        Assert.EndsWith("\"is_on_camera\":\"true\"}}", run.Lines[1]);
    }

    [Fact]
    public void Job4_CameraSoundHasMapIdOnlyWithMap()
    {
        var run = Run("camera Click;camera Click 7");
        Assert.EndsWith("\"meta\":{\"sound_def\":\"Click\",\"is_on_camera\":\"true\"}}", run.Lines[0]);
        Assert.EndsWith("\"is_on_camera\":\"true\",\"map_id\":\"7\"}}", run.Lines[1]);
        Assert.Contains("\"s\":\"sound_oneshot_camera\",\"m\":\"Played UI sound: Click on camera\"", run.Lines[1]);
    }

    [Fact]
    public void Job5_OnlySpawnedSustainersAreLoggedAndCounted()
    {
        // The three non-sustaining calls return no sustainer and write nothing, so 3+5 commands
        // give 5 lines.
        var run = Run(Repeat("sustainer Hum false 1 1", 3) + Repeat("sustainer Hum true 0.25 2 thing Generator 5 gen", 5));
        Assert.Equal(5, run.Lines.Length);
        Assert.All(run.Lines, line => Assert.Contains("\"s\":\"sound_sustainer\",\"m\":\"Spawned sustainer: Hum from source: gen\"", line));
        Assert.EndsWith("\"volume_factor\":\"0.25\",\"pitch_factor\":\"2.00\",\"maker_thing\":\"Generator\"}}", run.Lines[0]);
    }

    [Fact]
    public void Job6_MusicIsLoggedAndNeverThrottled()
    {
        // Seven plays of one song in one frame exceed the one-shot limit, yet no warning appears.
        var run = Run(Repeat("song Theme false", 7) + "forcesong Battle true");
        Assert.Equal(8, run.Lines.Length);
        Assert.All(run.Lines.Take(7), line => Assert.EndsWith("{\"song_def\":\"Theme\",\"forced\":\"false\",\"ignore_prefs_volume\":\"false\"}}", line));
        Assert.Contains("\"s\":\"music_track_forced\",\"m\":\"Force playing track: Battle\"", run.Lines[7]);
        Assert.EndsWith("{\"song_def\":\"Battle\",\"ignore_prefs_volume\":\"true\"}}", run.Lines[7]);
    }

    [Fact]
    public void Job7_SixthPlayInOneFrameWarnsOnceThenNextFrameStartsOver()
    {
        var run = Run(Repeat("oneshot Step 1 1", 8) + "camera Click;frame;oneshot Step 1 1");
        // Splitting {"t":"X","s":"kind" on quotes puts the kind at index 7, as long as the time
        // holds no quote.
        var kinds = run.Lines.Select(l => l.Split('"')[7]).ToArray();
        // Plays six to eight of Step give one warning and then nothing. Click is still logged in
        // that frame, and after frame the count for Step starts over.
        Assert.Equal(Enumerable.Repeat("sound_oneshot", 5).Concat(new[] { "audio_spam_warning", "sound_oneshot_camera", "sound_oneshot" }), kinds);
        Assert.Contains("\"m\":\"Sound Step is spamming in frame 0. Suppressing further logs for this frame.\"", run.Lines[5]);
        Assert.EndsWith("\"meta\":{\"sound_def\":\"Step\",\"frame\":\"0\"}}", run.Lines[5]);
    }

    [Fact]
    public void Job8_MenuSettingOffDropsEntriesAndOnWritesThem()
    {
        // The frame step keeps the last oneshot out of frame 0, where six Step plays were already
        // sent.
        var run = Run("setting breakRecorderAudio false;" + Repeat("oneshot Step 1 1", 6) + "song Theme false;"
            + "setting breakRecorderAudio true;frame;oneshot Step 1 1;song Theme false", menu: true);
        Assert.Equal(2, run.Lines.Length);
        Assert.Contains("\"s\":\"sound_oneshot\"", run.Lines[0]);
        Assert.Contains("\"s\":\"music_track\"", run.Lines[1]);
    }

    [Fact]
    public void Job9_LinesCarryStateAtTheTimeAndEscapedStrings()
    {
        // With --dev a foundation line comes first. State fields follow play and menu as they
        // change. The label Bob"s\gun must appear as Bob\"s\\gun.
        var run = Run("camera Click;play 250 Fast 4 1;oneshot Shot 1 1 thing Gun 1 Bob\"s\\gun;menu;camera Click", "--dev");
        Assert.Equal(4, run.Lines.Length);
        Assert.StartsWith("{\"t\":\"", run.Lines[0]);
        Assert.EndsWith("\"s\":\"foundation\",\"m\":\"Audio Telemetry Monitor Active\",\"tick\":-1,\"state\":\"MainMenu\",\"speed\":\"None\",\"pawns\":0}", run.Lines[0]);
        Assert.Contains("\"m\":\"Played UI sound: Click on camera\",\"tick\":-1,\"state\":\"MainMenu\",\"speed\":\"None\",\"pawns\":0,\"meta\"", run.Lines[1]);
        Assert.Contains("\"m\":\"Played sound: Shot from source: Bob\\\"s\\\\gun\",\"tick\":250,\"state\":\"Playing\",\"speed\":\"Fast\",\"pawns\":4,", run.Lines[2]);
        Assert.Contains("\"tick\":-1,\"state\":\"MainMenu\",\"speed\":\"None\",\"pawns\":0,", run.Lines[3]);
    }

    [Fact]
    public void EveryLineQueuedBeforeQuitIsWritten()
    {
        // With the menu stand-in loaded the setting is found at once, so entries queue up fast.
        Assert.Equal(50, Run(Repeat("song Theme false", 50), menu: true).Lines.Length);
    }

    [Fact]
    public void OversizedLogRotatesAtStartKeepingThreeBackups()
    {
        // The 10 MiB log moves to .1, .1 to .2 and .2 to .3, and the old .3 is dropped. The new
        // log then holds the single camera line.
        var run = Run("camera Click", prepare: mod =>
        {
            var log = Path.Combine(mod, "Logs", "audio_break.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllBytes(log, new byte[10 * 1024 * 1024]);
            for (int i = 1; i <= 3; i++) File.WriteAllText($"{log}.{i}", $"backup {i}");
        });
        var path = Path.Combine(run.Mod, "Logs", "audio_break.jsonl");
        Assert.Single(run.Lines);
        Assert.Equal(10 * 1024 * 1024, new FileInfo(path + ".1").Length);
        Assert.Equal("backup 1", File.ReadAllText(path + ".2"));
        Assert.Equal("backup 2", File.ReadAllText(path + ".3"));
    }

    [Fact]
    public void FailedSetupGivesOneGameErrorAndWritesNothing()
    {
        // A file named Logs stands where the log folder should be, so setup fails. The file stays
        // empty and no ONLINE banner is printed.
        var run = Run("camera Click", prepare: mod => File.WriteAllText(Path.Combine(mod, "Logs"), ""));
        Assert.Equal(1, Count(run.Out, "Error: [Audio Break] Recorder failure: "));
        Assert.DoesNotContain("ONLINE", run.Out);
        Assert.Equal("", File.ReadAllText(Path.Combine(run.Mod, "Logs")));
    }
}
