// Stand-in for starting the game with BepInEx: boots the scene and the plug-in, runs a few seconds of frames.
using UnityEngine;

namespace Host
{
    public static class Program
    {
        /// <summary>Arguments: "zh" for Simplified Chinese, "en" (the default) for English.</summary>
        public static int Main(string[] args)
        {
            var language = args.Length > 0 && args[0] == "zh" ? Localizer.Language.SimplifiedChinese : Localizer.Language.English;
            Game.Boot(language);
            Frames.RunSeconds(3f);
            return 0;
        }
    }
}
