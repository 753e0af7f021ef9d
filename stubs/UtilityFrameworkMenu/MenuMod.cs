/*
 * Plain stand-in for the mod UtilityFrameworkMenu, which no registry serves: a mod folder of its own
 * whose Mod class holds the static settings object; breakRecorderAudio starts true, and the player
 * turns it off in that mod's settings to stop the recorder.
 */
using Verse;

namespace UtilityFrameworkMenu
{
    public class MenuSettings { public bool breakRecorderAudio = true; }

    public class MenuMod : Mod
    {
        public static MenuSettings settings;
        public MenuMod(ModContentPack content) : base(content) { settings = new MenuSettings(); }
    }
}
