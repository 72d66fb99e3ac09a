/*
 * Tests the plugin's protection rules, branches and failure paths against a game world running
 * inside the test process, with every test sharing one InProcessGame fixture through the xUnit
 * collection. Each test starts a world or joins a fake server, spawns prefabs by name, and drives
 * plugin entry points directly or through fake network peers. It then asserts on ZDO values, log
 * output and plugin state. Dispose leaves the world after every test, and a test that changes
 * shared config or switches a feature off restores it in a finally block, because later tests
 * depend on the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LanleRel.ProtectSpawnerFarms;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using LanleRel.ProtectSpawnerFarms.Settings;
using ProtectSpawnerFarms.Tests.Support;
using ServerSync;
using UnityEngine;
using Xunit;
using static ProtectSpawnerFarms.Tests.Support.InProcessGame;

namespace ProtectSpawnerFarms.Tests;

/// <summary>The rules, branches and error paths the jobs rest on, in a world of this test process.</summary>
[Collection("in-process game")]
public sealed class BranchTests : IDisposable
{
    private readonly InProcessGame m_game;

    public BranchTests(InProcessGame game) => m_game = game;

    /// <summary>
    /// Leaving after every test, including a failed one, lets the next test call StartWorld on a
    /// clean session; LeavingClearsTheSessionForTheNextWorld checks that this reset really happens.
    /// </summary>
    public void Dispose() => m_game.Leave();

    /// <summary>
    /// Fails the test unless the spawned object's Destructible is registered as a spawner, so a
    /// prefab the registry ignores cannot slip through.
    /// </summary>
    private static SpawnerRegistry.Spawner Spawner(GameObject spawned)
    {
        Assert.True(SpawnerRegistry.TryGet(spawned.GetComponent<Destructible>(), out SpawnerRegistry.Spawner spawner));
        return spawner;
    }

    /// <summary>
    /// Toggles exactly once and asserts the result is protected, so a spawner that already starts
    /// out protected would fail here instead of being switched off.
    /// </summary>
    private static SpawnerRegistry.Spawner Protected(string prefab, Vector3 position)
    {
        SpawnerRegistry.Spawner spawner = Spawner(Spawn(prefab, position));
        SpawnerProtection.Toggle(spawner);
        Assert.True(SpawnerData.IsProtected(spawner.View.GetZDO()));
        return spawner;
    }

    /// <summary>Switches a feature back on that a test switched off through PatchGuard.</summary>
    private static void Enable(string feature) =>
        ((HashSet<string>)typeof(PatchGuard).GetField("Disabled", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Remove(feature);

    /// <summary>
    /// The default of -1 separates a ZDO with no stored health from one whose health is 0.
    /// </summary>
    private static float Health(ZDO zdo) => zdo.GetFloat(ZDOVars.s_health, -1f);

    [Fact]
    public void RaiseHealthOnlyRaisesAndRestoreHealthOnlyLowersToTheDefault()
    {
        m_game.StartWorld();
        ZDO nest = Spawn("Spawner_GreydwarfNest", new Vector3(50f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        ZDO rock = Spawn("Rock", new Vector3(52f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        try
        {
            // RaiseHealth sets health to the boost (5000) only when health is below it; 6000 stays
            // 6000, and with the boost at 0 a health of 40 stays 40.
            PluginConfig.BoostedHealth.Value = 5000f;
            SpawnerProtection.RaiseHealth(nest);
            Assert.Equal(5000f, Health(nest));
            nest.Set(ZDOVars.s_health, 6000f);
            SpawnerProtection.RaiseHealth(nest);
            Assert.Equal(6000f, Health(nest));
            PluginConfig.BoostedHealth.Value = 0f;
            nest.Set(ZDOVars.s_health, 40f);
            SpawnerProtection.RaiseHealth(nest);
            Assert.Equal(40f, Health(nest));

            // RestoreHealth leaves 40 alone and lowers 6000 to the nest's default of 100, so it
            // only ever lowers health.
            SpawnerProtection.RestoreHealth(nest);
            Assert.Equal(40f, Health(nest));
            nest.Set(ZDOVars.s_health, 6000f);
            SpawnerProtection.RestoreHealth(nest);
            Assert.Equal(100f, Health(nest));
            // A rock is not a spawner, so its 6000 is untouched.
            rock.Set(ZDOVars.s_health, 6000f);
            SpawnerProtection.RestoreHealth(rock);
            Assert.Equal(6000f, Health(rock));
        }
        finally
        {
            // Other tests expect protected spawners to sit at 100000, so the default boost must
            // come back even if an assert fails.
            PluginConfig.BoostedHealth.Value = 100000f;
        }
    }

    [Fact]
    public void ClosestSpawnerMustBeWithinReachAndRocksNeverCount()
    {
        m_game.StartWorld();
        // The rock at 0.5 is nearest to the origin, but it is skipped because only spawners count.
        Spawn("Rock", new Vector3(0.5f, 0f, 0f));
        Spawn("Spawner_GreydwarfNest", new Vector3(5f, 0f, 0f));
        Spawn("BonePileSpawner", new Vector3(8f, 0f, 0f));

        // Keys are the prefab name and the position to one decimal; from (9,0,0) the bone pile at
        // distance 1 beats the nest at distance 4.
        Assert.Equal("Spawner_GreydwarfNest@5.0,0.0,0.0", SpawnerRegistry.Closest(Vector3.zero, 20f).Key);
        Assert.Equal("BonePileSpawner@8.0,0.0,0.0", SpawnerRegistry.Closest(new Vector3(9f, 0f, 0f), 20f).Key);
        // The nest is 5 away, so a reach of 4.9 finds nothing and gives null.
        Assert.Null(SpawnerRegistry.Closest(Vector3.zero, 4.9f));
    }

    [Fact]
    public void AHitReachingANonOwnerPassesThroughAndTheOwnerBlocksIt()
    {
        m_game.StartWorld();
        SpawnerRegistry.Spawner spawner = Protected("Spawner_GreydwarfNest", new Vector3(60f, 0f, 0f));
        ZDO zdo = spawner.View.GetZDO();
        var hit = new HitData { m_damage = 500f, m_point = spawner.Position };
        // Only output written after this mark is inspected, so earlier log lines cannot satisfy or
        // break the asserts.
        int mark = m_game.Output.Length;

        // While another peer owns the ZDO, the hit is passed through: no Immune text appears and
        // LastBlocked stays 0.
        zdo.SetOwner(424242L);
        spawner.Destructible.RPC_Damage(0L, hit);
        Assert.DoesNotContain("Immune", m_game.Output.Substring(mark));
        Assert.Equal(0L, SpawnerData.Read(zdo, spawner.Key).LastBlocked);

        // Once this session owns the ZDO, the hit is blocked. It shows the damage text, records a
        // block time, and leaves the boosted 100000 health intact.
        zdo.SetOwner(ZDOMan.GetSessionID());
        spawner.Destructible.RPC_Damage(0L, hit);
        Assert.Contains("[damage text] Immune at (60, 0, 0)", m_game.Output.Substring(mark));
        Assert.NotEqual(0L, SpawnerData.Read(zdo, spawner.Key).LastBlocked);
        Assert.Equal(100000f, Health(zdo));
    }

    [Fact]
    public void AfterAnErrorDamageProtectionIsOffAndHitsLand()
    {
        m_game.StartWorld();
        SpawnerRegistry.Spawner spawner = Protected("Spawner_GreydwarfNest", new Vector3(62f, 0f, 0f));
        try
        {
            // Fail switches the damage feature off and logs the error, so the next hit lands in
            // full: 100000 minus 30 is 99970.
            PatchGuard.Fail("Spawner damage protection", new InvalidOperationException("broken on purpose"));
            spawner.Destructible.Damage(new HitData { m_damage = 30f, m_point = spawner.Position });

            Assert.Contains("[Error  :ProtectSpawnerFarms] Spawner damage protection disabled after an unexpected error.", m_game.Output);
            Assert.Equal(99970f, Health(spawner.View.GetZDO()));
        }
        finally
        {
            // The disabled set outlives this test in the shared process, so the feature must be
            // re-enabled for later tests.
            Enable("Spawner damage protection");
        }
    }

    [Fact]
    public void TheBubbleWrapsTheFootprintWithinItsLimits()
    {
        m_game.StartWorld();
        SpawnerRegistry.Spawner bones = Protected("BonePileSpawner", new Vector3(70f, 0f, 0f));
        GameObject huge = Spawn("Spawner_GreydwarfNest", new Vector3(90f, 0f, 0f));
        // The nest is scaled tenfold before it is protected, to check that the bubble's size is
        // clamped.
        huge.transform.localScale = Vector3.one * 10f;
        SpawnerProtection.Toggle(Spawner(huge));
        // Frames lets the plugin create and size the bubbles, which does not happen within the
        // toggle call itself.
        Frames(20);

        Transform Bubble(Transform spawner) => spawner.Cast<Transform>().Single(t => t.name == "ProtectSpawnerFarms_Bubble");
        void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{actual} is not {expected}");
        Near(new Vector3(1.6f, 1.6f, 1.6f), Bubble(bones.Destructible.transform).localScale);
        // A local scale of 0.96 under a parent scaled 10 is a world size of 9.6, not ten times the
        // bubble's normal size.
        Near(new Vector3(0.96f, 0.96f, 0.96f), Bubble(huge.transform).localScale);
        // The bubble sits 9 above the nest's origin in world space, which is 0.9 in the nest's
        // local units.
        Near(new Vector3(90f, 9f, 0f), Bubble(huge.transform).position);
    }

    [Fact]
    public void OnlyTheEffectOfTheCurrentModeShows()
    {
        m_game.StartWorld();
        Player player = Player.m_localPlayer;
        List<string> Effects() => player.GetSEMan().GetStatusEffects().Select(e => e.name).ToList();

        // With the first flag on, the second flag chooses which of the two effects shows; with the
        // first flag off, neither shows, whatever the second is.
        ProtectingStatus.Set(player, true, false);
        Assert.Equal(new[] { "SE_ProtectSpawnerFarms_Protecting" }, Effects());
        ProtectingStatus.Set(player, true, true);
        Assert.Equal(new[] { "SE_ProtectSpawnerFarms_ServerProtected" }, Effects());
        ProtectingStatus.Set(player, false, true);
        Assert.Empty(Effects());
    }

    [Fact]
    public void TheCompendiumCacheKeepsOnlyProtectedRecordsThatParse()
    {
        string file = Path.Combine(HostProcess.TempDir(), "cache.txt");
        // Only the last line parses and has 1 in its second field; the comment, the line that is
        // not a record, and the record with 0 are all dropped.
        File.WriteAllLines(file, new[]
        {
            "# a comment", "not a record", "Nest@1.0,0.0,2.0\t0\tAlice\t1\t2\t\t0\t0", "Nest@3.0,0.0,4.0\t1\tAlice\t1\t2\t\t0\t0"
        });

        Assert.Equal(new[] { "Nest@3.0,0.0,4.0" }, CompendiumCache.Load(file).Select(r => r.Key));
    }

    [Fact]
    public void MapButtonsGoOnlyOnTheCompendiumsOwnLinks()
    {
        m_game.StartWorld();
        Protected("Spawner_GreydwarfNest", new Vector3(3f, 0f, 0f));
        TextsDialog dialog = InventoryGui.instance.m_textsDialog;
        InventoryGui.instance.Show();
        dialog.Setup(Player.m_localPlayer);
        dialog.ShowText(dialog.m_texts.Single(t => t.m_topic == "Protected spawners"));
        // These three links have a foreign id, a psf id with no matching spawner, and a psf id
        // that is not a number, so none should get a button.
        dialog.m_textArea.text += "<link=\"other\">Other</link> <link=\"psf:5\">Stale</link> <link=\"psf:x\">Bad</link>";
        // Two frames let the dialog lay out the text and place its buttons.
        Frames(2);

        List<Transform> buttons = dialog.m_textArea.transform.Cast<Transform>().Where(t => t.name == "ProtectSpawnerFarms_ShowOnMap").ToList();
        // Exactly one button remains, for the real protected spawner's own link, and it is active.
        Assert.Single(buttons);
        Assert.True(buttons[0].gameObject.activeSelf);
    }

    [Fact]
    public void LeavingClearsTheSessionForTheNextWorld()
    {
        m_game.StartWorld();
        Protected("Spawner_GreydwarfNest", new Vector3(3f, 0f, 0f));
        SpawnerHighlight.Toggle();
        Frames(20);
        Assert.NotEmpty(ProtectedSpawners.All);
        Assert.True(SpawnerHighlight.IsEnabled);

        // Leaving must empty the protected list and the spawner registry and turn the highlight
        // off; otherwise the next world would show stale entries.
        m_game.Leave();
        Assert.Empty(ProtectedSpawners.All);
        Assert.Empty(SpawnerRegistry.All);
        Assert.False(SpawnerHighlight.IsEnabled);

        // After a restart, nothing from the old world comes back, even after 20 frames.
        m_game.StartWorld();
        Frames(20);
        Assert.Empty(ProtectedSpawners.All);
        Assert.Contains("No protected spawners found yet.", Compendium.BuildText());
    }

    /// <summary>
    /// Builds a routed destroy request from peer 7 whose parameters hold one nested package: a
    /// count, then the ids.
    /// </summary>
    private static ZRoutedRpc.RoutedRPCData Destroy(params ZDOID[] ids)
    {
        var list = new ZPackage();
        list.Write(ids.Length);
        foreach (ZDOID id in ids) list.Write(id);
        var data = new ZRoutedRpc.RoutedRPCData { m_methodHash = ServerGuard.DestroyMethod, m_senderPeerID = 7L, m_targetZDO = ZDOID.None };
        data.m_parameters.Write(list);
        // The read position is rewound so that the filter reads the request from the start.
        data.m_parameters.SetPos(0);
        return data;
    }

    private static List<ZDOID> Ids(ZRoutedRpc.RoutedRPCData data)
    {
        ZPackage list = data.m_parameters.ReadPackage();
        // Reading the nested list moves the position, so it is rewound to keep the request
        // readable for later calls.
        data.m_parameters.SetPos(0);
        return Enumerable.Range(0, list.ReadInt()).Select(_ => list.ReadZDOID()).ToList();
    }

    [Fact]
    public void DestroyRequestsLoseOnlyTheirProtectedSpawners()
    {
        m_game.StartWorld();
        ZDO first = Protected("Spawner_GreydwarfNest", new Vector3(20f, 0f, 0f)).View.GetZDO();
        ZDO second = Protected("BonePileSpawner", new Vector3(24f, 0f, 0f)).View.GetZDO();
        ZDO rock = Spawn("Rock", new Vector3(22f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();

        // With no protected id, the filter passes the request and keeps the very same parameter
        // package, rather than a rewritten copy.
        ZRoutedRpc.RoutedRPCData unprotected = Destroy(rock.m_uid);
        ZPackage untouched = unprotected.m_parameters;
        Assert.True(ServerGuard.FilterDestroy(unprotected));
        Assert.Same(untouched, unprotected.m_parameters);

        // When every id is protected, the request is refused outright, the lowered health is
        // raised back to 100000, and the refusal is logged with the count and the sender.
        first.Set(ZDOVars.s_health, 10f);
        Assert.False(ServerGuard.FilterDestroy(Destroy(first.m_uid, second.m_uid)));
        Assert.Equal(100000f, Health(first));
        Assert.Contains("Refused to destroy 2 protected spawner(s), from player 7.", m_game.Output);

        // In a mixed request only the protected id is removed, and the rest is let through.
        ZRoutedRpc.RoutedRPCData mixed = Destroy(first.m_uid, rock.m_uid);
        Assert.True(ServerGuard.FilterDestroy(mixed));
        Assert.Equal(new[] { rock.m_uid }, Ids(mixed));

        ZRoutedRpc.RoutedRPCData other = Destroy(first.m_uid);
        // A request for any other method is not filtered, even when it names a protected spawner.
        other.m_methodHash = "RPC_Damage".GetStableHashCode();
        Assert.True(ServerGuard.FilterDestroy(other));
        Assert.Equal(new[] { first.m_uid }, Ids(other));
    }

    [Fact]
    public void AMalformedDestroyRequestIsLetThroughAndTheGuardSwitchesOff()
    {
        m_game.StartWorld();
        ZDO nest = Protected("Spawner_GreydwarfNest", new Vector3(30f, 0f, 0f)).View.GetZDO();
        ZRoutedRpc.RoutedRPCData data = Destroy(nest.m_uid);
        // The package claims 3 ids but holds only 1, so reading it runs past its end.
        var truncated = new ZPackage();
        truncated.Write(3);
        truncated.Write(nest.m_uid);
        data.m_parameters = new ZPackage();
        data.m_parameters.Write(truncated);
        data.m_parameters.SetPos(0);
        try
        {
            Assert.True(ServerGuard.FilterDestroy(data));
            // The malformed request is let through with its position back at 0, so the game can
            // still read it.
            Assert.Equal(0, data.m_parameters.GetPos());
            Assert.Contains("Server protection disabled after an unexpected error.", m_game.Output);
            // With the guard now switched off, even a well-formed request for a protected nest
            // passes.
            Assert.True(ServerGuard.FilterDestroy(Destroy(nest.m_uid)));
        }
        finally
        {
            Enable("Server protection");
        }
    }

    /// <summary>
    /// Name of the routed message that carries the protected list; at 730 it is matched by its
    /// stable hash.
    /// </summary>
    private const string ProtectedList = "ProtectSpawnerFarms_ProtectedList";

    [Fact]
    public void OnlyValidatedPeersGetAnswersAndRequestsThatChangeNothingGetNone()
    {
        // The stranger joins with no version and the player with a matching one; only the player
        // is treated as validated.
        int port = HostProcess.FreePort();
        m_game.StartWorld(port);
        ZDO nest = Spawn("Spawner_GreydwarfNest", new Vector3(40f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        using FakePeer stranger = FakePeer.Join(port, "Eve", null);
        using FakePeer player = FakePeer.Join(port, "Alice", "2.1.1");
        Assert.True(RunUntil(() => stranger.ServerUid != 0L && player.ServerUid != 0L));

        // The stranger's list request and protect request must both be ignored.
        stranger.InvokeRouted("ProtectSpawnerFarms_RequestList", new ZPackage());
        stranger.InvokeRouted("ProtectSpawnerFarms_SetProtected", FakePeer.Package(p => { p.Write(nest.m_uid); p.Write(true); }));
        // Unprotecting a nest that is not protected changes nothing, so it must send no list to
        // anyone.
        player.InvokeRouted("ProtectSpawnerFarms_SetProtected", FakePeer.Package(p => { p.Write(nest.m_uid); p.Write(false); }));
        player.InvokeRouted("ProtectSpawnerFarms_RequestList", new ZPackage());
        Assert.True(RunUntil(() => player.Got(ProtectedList)));
        // Waiting half a second gives late replies a chance to arrive before asserting that none
        // came.
        RunUntil(() => false, 0.5);
        Assert.False(stranger.Got(ProtectedList));
        Assert.False(SpawnerData.IsProtected(nest));
        // Exactly one list reached the player, the answer to its own request.
        Assert.Single(player.Received, r => r == "routed " + ProtectedList.GetStableHashCode());

        // Protecting records the joining peer's account name as the one who protected the nest.
        player.InvokeRouted("ProtectSpawnerFarms_SetProtected", FakePeer.Package(p => { p.Write(nest.m_uid); p.Write(true); }));
        Assert.True(RunUntil(() => SpawnerData.IsProtected(nest)));
        Assert.Equal("Alice", SpawnerData.ProtectedById(nest));
    }

    [Fact]
    public void AdminsAreKnownByTheirAccountNameNotTheNameTheySend()
    {
        int port = HostProcess.FreePort();
        m_game.StartWorld(port, "Boss");
        ZDO nest = Spawn("Spawner_GreydwarfNest", new Vector3(44f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        // With admins only, the host's admin account decides, and the player name a peer sends is
        // ignored.
        PluginConfig.WhoCanChange.Value = ProtectionPermission.AdminsOnly;
        try
        {
            using FakePeer pretender = FakePeer.Join(port, "Eve", "2.1.1", playerName: "Boss");
            using FakePeer boss = FakePeer.Join(port, "Boss", "2.1.1", playerName: "Someone");
            Assert.True(RunUntil(() => pretender.ServerUid != 0L && boss.ServerUid != 0L));

            // This peer sends the admin's name as its player name but has another account, so it
            // is refused and the nest stays unprotected.
            pretender.InvokeRouted("ProtectSpawnerFarms_SetProtected", FakePeer.Package(p => { p.Write(nest.m_uid); p.Write(true); }));
            Assert.True(RunUntil(() => pretender.Got("ProtectSpawnerFarms_Refused")));
            Assert.False(SpawnerData.IsProtected(nest));

            // The real admin account is accepted, even while sending a different player name.
            boss.InvokeRouted("ProtectSpawnerFarms_SetProtected", FakePeer.Package(p => { p.Write(nest.m_uid); p.Write(true); }));
            Assert.True(RunUntil(() => SpawnerData.IsProtected(nest)));
        }
        finally
        {
            // Other tests assume anyone may change protection.
            PluginConfig.WhoCanChange.Value = ProtectionPermission.Anyone;
        }
    }

    [Fact]
    public void AClientTakesTheServersListAndSettingsLockedWhileOthersStayAsTheyAre()
    {
        // A second, unrelated ConfigSync is used to show that the server's lock does not spread to
        // it.
        var other = new ConfigSync("Another plugin") { IsLocked = false };
        using var listener = FakePeer.Listen(out int port);
        // The fake server must already be listening when the game joins, so it is started on
        // another task before Join.
        Task<FakePeer> serving = Task.Run(() => FakePeer.Serve(listener, "2.1.1"));
        m_game.Join(port);
        using FakePeer server = serving.Result;
        Assert.True(RunUntil(() => Player.m_localPlayer && server.ClientUid != 0L));
        try
        {
            // Of the two list entries, only the well-formed record should be kept.
            server.InvokeRouted(ProtectedList, FakePeer.Package(p =>
            {
                p.Write(0);
                p.Write(2);
                p.Write("not a record");
                p.Write("Spawner_GreydwarfNest@3.0,0.0,0.0\t1\tAlice\tAlice\t1\t\t0\t0");
            }), server.ClientUid);
            // The config message sets one entry, Boosted Health in section 1 - Protection, to
            // 5000.
            server.InvokeRouted("LanleRel.ProtectSpawnerFarms ConfigSync", FakePeer.Package(p =>
            {
                p.Write(1);
                p.Write("1 - Protection");
                p.Write("Boosted Health");
                p.Write("5000");
            }), server.ClientUid);
            Assert.True(RunUntil(() => ProtectedSpawners.ListReceived && PluginConfig.BoostedHealth.Value == 5000f));

            Assert.Equal(new[] { "Spawner_GreydwarfNest@3.0,0.0,0.0" }, ProtectedSpawners.All.Select(r => r.Key));
            // While connected, the client cannot unlock the server's settings or change a locked
            // value; the local 777 is held back.
            Plugin.ServerConfigSync.IsLocked = false;
            Assert.True(Plugin.ServerConfigSync.IsLocked);
            Assert.False(other.IsLocked);
            PluginConfig.BoostedHealth.Value = 777f;
            Assert.Equal(5000f, PluginConfig.BoostedHealth.Value);

            // After leaving, the lock is released and the locally set 777 takes effect.
            m_game.Leave();
            Assert.Equal(777f, PluginConfig.BoostedHealth.Value);
            Assert.False(Plugin.ServerConfigSync.IsLocked);
        }
        finally
        {
            // The lock and the boost are restored for later tests, even if an assert failed.
            Plugin.ServerConfigSync.IsLocked = true;
            PluginConfig.BoostedHealth.Value = 100000f;
        }
    }
}
