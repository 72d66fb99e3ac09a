// The example host: starts the main menu, loads the plugin as BepInEx does, hosts or joins a world, and
// runs frames in real time (about 30 a second) while it reads commands from standard input, one a
// line, run between frames. At the end of input it quits.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GameHost;

public static class Program
{
    private const float FrameSeconds = 1f / 30f;

    public static int Main(string[] args)
    {
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (ArgumentException error)
        {
            Console.Error.WriteLine(error.Message);
            Console.Error.WriteLine(Options.Usage);
            // Exit code 2 means bad arguments; a normal end returns 0.
            return 2;
        }

        // This has to be set before plugins load, because BaseUnityPlugin builds its config file
        // path from Paths.ConfigPath in its constructor.
        Paths.ConfigPath = Path.GetFullPath(options.ConfigDir ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
        Directory.CreateDirectory(Paths.ConfigPath);

        // Created first, because the world start or join below goes through FejdStartup.instance.
        new GameObject("Menu").AddComponent<FejdStartup>();
        List<GameObject> plugins = options.NoMod ? new List<GameObject>() : LoadPlugins();

        if (options.World != null) FejdStartup.instance.StartWorld(options.World, options.Port, options.Dedicated, options.Name, options.Admins);
        else if (options.Connect != null) FejdStartup.instance.JoinServer(options.Connect, options.Name);

        var commands = new BlockingCollection<string>();
        // Reading stdin on a background thread keeps frames running while no input arrives.
        // CompleteAdding at end of input is what later lets the loop see IsCompleted. Being a
        // background thread, it does not keep the process alive.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" }.Start();

        var console = new Commands(options);
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (true)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each frame is given the real time since the previous one; the first frame gets the
            // time since the clock started.
            Engine.Frame((float)(now - last));
            last = now;

            // At most one command runs per frame, and none while a wait is pending; lines queued
            // during a wait run after it ends.
            if (!console.Waiting(now) && commands.TryTake(out string command))
            {
                Console.WriteLine($"> {command}");
                if (!console.Run(command.Trim(), now)) break;
            }
            else if (commands.IsCompleted && !console.Waiting(now))
            {
                // The loop exits only when input has ended, the queue is drained and no wait is
                // pending, so a trailing wait still runs out.
                break;
            }

            // Sleeps off whatever remains of the 1/30 s frame, e.g. a pass that took 0.01 s sleeps
            // about 0.0233 s. An overlong pass skips the sleep.
            double sleep = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }

        Quit(plugins);
        return 0;
    }

    /// <summary>As BepInEx does: each BaseUnityPlugin with [BepInPlugin] in the plugin assembly, on a new GameObject.</summary>
    private static List<GameObject> LoadPlugins()
    {
        var loaded = new List<GameObject>();
        // The plugin DLL is looked up next to the host executable.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ProtectSpawnerFarms.dll"));
        foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            if (type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
            Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            var holder = new GameObject(metadata.GUID);
            holder.AddComponent(type);
            loaded.Add(holder);
        }
        Console.WriteLine($"[host] {PatchedMethods()} methods patched");
        return loaded;
    }

    /// <summary>Leaves the world, destroys the plugins, and says how many patches are left.</summary>
    private static void Quit(List<GameObject> plugins)
    {
        if (FejdStartup.instance.InWorld)
        {
            FejdStartup.instance.LeaveWorld();
            Engine.Frame(0f);
        }
        foreach (GameObject plugin in plugins) UnityEngine.Object.Destroy(plugin);
        // In Unity, Destroy takes effect at the end of a frame, so one more frame runs before the
        // patches left behind are counted.
        Engine.Frame(0f);
        Console.WriteLine($"[host] quit, {PatchedMethods()} methods still patched");
    }

    /// <summary>
    /// Counts methods that still have at least one prefix, postfix, transpiler or finalizer. A
    /// method Harmony still tracks but whose lists are all empty is not counted.
    /// </summary>
    private static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method) is { } info
        && info.Prefixes.Count + info.Postfixes.Count + info.Transpilers.Count + info.Finalizers.Count > 0);
}
