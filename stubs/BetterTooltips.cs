// Stand-in for the tooltip mod com.obberix.bettertooltips 0.1.6 (a soft dependency of the plug-in):
// its plugin class and the one patch class the adapter binds to. Not the mod itself.
using System.Collections.Generic;
using BepInEx;

namespace BetterTooltips
{
    [BepInPlugin("com.obberix.bettertooltips", "BetterTooltips", "0.1.6")]
    public sealed class BetterTooltipsPlugin : BaseUnityPlugin { }
}

namespace BetterTooltips.Patches
{
    public static class LocalizePatch
    {
        /// <summary>Note texts the mod adds to tooltips.</summary>
        private static ISet<string> _conteudosDeNota = new HashSet<string>();

        /// <summary>The mod appends its notes here; the stand-in appends none.</summary>
        public static void AplicarNotasDoFunil(string original, ref string __result) { }
    }
}
