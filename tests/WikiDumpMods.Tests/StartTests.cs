/*
 * Drives the plugin through Start on game folders made for each test. One run checks that a config
 * value edited before start reaches the dump's manifest while the cfg keeps its default lines. The
 * other checks that a blocked output folder is reported on every F11 press.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WikiDumpMods.Tests
{
    /// <summary>The loader's part, through the start run on game folders of the tests' own.</summary>
    public class StartTests
    {
        [Fact]
        public void A_value_changed_in_the_cfg_reaches_the_dump()
        {
            string game = Start.NewGame(true, true);
            Start.SetConfig(game, "Content", "Languages", "English");
            // Keys are fed in order: each F11 asks for a dump and quit ends the run. The returned
            // string is everything that was printed.
            string printed = Start.Run(game, null, "F11", "quit");
            Assert.Contains("WikiDumpMods 1.0.4 loaded. Output: " + Start.Out(game), printed);
            var manifest = (JObj)JsonParse.Parse(File.ReadAllText(Start.Out(game, "manifest.json")));
            Assert.Equal("mods", manifest["mode"]);
            Assert.Equal(new object[] { "English" }, (JArr)manifest["languages"]);
            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "ua.dalnotec.wikidumpmods.cfg"));
            Assert.Contains("Languages = English\n", cfg);
            Assert.Contains("# Default value: English,Ukrainian", cfg);
            Assert.Equal(12, Regex.Matches(cfg, "# Default value:").Count);
        }

        [Fact]
        public void A_dump_that_cannot_make_its_folder_says_so_and_the_next_press_tries_again()
        {
            string game = Start.NewGame(false, false);
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            // A plain file at the output path makes folder creation fail with the IOException the
            // log check looks for.
            File.WriteAllText(Start.Out(game), "a file where the output folder goes");
            string printed = Start.Run(game, null, "F11", "F11", "quit");
            // Two presses give two messages, so a failed dump leaves the key usable for another
            // try.
            Assert.Equal(2, Regex.Matches(printed, "WikiDumpMods: помилка, див. LogOutput.log").Count);
            string log = File.ReadAllText(Path.Combine(game, "BepInEx", "LogOutput.log"));
            Assert.Equal(2, Regex.Matches(log, @"\[Error  :WikiDumpMods\] WikiDumpMods failed: System.IO.IOException").Count);
        }
    }
}
