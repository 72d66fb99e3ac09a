/*
 * Drives real GameHost processes over loopback to check multiplayer behaviour: a dedicated server,
 * one or more players, and hand-built FakePeer connections that act as a client or a server at a
 * chosen version. Server and Player each start a process and block until it prints its ready line,
 * so a test can send commands right away. Eventually then polls a command until its output passes
 * a check, because a change made in one process reaches the others only after it syncs. Each test
 * picks its own FreePort and fresh config folders and disposes every host with using, so tests
 * share no state. Settings files are written before a host starts, or edited while it runs to
 * exercise reloading and server sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using ProtectSpawnerFarms.Tests.Support;
using Xunit;
using Xunit.Sdk;
using static ProtectSpawnerFarms.Tests.Support.HostProcess;

namespace ProtectSpawnerFarms.Tests;

/// <summary>The jobs of servers and players, each a GameHost process on loopback, as the README runs them.</summary>
public class MultiplayerJobTests
{
    /// <summary>
    /// Starts a dedicated server that lists Boss as an admin and returns only after it prints that
    /// it is accepting players, so players started next can connect at once. With mod false the
    /// server gets --no-mod, which the tests use for a server without the plugin.
    /// </summary>
    private static HostProcess Server(int port, string config, bool mod = true)
    {
        var args = new List<string> { "--world", "W", "--port", port.ToString(), "--dedicated", "--admins", "Boss", "--name", "Server", "--config", config };
        if (!mod) args.Add("--no-mod");
        HostProcess server = HostProcess.Start(args.ToArray());
        server.WaitFor("accepting players");
        return server;
    }

    private static HostProcess Player(int port, string name, string config = null, bool mod = true)
    {
        // Each player gets a fresh config folder unless one is passed, so players never share a
        // settings file. Passing the same folder again is how a test brings a player back with
        // what it saved.
        var args = new List<string> { "--connect", $"127.0.0.1:{port}", "--name", name, "--config", config ?? TempDir() };
        if (!mod) args.Add("--no-mod");
        HostProcess player = HostProcess.Start(args.ToArray());
        // Returning only once the player has spawned means its inventory, hover and hit commands
        // act in the world straight away.
        player.WaitFor($"{name} spawned at");
        return player;
    }

    /// <summary>
    /// Writes the settings file into a new config folder before any host reads it, so the given
    /// values are in force from start-up.
    /// </summary>
    private static string ConfigWith(string settings)
    {
        string config = TempDir();
        File.WriteAllText(Path.Combine(config, "LanleRel.ProtectSpawnerFarms.cfg"), settings);
        return config;
    }

    /// <summary>Repeats a command until what it prints passes the check, as a player would look again.</summary>
    private static List<string> Eventually(HostProcess host, string command, Func<List<string>, bool> done, double seconds = 20)
    {
        // The deadline is checked after the command and its check, so at least one attempt always
        // runs and the last one may end slightly past the given seconds. The thrown message
        // carries the host's whole output to show what it printed instead.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            List<string> lines = host.Command(command, 0.2);
            if (done(lines)) return lines;
            if (clock.Elapsed.TotalSeconds > seconds) throw new XunitException($"\"{command}\" never gave what was wanted. Output:\n{host.Output}");
        }
    }

    /// <summary>
    /// Ordinal substring match over all lines, so part of an object line, such as its position and
    /// health, can match while the owner at the end is ignored.
    /// </summary>
    private static bool Has(List<string> lines, string text) => lines.Any(l => l.Contains(text, StringComparison.Ordinal));

    private static void Protect(HostProcess player, string at = "3 0 0")
    {
        player.Send($"spawn Spawner_GreydwarfNest {at}", "inventory open", "wait 0.5", "click Protect");
    }

    [Fact]
    public void PeersExchangeVersionsAndAMismatchIsTurnedAway()
    {
        int port = FreePort();
        using HostProcess server = Server(port, TempDir());
        using HostProcess alice = Player(port, "Alice");
        // Both sides log the version check: the server validates Alice, and Alice logs matching
        // local and remote versions.
        server.WaitFor("Adding peer (Alice) to validated list");
        alice.WaitFor("Version check, local: 2.1.1, remote: 2.1.1");

        // A fake client claiming an older version must be refused: it records error 3, the server
        // logs the disconnect, and once the peer is disposed the server drops it from the
        // validated list.
        using (FakePeer older = FakePeer.Join(port, "Mallory", "2.0.0"))
        {
            Assert.True(FakePeer.WaitUntil(() => older.Error == 3));
            server.WaitFor("Peer (Mallory) has incompatible version, disconnecting...");
        }
        server.WaitFor("Peer (Mallory) disconnected, removing from validated list");

        // For the other direction, a fake server on another free port answers with the older
        // version. Serve runs on a task because it blocks until Bob connects, and its Result is
        // read only after Bob has started.
        TcpListener listener = FakePeer.Listen(out int otherPort);
        Task<FakePeer> serving = Task.Run(() => FakePeer.Serve(listener, "2.0.0"));
        using HostProcess bob = HostProcess.Start("--connect", $"127.0.0.1:{otherPort}", "--name", "Bob", "--config", TempDir());
        using FakePeer otherServer = serving.Result;
        bob.WaitFor("Version check, local: 2.1.1, remote: 2.0.0");
        // This index is taken before the fake server sends its error and must still be -1 at the
        // end. That shows the failure panel appears only in reply to that error, not from the
        // version check alone.
        int panel = Lines(bob).FindIndex(l => l == "[connect failed] Incompatible version");
        otherServer.Invoke("Error", 3);
        bob.WaitFor("[connect failed] Incompatible version");
        bob.WaitFor(" Needed: 2.0.0");
        listener.Stop();
        List<string> lines = Lines(bob);
        int shown = lines.IndexOf("[connect failed] Incompatible version");
        // The two lines right after the panel header name the installed plugin version and the
        // version the server needs.
        Assert.Equal(new[] { "ProtectSpawnerFarms Installed: 2.1.1", " Needed: 2.0.0" }, lines.Skip(shown + 1).Take(2));
        Assert.Equal(-1, panel);
    }

    private static List<string> Lines(HostProcess host) => host.Lines.ToList();

    [Fact]
    public void OnAServerWithThePluginProtectionGoesThroughTheServer()
    {
        int port = FreePort();
        using HostProcess server = Server(port, TempDir());
        using HostProcess alice = Player(port, "Alice");
        using HostProcess bob = Player(port, "Bob");

        Protect(alice);
        // The server runs the plugin and logs each change with the player's name and the spawner
        // key.
        server.WaitFor("Alice protected Spawner_GreydwarfNest@3.0,0.0,0.0.");

        // Alice's protection reaches Bob's process only after a delay, so his hover text is
        // polled.
        Eventually(bob, "hover", l => l.Contains("[hover] <color=#8fd3ff>Protected by Alice</color>"));
        // The server's own copy of the nest has the default boosted health of 100000. The trailing
        // space keeps a longer number from matching.
        Eventually(server, "objects", l => Has(l, "Spawner_GreydwarfNest at (3, 0, 0) health 100000 "));
        // Bob's hit shows as Immune one unit above the nest instead of as damage.
        Assert.Contains("[damage text] Immune at (3, 1, 0)", bob.Command("hit 500"));
        bob.Send("inventory open");
        // Under the default Anyone setting, Bob's button offers to unprotect a spawner that Alice
        // protected.
        Assert.Contains(Eventually(bob, "buttons", l => Has(l, "[button] Protect")), l => l.Contains("tooltip \"Unprotect spawner\""));
        bob.Send("compendium");
        List<string> page = bob.Command("topic Protected spawners");
        // The compendium says the server lists every protected spawner, which is the wording for a
        // server with the plugin.
        Assert.Contains("[text] Saved on the spawners themselves. The server lists every protected spawner in the world for everyone with the mod.", page);
        Assert.Contains("[text] Protected by Alice just now", page);
        // Bob, standing near the nest, gets the server-protected status; polling waits for the
        // status list to fill.
        Assert.Contains(Eventually(bob, "status", l => l.Count > 0), l => l.Contains("\"Protected spawner nearby\""));
    }

    [Fact]
    public void TheServerDecidesWhoMayChangeProtection()
    {
        int port = FreePort();
        // On this server only the protector or an admin may change a spawner's protection.
        string serverConfig = ConfigWith("[1 - Protection]\nWho Can Change Protection = ProtectorOrAdmin\n");
        using HostProcess server = Server(port, serverConfig);
        using HostProcess alice = Player(port, "Alice");
        using HostProcess bob = Player(port, "Bob");
        using HostProcess boss = Player(port, "Boss");

        Protect(alice);
        server.WaitFor("Alice protected Spawner_GreydwarfNest@3.0,0.0,0.0.");
        Eventually(bob, "hover", l => l.Contains("[hover] <color=#8fd3ff>Protected by Alice</color>"));
        // Bob is neither the protector nor an admin, so his click is refused with a centre message
        // and the server logs the ProtectorOnly verdict.
        bob.Send("inventory open", "wait 0.5", "click Protect");
        bob.WaitFor("[message Center] Only Alice or an admin can remove this protection");
        server.WaitFor("Refused a protection change from Bob (ProtectorOnly).");

        // Boss is an admin through --admins in Server, so his click unprotects the nest even
        // though Alice protected it.
        boss.Send("inventory open", "wait 0.5", "click Protect");
        server.WaitFor("Boss unprotected Spawner_GreydwarfNest@3.0,0.0,0.0.");

        string file = Path.Combine(serverConfig, "LanleRel.ProtectSpawnerFarms.cfg");
        // Editing the server's file while it runs sends one changed config to the players. Alice
        // waits for it before clicking, so her click is judged under AdminsOnly.
        File.WriteAllText(file, File.ReadAllText(file).Replace("= ProtectorOrAdmin", "= AdminsOnly"));
        alice.WaitFor("Received 1 configs from the server");
        // The nest is now unprotected, so this click tries to protect it and is refused, even
        // though Alice protected it first.
        alice.Send("click Protect");
        alice.WaitFor("[message Center] Only server admins can change spawner protection");
    }

    [Fact]
    public void PlayersNearAProtectedSpawnerSettleOnOneOwnerAndKeepItsHealth()
    {
        int port = FreePort();
        using HostProcess server = Server(port, TempDir(), mod: false);
        using HostProcess alice = Player(port, "Alice");
        using HostProcess bob = Player(port, "Bob");

        Protect(alice);
        Eventually(bob, "hover", l => l.Contains("[hover] <color=#8fd3ff>Protected by Alice</color>"));
        // The server lists objects after a three-second wait and then again. Identical nest lines,
        // owner included, show that the nest has stopped changing hands and its boosted health
        // holds.
        server.Send("wait 3");
        List<string> settled = server.Command("objects", 3);
        List<string> later = server.Command("objects");

        string nest = settled.Single(l => l.Contains("Spawner_GreydwarfNest"));
        Assert.Contains("health 100000 ", nest);
        Assert.Equal(nest, later.Single(l => l.Contains("Spawner_GreydwarfNest")));
    }

    [Fact]
    public void AServerWithThePluginRefusesToDestroyProtectedSpawners()
    {
        int port = FreePort();
        using HostProcess server = Server(port, TempDir());
        using HostProcess alice = Player(port, "Alice");
        using HostProcess carl = Player(port, "Carl", mod: false);

        // Carl has no plugin and spawns the nest himself, so the server's object list later names
        // him as its owner.
        carl.Send("spawn Spawner_GreydwarfNest 3 0 0");
        Eventually(alice, "objects", l => Has(l, "Spawner_GreydwarfNest"));
        // Alice also spawns a Rock, an unprotected object used at the end to show that other
        // objects still break, and then protects the nest Carl made.
        alice.Send("spawn Rock 6 0 0", "inventory open", "wait 0.5", "click Protect");
        server.WaitFor("Alice protected Spawner_GreydwarfNest@3.0,0.0,0.0.");
        Eventually(carl, "objects", l => Has(l, "Spawner_GreydwarfNest at (3, 0, 0) health 100000 ") && Has(l, "Rock"));

        // Mark records the current output position, so the wait below matches only text printed
        // after this hit.
        int mark = carl.Mark();
        carl.Send("hit 500");
        // Without the plugin, Carl's client shows the hit as 500 damage, yet his view of the nest
        // returns to 100000 health.
        carl.WaitFor("[damage text] 500 at (3, 1, 0)", mark);
        Eventually(carl, "objects", l => Has(l, "Spawner_GreydwarfNest at (3, 0, 0) health 100000 "));
        carl.Send("hit 100000");
        // A hit big enough to destroy the nest is refused by the server, which keeps the nest at
        // full health with Carl still its owner.
        server.WaitFor("Refused to destroy 1 protected spawner(s), from player");
        Assert.Contains(server.Command("objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100000 owner Carl"));
        Eventually(carl, "objects", l => Has(l, "Spawner_GreydwarfNest at (3, 0, 0) health 100000 "));

        // Carl moves next to the Rock and breaks it. The server and Alice both lose the Rock while
        // Alice keeps the nest, so only protected spawners are spared.
        carl.Send("goto 6 0 0", "hit 100000");
        Eventually(server, "objects", l => !Has(l, "Rock"));
        Eventually(alice, "objects", l => !Has(l, "Rock") && Has(l, "Spawner_GreydwarfNest"));
    }

    [Fact]
    public void OnAServerWithoutThePluginPlayersShareProtectionAndKeepTheirList()
    {
        int port = FreePort();
        // Alice's config folder is kept so that after she leaves, her cache on disk can be read
        // and then reused when she rejoins.
        string aliceConfig = TempDir();
        using HostProcess server = Server(port, TempDir(), mod: false);
        using (HostProcess alice = Player(port, "Alice", aliceConfig))
        {
            using HostProcess bob = Player(port, "Bob");
            Protect(alice);
            Eventually(bob, "hover", l => l.Contains("[hover] <color=#8fd3ff>Protected by Alice</color>"));
            // Because the server lacks the plugin, Alice's status uses the Protecting wording and
            // says damage is blocked only while she stays close.
            Assert.Contains(Eventually(alice, "status", l => l.Count > 0),
                l => l.Contains("| \"Protecting spawner\" | \"A protected spawner is near. Damage to it is blocked while you stay close.\" | icon ProtectSpawnerFarms_Protecting 64x64"));
            alice.Send("compendium");
            Assert.Contains("[text] Saved on the spawners themselves. The server doesn't have the mod, so this lists the protected spawners you have been near on this server.",
                alice.Command("topic Protected spawners"));
            string folder = Path.Combine(aliceConfig, "LanleRel.ProtectSpawnerFarms", "CompendiumCache");
            // The cache folder under Alice's config must end up with exactly one file; the wait
            // covers the time before it is written.
            Assert.True(FakePeer.WaitUntil(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length == 1));
            // The cache file is read only after Alice has returned to the main menu and her
            // process has been disposed.
            alice.Send("disconnect");
            alice.WaitFor("back at the main menu");
        }

        string cache = Directory.GetFiles(Path.Combine(aliceConfig, "LanleRel.ProtectSpawnerFarms", "CompendiumCache")).Single();
        // Each cache line is tab-separated and starts with the spawner key, a 1 for protected and
        // the protector's name.
        Assert.Contains(File.ReadAllLines(cache), l => l.StartsWith("Spawner_GreydwarfNest@3.0,0.0,0.0\t1\tAlice\t"));
        using HostProcess again = Player(port, "Alice", aliceConfig);
        // Rejoining with the same folder loads the remembered spawner from the cache.
        again.WaitFor("Remembered 1 protected spawners on this server.");
        // From 500 m away the nest is not nearby, so its compendium entry must come from the
        // remembered list.
        again.Send("goto 500 0 500", "compendium");
        Assert.Contains(again.Command("topic Protected spawners"), l => l.StartsWith("[text] Greydwarf nest  -  "));
    }

    [Fact]
    public void TheServersSyncedSettingsGovernItsPlayers()
    {
        int port = FreePort();
        // The server's three synced values differ from Alice's own, so each check shows which file
        // wins.
        string serverConfig = ConfigWith("[1 - Protection]\nBoosted Health = 5000\nProtection Range = 5\nWho Can Change Protection = AdminsOnly\n");
        // Alice's local file asks for a different health and range and turns messages off.
        string aliceConfig = ConfigWith("[1 - Protection]\nBoosted Health = 777\nProtection Range = 100\n[3 - Display]\nShow Messages = Off\n");
        using HostProcess server = Server(port, serverConfig);
        using HostProcess alice = Player(port, "Alice", aliceConfig);
        using HostProcess boss = Player(port, "Boss");
        // Three configs arrive, one for each synced setting.
        alice.WaitFor("Received 3 configs from the server");

        Protect(alice, "1 0 0");
        // Under AdminsOnly Alice is refused, and this refusal appears even with Show Messages off,
        // which the final message check allows for.
        alice.WaitFor("[message Center] Only server admins can change spawner protection");
        // Boss stands ten metres from the nest at (1, 0, 0) and protects it.
        boss.Send("goto 1 0 10", "inventory open", "wait 0.5", "click Protect");
        server.WaitFor("Boss protected Spawner_GreydwarfNest@1.0,0.0,0.0.");
        // The server applies its own Boosted Health of 5000, not Alice's 777.
        Eventually(server, "objects", l => Has(l, "Spawner_GreydwarfNest at (1, 0, 0) health 5000 "));
        alice.Command("goto 1 0 10", 1);
        // At ten metres Alice shows no status, because the server's range of 5 overrides her local
        // 100.
        Assert.Empty(alice.Command("status"));

        string own = Path.Combine(aliceConfig, "LanleRel.ProtectSpawnerFarms.cfg");
        int mark = alice.Mark();
        // Lowering her own range still leaves no status, so a local edit does not replace the
        // synced value.
        File.WriteAllText(own, File.ReadAllText(own).Replace("Protection Range = 100", "Protection Range = 50"));
        alice.WaitFor("settings reloaded", mark);
        Assert.Empty(alice.Command("status", 1.5));

        string served = Path.Combine(serverConfig, "LanleRel.ProtectSpawnerFarms.cfg");
        // Raising the server's range to 15 puts Alice in range once the change reaches her.
        File.WriteAllText(served, File.ReadAllText(served).Replace("Protection Range = 5", "Protection Range = 15"));
        alice.WaitFor("Received 1 configs from the server");
        Assert.Contains(Eventually(alice, "status", l => l.Count > 0), l => l.Contains("\"Protected spawner nearby\""));
        // No other message appears in Alice's output, so her unsynced Show Messages Off still
        // applies locally.
        Assert.DoesNotContain(alice.Lines, l => l.StartsWith("[message") && !l.Contains("Only server admins"));

        alice.Send("disconnect");
        // On disconnect her three local values are restored.
        alice.WaitFor("Restored 3 local configs for ProtectSpawnerFarms");
    }

    [Fact]
    public void TheServerIgnoresSettingsChangesSentByPlayers()
    {
        int port = FreePort();
        using HostProcess server = Server(port, TempDir());
        using FakePeer player = FakePeer.Join(port, "Mallory", "2.1.1");
        // Waiting for the join ensures the fake player is connected before it sends anything.
        server.WaitFor("Mallory joined");

        // The routed package holds a count of one, followed by a section, a key and a value,
        // forming a settings change sent from the player's side.
        player.InvokeRouted("LanleRel.ProtectSpawnerFarms ConfigSync", FakePeer.Package(p =>
        {
            p.Write(1);
            p.Write("1 - Protection");
            p.Write("Boosted Health");
            p.Write("1");
        }));

        server.WaitFor($"[Warning:ProtectSpawnerFarms] Ignored a settings change sent by a player ({player.Uid}). Change LanleRel.ProtectSpawnerFarms.cfg on the server instead.");
    }
}
