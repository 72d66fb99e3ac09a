using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using LanleRel.ProtectSpawnerFarms;
using UnityEngine;
using Xunit;

namespace ProtectSpawnerFarms.Tests.Support;

/// <summary>
/// The game in this test process, with the plugin loaded once as BepInEx loads it. Each test starts its
/// own world and leaves it again; what the game prints is kept in Output.
/// </summary>
public sealed class InProcessGame : IDisposable
{
    private readonly StringWriter m_output = new();
    private readonly TextWriter m_console = Console.Out;
    private readonly GameObject m_plugin;

    public InProcessGame()
    {
        Console.SetOut(TextWriter.Synchronized(m_output));
        Paths.ConfigPath = HostProcess.TempDir();
        new GameObject("Menu").AddComponent<FejdStartup>();
        m_plugin = new GameObject("LanleRel.ProtectSpawnerFarms");
        m_plugin.AddComponent<Plugin>();
    }

    public string Output => m_output.ToString();

    /// <summary>A world of this process's own: alone, or accepting players on a port.</summary>
    public void StartWorld(int port = 0, params string[] admins)
    {
        FejdStartup.instance.StartWorld("Branches", port, false, "Tester", admins);
        Frames(2);
    }

    public void Join(int port)
    {
        FejdStartup.instance.JoinServer($"127.0.0.1:{port}", "Tester");
        Frames(1);
    }

    public void Leave()
    {
        if (FejdStartup.instance.InWorld) FejdStartup.instance.LeaveWorld();
        Frames(2);
    }

    public static void Frames(int count, float delta = 1f / 30f)
    {
        for (int i = 0; i < count; i++) Engine.Frame(delta);
    }

    /// <summary>Frames in real time, so peers on loopback can answer, until the condition holds.</summary>
    public static bool RunUntil(Func<bool> condition, double seconds = 10)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Frames(1);
            if (condition()) return true;
            Thread.Sleep(15);
        }
        return false;
    }

    public static GameObject Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    public void Dispose()
    {
        Leave();
        UnityEngine.Object.Destroy(m_plugin);
        Frames(1);
        Console.SetOut(m_console);
    }
}

[CollectionDefinition("in-process game")]
public class InProcessGameCollection : ICollectionFixture<InProcessGame>
{
}
