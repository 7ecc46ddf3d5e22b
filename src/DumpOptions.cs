/*
 * Holds the settings for a dump run as public fields with defaults: English and Ukrainian
 * languages, IconColor "LinearToSRGB", icons, vanilla location scanning, tooltips and mod statics
 * on, RawDepth 4.
 */
namespace WikiDumpMods
{
    internal sealed class DumpOptions
    {
        public string OutDir;
        public string[] Languages = {"English", "Ukrainian"};
        public bool Icons = true;
        public string IconColor = "LinearToSRGB";
        public bool ScanVanillaLocations = true;
        public bool Tooltips = true;
        public bool ModStatics = true;
        public string BaselinePath;
        public bool IncludeVanilla;
        public bool ForceBaseline;
        public int RawDepth = 4;
        public string ConfigDir;
        public string PluginVersion;
        public string SelfGuid;
    }
}
