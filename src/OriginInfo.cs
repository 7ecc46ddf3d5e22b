using System.Collections.Generic;

namespace WikiDumpMods
{
    /// <summary>
    /// What Origin collected and resolved for one key. Status is "vanilla", "mod" or
    /// "vanilla_replaced".
    /// </summary>
    internal sealed class OriginInfo
    {
        public string Key;
        public string Mod;
        public string Status = "vanilla";
        public int Strength;
        public readonly List<string> Signals = new List<string>();
        /// <summary>Every naming signal as (strength, mod guid).</summary>
        public readonly List<KeyValuePair<int, string>> Owners = new List<KeyValuePair<int, string>>();

        public bool IsMod { get { return Status != "vanilla"; } }

        public JObj ToJson()
        {
            var sig = new JArr();
            sig.AddRange(Signals);
            return new JObj { { "status", Status }, { "mod", Mod }, { "strength", Strength }, { "signals", sig } };
        }
    }
}
