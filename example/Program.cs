// The start: does the host's part for the stand-ins. Sets the paths from a game folder, loads the
// game, then every plugin under BepInEx/plugins, starts a world, spawns the player and runs about
// 60 frames a second. Each line read from standard input that names a KeyCode presses that key for
// one frame; "quit" or the end of input stops it once no coroutine is running.
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: example <game folder>"); return 2; }
        Paths.SetGameRoot(args[0]);
        // The game's code is loaded before any plugin, as in the game.
        Console.WriteLine("Game " + Version.GetVersionString() + " in " + Paths.GameRootPath);
        Chainloader.Start();
        VanillaWorld.Start();
        Host.Frame();
        VanillaWorld.SpawnPlayer();
        Console.WriteLine("In a world. Type a key name (e.g. F11) to press it, quit to stop.");

        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        bool stopping = false;
        while (!stopping || Host.Busy)
        {
            string line;
            if (!stopping && lines.TryTake(out line))
            {
                KeyCode key;
                line = line.Trim();
                if (line == "quit") stopping = true;
                else if (Enum.TryParse(line, true, out key)) Host.Press(key);
                else if (line.Length > 0) Console.WriteLine("Not a key: " + line);
            }
            else if (lines.IsCompleted) stopping = true;
            Host.Frame();
            Thread.Sleep(16);
        }
        return 0;
    }
}
