using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

// Game types are looked up by name, and a miss is cached: the game is loaded before any test runs.
// The tests share the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WikiDumpMods.Tests
{
    /// <summary>Game folders of the tests' own, and the start run on them as a process.</summary>
    internal static class Start
    {
        [ModuleInitializer]
        internal static void LoadGame() { RuntimeHelpers.RunClassConstructor(typeof(ObjectDB).TypeHandle); }

        public static readonly string Root = FindRoot();
        static readonly string Build = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "WikiDumpMods.slnx"))) d = d.Parent;
            return d.FullName;
        }

        static string Bin(string project, string tfm) { return Path.Combine(Root, project, "bin", Build, tfm); }

        /// <summary>A new game folder with the plugin installed, and Jotunn and the test mod if asked.</summary>
        public static string NewGame(bool jotunn, bool testMod)
        {
            string game = Path.Combine(Path.GetTempPath(), "wikidump-" + Guid.NewGuid().ToString("N"));
            Install(game, "WikiDumpMods", Path.Combine(Bin("src", "netstandard2.1"), "WikiDumpMods.dll"));
            if (jotunn) Install(game, "Jotunn", Path.Combine(Bin("stubs/Jotunn", "netstandard2.1"), "Jotunn.dll"));
            if (testMod) InstallTestMod(game);
            return game;
        }

        static void Install(string game, string folder, string dll)
        {
            string dir = Plugins(game, folder);
            Directory.CreateDirectory(dir);
            File.Copy(dll, Path.Combine(dir, Path.GetFileName(dll)));
        }

        public static string Plugins(string game, string folder) { return Path.Combine(game, "BepInEx", "plugins", folder); }

        public static void InstallTestMod(string game)
        {
            string from = Bin("tests/TestMod", "net10.0");
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Plugins(game, "TestMod"), Path.GetRelativePath(from, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
        }

        public static string Out(string game, params string[] parts)
        {
            return Path.Combine(new[] { game, "BepInEx", "config", "wikidump_mods" }.Concat(parts).ToArray());
        }

        /// <summary>Sets one entry of the plugin's .cfg, as a user edits it.</summary>
        public static void SetConfig(string game, string section, string key, string value)
        {
            string cfg = Path.Combine(game, "BepInEx", "config", "ua.dalnotec.wikidumpmods.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).ToList() : new System.Collections.Generic.List<string>();
            int at = lines.FindIndex(l => l.StartsWith(key + " ="));
            if (at >= 0) lines[at] = key + " = " + value;
            else lines.AddRange(new[] { "[" + section + "]", key + " = " + value });
            File.WriteAllLines(cfg, lines);
        }

        /// <summary>
        /// Runs the start on the game folder, typing the lines in; with waitFor, the input ends
        /// only once that text is printed. Gives what it printed.
        /// </summary>
        public static string Run(string game, string waitFor, params string[] input)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(Bin("example", "net10.0"), "example.dll"));
            psi.ArgumentList.Add(game);
            var printed = new StringBuilder();
            var seen = new ManualResetEventSlim(waitFor == null);
            using (var p = Process.Start(psi))
            {
                DataReceivedEventHandler read = (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (printed) printed.AppendLine(e.Data);
                    if (waitFor != null && e.Data.Contains(waitFor)) seen.Set();
                };
                p.OutputDataReceived += read;
                p.ErrorDataReceived += read;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                foreach (string l in input) p.StandardInput.WriteLine(l);
                bool ok = seen.Wait(TimeSpan.FromSeconds(90));
                p.StandardInput.Close();
                ok = p.WaitForExit(90000) && ok;
                if (!ok) p.Kill(true);
                p.WaitForExit();
                Assert.True(ok, "the start did not finish:\n" + printed);
            }
            return printed.ToString();
        }
    }
}
