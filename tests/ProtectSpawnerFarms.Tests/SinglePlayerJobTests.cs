/*
 * Runs a single-player world in the GameHost example, where Alice both hosts and plays, and checks
 * each player-facing job through its printed output. Short jobs use Run, which takes a list of
 * commands and returns everything printed, and then pick out one command's lines with After. Jobs
 * that edit settings while the game runs keep a HostProcess open and wait for the reload message
 * instead. ConfigWith seeds the settings file before start, and ProtectNest is the shared sequence
 * that spawns a nest at (3, 0, 0) and protects it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtectSpawnerFarms.Tests.Support;
using Xunit;
using static ProtectSpawnerFarms.Tests.Support.HostProcess;

namespace ProtectSpawnerFarms.Tests;

/// <summary>The jobs of a single-player world, run through examples/GameHost as the README runs it.</summary>
public class SinglePlayerJobTests
{
    /// <summary>
    /// No --connect or --port is passed, so the world is local and Alice is both host and player.
    /// </summary>
    private static string[] World(string config) => new[] { "--world", "Test", "--name", "Alice", "--config", config };

    private static string ConfigFile(string config) => Path.Combine(config, "LanleRel.ProtectSpawnerFarms.cfg");

    /// <summary>Starts with a settings file holding these lines, as a player would have edited it.</summary>
    private static string ConfigWith(string settings)
    {
        string config = TempDir();
        File.WriteAllText(ConfigFile(config), settings);
        return config;
    }

    /// <summary>
    /// The panel needs half a second after the inventory opens, and the final wait gives the
    /// protection time to take effect before the next command.
    /// </summary>
    private static readonly string[] ProtectNest =
    {
        "spawn Spawner_GreydwarfNest 3 0 0", "inventory open", "wait 0.5", "click Protect", "wait 0.6"
    };

    [Fact]
    public void StartWritesTheSettingsFileAndPatchesTheGame()
    {
        string config = TempDir();
        string output = Run(World(config), "spawn Spawner_GreydwarfNest 3 0 0", "spawn Rock 8 0 0", "objects");

        // The loader names the plugin and its version, and at least one game method is patched.
        Assert.Contains("[Info   :   BepInEx] Loading [ProtectSpawnerFarms 2.1.1]", output);
        Assert.Matches(@"\[host\] [1-9]\d* methods patched", output);
        string file = File.ReadAllText(ConfigFile(config));
        // The sections appear in order and hold ten settings in all: three synced with the server
        // and seven not.
        Assert.True(file.IndexOf("[1 - Protection]") < file.IndexOf("[2 - Controls]") && file.IndexOf("[2 - Controls]") < file.IndexOf("[3 - Display]"));
        Assert.Equal(10, file.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Equal(3, file.Split("[Synced with Server]").Length - 1);
        Assert.Equal(7, file.Split("[Not Synced with Server]").Length - 1);
        // Boosted Health defaults to 100000 within a range of 0 to 1000000, and the permission
        // setting defaults to Anyone.
        Assert.Contains("# Default value: 100000\n# Acceptable value range: From 0 to 1000000\nBoosted Health = 100000", file);
        Assert.Contains("# Acceptable values: Anyone, AdminsOnly, ProtectorOrAdmin\nWho Can Change Protection = Anyone", file);
        Assert.Contains("Shield Bubble Color = 338CFFFF", file);
        List<string> objects = After(output, "objects");
        // Without protection the nest has 100 health and a rock 50, the baselines the other tests
        // compare against.
        Assert.Contains(objects, l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100 "));
        Assert.Contains(objects, l => l.Contains("Rock at (8, 0, 0) health 50 "));
    }

    [Fact]
    public void EditedSettingsAreReloadedAndClampedToTheirRange()
    {
        string config = TempDir();
        using HostProcess host = HostProcess.Start(World(config));
        host.WaitFor("Alice spawned");
        string file = File.ReadAllText(ConfigFile(config));
        // 5000000 is above the range, so after the reload the next protection gives the clamped
        // maximum of 1000000.
        File.WriteAllText(ConfigFile(config), file.Replace("Boosted Health = 100000", "Boosted Health = 5000000"));

        host.WaitFor("[Info   :ProtectSpawnerFarms] LanleRel.ProtectSpawnerFarms.cfg changed, settings reloaded.");
        host.Send(ProtectNest);

        Assert.Contains(host.Command("objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 1000000 "));
    }

    [Fact]
    public void QuittingRemovesThePatchesAndTheWorldRunsWithoutThePlugin()
    {
        // A normal run leaves no method patched when it quits, and a world started with --no-mod
        // loads no plugin and keeps the nest at its base health.
        string output = Run(World(TempDir()), "spawn Rock 8 0 0");
        string without = Run(World(TempDir()).Append("--no-mod").ToArray(), "spawn Spawner_GreydwarfNest 3 0 0", "objects");

        Assert.EndsWith("[host] quit, 0 methods still patched", output);
        Assert.DoesNotContain("Loading [ProtectSpawnerFarms", without);
        Assert.Contains(After(without, "objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100 "));
    }

    [Fact]
    public void SpawnerPanelShowsWithinReachAndSlidesAway()
    {
        // Buttons are listed three times: 3 m from the nest, far from everything, and 2 m from a
        // rock placed far from the nest.
        string output = Run(World(TempDir()), "spawn Spawner_GreydwarfNest 3 0 0", "spawn Rock 200 0 200", "inventory open", "wait 0.5", "buttons",
            "goto 100 0 100", "wait 0.5", "buttons", "goto 200 0 198", "wait 0.5", "buttons");

        List<string> near = After(output, "buttons");
        // An unprotected nest shows its name and distance in both tooltips, and its Protect button
        // shows the cross.
        Assert.Contains("[button] Protect | label \"\" | tooltip \"Protect spawner\" \"Greydwarf nest, 3 m away\" | icon ProtectSpawnerFarms_Shield | cross shown", near);
        Assert.Contains("[button] Highlight | label \"\" | tooltip \"Highlight nearest spawner\" \"Greydwarf nest, 3 m away\" | icon ProtectSpawnerFarms_Eye | cross shown", near);
        // The rock does not bring up the panel, so the buttons appear only near a spawner.
        Assert.DoesNotContain(After(output, "buttons", 2), l => l.StartsWith("[button] Protect"));
        Assert.DoesNotContain(After(output, "buttons", 3), l => l.StartsWith("[button] Protect"));
    }

    [Fact]
    public void ProtectRaisesHealthAndUnprotectRestoresIt()
    {
        // A second click on Protect unprotects the same nest.
        string output = Run(World(TempDir()), ProtectNest.Concat(new[] { "objects", "buttons", "click Protect", "wait 0.6", "objects", "buttons" }).ToArray());

        Assert.Contains("[message Center] Greydwarf nest is now protected", output);
        Assert.Contains(After(output, "objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100000 "));
        // Once the nest is protected, the button offers to unprotect and hides the cross.
        Assert.Contains(After(output, "buttons"), l => l.Contains("tooltip \"Unprotect spawner\"") && l.EndsWith("cross hidden"));
        Assert.Contains("[message Center] Greydwarf nest is no longer protected", output);
        // Unprotecting puts health back to 100.
        Assert.Contains(After(output, "objects", 2), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100 "));
        Assert.Contains(After(output, "buttons", 2), l => l.Contains("tooltip \"Protect spawner\"") && l.EndsWith("cross shown"));
    }

    [Fact]
    public void ShowMessagesOffSilencesAndZeroBoostKeepsHealth()
    {
        // Boosted Health 0 leaves the nest at its base 100 health, and Show Messages Off drops
        // every message while the hover still names the protector.
        string config = ConfigWith("[1 - Protection]\nBoosted Health = 0\n[3 - Display]\nShow Messages = Off\n");
        string output = Run(World(config), ProtectNest.Append("objects").Append("hover").ToArray());

        Assert.DoesNotContain("[message", output);
        Assert.Contains(After(output, "objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 100 "));
        Assert.Contains("[hover] <color=#8fd3ff>Protected by Alice</color>", After(output, "hover"));
    }

    [Fact]
    public void HitsOnAProtectedSpawnerAreBlockedAndOthersBreak()
    {
        // The nest has 100 health, so two hits of 40 leave 20 and the third destroys it. A hit of
        // 100 breaks the rock, while a second nest, once protected, shows a 500 hit as Immune and
        // keeps 100000.
        string output = Run(World(TempDir()), "spawn Spawner_GreydwarfNest 3 0 0", "hit 40", "hit 40", "objects", "hit 40", "objects",
            "spawn Rock 2 0 2", "hit 100", "spawn Spawner_GreydwarfNest 4 0 0", "inventory open", "wait 0.5", "click Protect", "wait 0.3", "hit 500", "objects");

        Assert.Contains(After(output, "objects"), l => l.Contains("Spawner_GreydwarfNest at (3, 0, 0) health 20 "));
        Assert.Contains("[destroyed] Spawner_GreydwarfNest at (3, 0, 0)", After(output, "hit 40", 3));
        Assert.DoesNotContain(After(output, "objects", 2), l => l.Contains("Spawner_GreydwarfNest"));
        Assert.Contains("[destroyed] Rock at (2, 0, 2)", After(output, "hit 100"));
        Assert.Contains("[damage text] Immune at (4, 1, 0)", After(output, "hit 500"));
        Assert.Contains(After(output, "objects", 3), l => l.Contains("Spawner_GreydwarfNest at (4, 0, 0) health 100000 "));
    }

    [Fact]
    public void HoverTextNamesTheProtector()
    {
        string output = Run(World(TempDir()), ProtectNest.Append("hover").Append("click Protect").Append("wait 0.3").Append("hover").ToArray());

        // While the nest is protected, hovering adds a coloured line naming the protector; after
        // unprotecting only the name remains.
        Assert.Equal(new[] { "[hover] Greydwarf nest", "[hover] <color=#8fd3ff>Protected by Alice</color>" }, After(output, "hover"));
        Assert.Equal(new[] { "[hover] Greydwarf nest" }, After(output, "hover", 2));
    }

    [Fact]
    public void ShieldBubbleSpinsFollowsItsSettingsAndGoesWithProtection()
    {
        string config = TempDir();
        using HostProcess host = HostProcess.Start(World(config));
        host.Send(ProtectNest);
        List<string> first = host.Command("tree");
        List<string> later = host.Command("tree", 1);
        File.WriteAllText(ConfigFile(config), File.ReadAllText(ConfigFile(config)).Replace("Shield Bubble Color = 338CFFFF", "Shield Bubble Color = FF0000FF"));
        host.WaitFor("settings reloaded");
        List<string> recoloured = host.Command("tree", 1);
        host.Send("click Protect");
        List<string> unprotected = host.Command("tree", 1);

        // The bubble object is active at scale 1.36 and holds a spinning Sphere whose material
        // takes the configured colour with alpha 0.100.
        Assert.Contains(first, l => l.Contains("ProtectSpawnerFarms_Bubble [active] () scale (1.36, 1.36, 1.36)"));
        string sphere = first.Single(l => l.Contains("Sphere"));
        Assert.Contains("BubbleSpin", sphere);
        Assert.Contains("material ProtectSpawnerFarms_BubbleMaterial RGBA(0.200, 0.550, 1.000, 0.100)", sphere);
        // The Y rotation read a second later is larger, so the bubble turns.
        Assert.True(Angle(later.Single(l => l.Contains("Sphere"))) > Angle(sphere));
        // After the reload the new colour reaches the sphere while alpha stays 0.100, and
        // unprotecting removes the bubble.
        Assert.Contains(recoloured, l => l.Contains("Sphere") && l.Contains("RGBA(1.000, 0.000, 0.000, 0.100)"));
        Assert.DoesNotContain(unprotected, l => l.Contains("ProtectSpawnerFarms_Bubble"));
    }

    /// <summary>
    /// Reads the Y angle from a tree line with the invariant culture, so the decimal point parses
    /// the same on every locale.
    /// </summary>
    private static float Angle(string treeLine) =>
        float.Parse(System.Text.RegularExpressions.Regex.Match(treeLine, @"rotation \(0, ([\d.]+), 0\)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void ShowShieldBubbleOffDrawsNone()
    {
        // With Show Shield Bubble off, no bubble object is made.
        string output = Run(World(ConfigWith("[3 - Display]\nShow Shield Bubble = Off\n")), ProtectNest.Append("tree").ToArray());

        Assert.DoesNotContain(After(output, "tree"), l => l.Contains("ProtectSpawnerFarms_Bubble"));
    }

    [Fact]
    public void ProtectingStatusShowsNearAProtectedSpawner()
    {
        string output = Run(World(TempDir()), ProtectNest.Concat(new[] { "status", "goto 100 0 100", "wait 1", "status" }).ToArray());
        string hidden = Run(World(ConfigWith("[3 - Display]\nShow Protecting Status = Off\n")), ProtectNest.Append("status").ToArray());

        // A world's host protects its spawners itself, so it shows the server's wording.
        Assert.Equal(new[]
        {
            "[status] SE_ProtectSpawnerFarms_ServerProtected | \"Protected spawner nearby\" | \"The server keeps this spawner safe from all damage.\" | icon ProtectSpawnerFarms_ServerProtected 64x64"
        }, After(output, "status"));
        // Moving 100 m away clears the status, and Show Protecting Status Off never shows it.
        Assert.Empty(After(output, "status", 2));
        Assert.Empty(After(hidden, "status"));
    }

    [Fact]
    public void HighlightPaintsTheNearestSpawnerUntilStopped()
    {
        using HostProcess host = HostProcess.Start(World(TempDir()));
        // Each later step uses Command, so its output is captured on its own.
        host.Send("spawn Spawner_GreydwarfNest 3 0 0", "inventory open", "wait 0.5");
        List<string> click = host.Command("click Highlight");
        List<string> status = host.Command("status");
        List<string> camera = host.Command("camera");
        List<string> stop = host.Command("click Highlight");
        List<string> cleared = host.Command("camera");
        host.Command("click Highlight");
        List<string> away = host.Command("goto 100 0 100", 0.5);

        Assert.Contains("[message Center] Highlighting the nearest spawner", click);
        Assert.Contains(status, l => l.Contains("\"Highlighting spawner\"") && l.EndsWith("icon ProtectSpawnerFarms_Highlighting 64x64"));
        // Highlighting adds one draw of the nest to a camera command buffer that runs after
        // forward alpha.
        Assert.Contains("[camera] AfterForwardAlpha buffer \"ProtectSpawnerFarms Highlight\" with 1 draws", camera);
        var colour = System.Text.RegularExpressions.Regex.Match(camera.Single(l => l.StartsWith("[draw]")),
            @"\[draw\] Spawner_GreydwarfNest\(Clone\) submesh 0 colour RGBA\(1\.000, 0\.750, 0\.200, ([\d.]+)\)");
        Assert.True(colour.Success);
        // Only the colour's alpha is checked, and against a range rather than an exact value.
        Assert.InRange(float.Parse(colour.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0.55f, 0.95f);
        Assert.Contains("[message Center] Stopped highlighting spawners", stop);
        // Stopping empties the buffer. Turning highlighting on again and walking 100 m away stops
        // it with the same message.
        Assert.Contains("[camera] AfterForwardAlpha buffer \"ProtectSpawnerFarms Highlight\" with 0 draws", cleared);
        Assert.Contains("[message Center] Stopped highlighting spawners", away);
    }

    [Fact]
    public void CompendiumListsProtectedSpawnersWithMapButtons()
    {
        // The first topic visit comes before any protection and shows the empty page. The bone
        // pile is protected from 2 m away, and the hit of 10 back at the origin strikes the nest
        // and fills its last-blocked line.
        string output = Run(World(TempDir()), "compendium", "topic Protected spawners",
            "spawn Spawner_GreydwarfNest 3 0 0", "spawn BonePileSpawner 20 0 5", "inventory open", "wait 0.5", "click Protect", "goto 18 0 5", "wait 0.6",
            "click Protect", "goto 0 0 0", "hit 10", "wait 0.6", "compendium", "topic Protected spawners", "wait 0.3", "buttons",
            "click Show on map (20, 5)", "wait 0.3", "buttons", "map", "compendium", "topic Welcome", "wait 0.3", "buttons");

        Assert.Equal(new[] { "[topic] Welcome", "[topic] Protected spawners", "[topic] Crafting", "[topic] Building" }, After(output, "compendium"));
        Assert.Contains("[text] No protected spawners found yet. Open your inventory next to a spawner and click the shield.", After(output, "topic Protected spawners"));
        List<string> page = After(output, "topic Protected spawners", 2);
        Assert.Contains("[text] 2 protected, nearest first.", page);
        // From the origin the nest is 3 m away and the bone pile at (20, 5) about 20.6 m, shown as
        // 21 m, so the nest is listed first.
        int nest = page.IndexOf("[text] Greydwarf nest  -  3 m away"), bones = page.FindIndex(l => l.StartsWith("[text] Bone pile  -  21 m away"));
        Assert.True(nest > 0 && bones > nest, string.Join("\n", page));
        // The three lines under the nest say who protected it, who last guarded it and when it
        // last blocked a hit.
        Assert.Equal(new[] { "[text] Protected by Alice just now", "[text] Last guarded just now by Alice", "[text] Last blocked a hit just now" },
            page.Skip(nest + 1).Take(3));
        List<string> buttons = After(output, "buttons");
        // Each entry has a map button labelled with its x and z coordinates.
        Assert.Contains("[button] ProtectSpawnerFarms_ShowOnMap | label \"Show on map (3, 0)\"", buttons);
        Assert.Contains("[button] ProtectSpawnerFarms_ShowOnMap | label \"Show on map (20, 5)\"", buttons);
        // Clicking adds a pin at the spawner's position; afterwards no buttons are listed, and the
        // map shows just that pin.
        Assert.Contains("[map pin] Icon3 \"Bone pile\" at (20, 0, 5)", After(output, "click Show on map (20, 5)"));
        Assert.Empty(After(output, "buttons", 2));
        Assert.Equal(new[] { "[pin] Icon3 \"Bone pile\" at (20, 0, 5)" }, After(output, "map"));
        // Other topics carry no map buttons.
        Assert.DoesNotContain(After(output, "buttons", 3), l => l.Contains("ShowOnMap"));
    }
}
