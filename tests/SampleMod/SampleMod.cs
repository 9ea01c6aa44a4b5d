// Another mod, as a player has them beside WorldCache: a setting, and with PatchGeneration on a patch
// of the world generation that changes nothing.
using BepInEx;
using HarmonyLib;

[BepInPlugin("sample.mod", "SampleMod", ModVersion.Value)]
public class SampleMod : BaseUnityPlugin
{
    void Awake()
    {
        Config.Bind("General", "Strength", 1, "A setting of this mod.");
        if (Config.Bind("General", "PatchGeneration", false, "Patch the world generation (it changes nothing).").Value)
            new Harmony("sample.mod").Patch(AccessTools.Method(typeof(WorldGenerator), "GetBiome"), postfix: new HarmonyMethod(typeof(SampleMod), nameof(Seen)));
    }

    static void Seen() { }
}
