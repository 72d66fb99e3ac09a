/*
 * Unit tests for the plugin's pure helpers, run without a game: spawner keys and their parsing,
 * the record list and its tab-separated line format, name cleaning, permission verdicts, relative
 * time text and alpha compositing for icons. Each test calls a static helper or a fresh
 * SpawnerRecords directly and compares exact values, so any change to rounding, field order or
 * wording shows up here.
 */
using System;
using LanleRel.ProtectSpawnerFarms.Domain;
using UnityEngine;
using Xunit;

namespace ProtectSpawnerFarms.Tests;

/// <summary>The rules the jobs rest on that need no running game.</summary>
public class RuleTests
{
    [Fact]
    public void SpawnerKeyRoundsHalfAwayFromZeroAndDropsNegativeZero()
    {
        // 2.25 and -2.25 round away from zero to 2.3 and -2.3, and -0.04 rounds to a negative zero
        // that is written as 0.0, each to one decimal place.
        Assert.Equal("Spawner_GreydwarfNest@2.3,-2.3,0.0", SpawnerKey.For("Spawner_GreydwarfNest", 2.25f, -2.25f, -0.04f));
        // TryParse splits the prefab name from the three comma-separated coordinates after the @.
        Assert.True(SpawnerKey.TryParse("BonePileSpawner@20.0,0.0,5.5", out string prefab, out float x, out float y, out float z));
        Assert.Equal(("BonePileSpawner", 20f, 0f, 5.5f), (prefab, x, y, z));
    }

    [Theory]
    [InlineData("Nest")]
    [InlineData("Nest@1,2")]
    [InlineData("Nest@1,b,3")]
    public void SpawnerKeyRejectsBadKeys(string key)
    {
        // The keys lack an @, have only two coordinates, or have a non-numeric one.
        // SpawnerRecords.Set also refuses a record with such a key.
        Assert.False(SpawnerKey.TryParse(key, out _, out _, out _, out _));
        Assert.False(new SpawnerRecords().Set(new SpawnerRecord(key)));
    }

    [Fact]
    public void SpawnerRecordsSetReportsOnlyChanges()
    {
        var records = new SpawnerRecords();
        var record = new SpawnerRecord("Nest@1.0,0.0,2.0") { ProtectedBy = "Alice", ProtectedAt = 5 };

        // Set returns true only when the stored state changes: a new record, a different protector
        // or a removal.
        Assert.True(records.Set(record));
        // A record rebuilt through Format and Parse equals the stored one, so setting it changes
        // nothing.
        Assert.False(records.Set(SpawnerRecords.Parse(SpawnerRecords.Format(record))));
        Assert.True(records.Set(new SpawnerRecord(record.Key) { ProtectedBy = "Bob" }));
        // Setting IsProtected to false removes the key and leaves Count at zero; removing it again
        // reports no change.
        Assert.True(records.Set(new SpawnerRecord(record.Key) { IsProtected = false }));
        Assert.Equal(0, records.Count);
        Assert.False(records.Set(new SpawnerRecord(record.Key) { IsProtected = false }));
    }

    [Fact]
    public void SpawnerRecordsFormatAndParseRoundTrip()
    {
        var record = new SpawnerRecord("Nest@-3.5,0.0,12.0")
        {
            ProtectedBy = "Alice", ProtectedById = "1234", ProtectedAt = 638000000000000000, GuardedBy = "Bob", LastGuarded = 7, LastBlocked = 9
        };

        // The line break added after the formatted text must not change the parsed record.
        SpawnerRecord parsed = SpawnerRecords.Parse(SpawnerRecords.Format(record) + "\r\n");

        Assert.True(parsed.SameAs(record));
    }

    [Fact]
    public void SpawnerRecordsParseRejectsShortLinesAndZeroesBadNumbers()
    {
        // Three fields are too few for a record, and a line whose first field is not a valid key
        // is also rejected.
        Assert.Null(SpawnerRecords.Parse("Nest@1.0,0.0,2.0\t1\tAlice"));
        Assert.Null(SpawnerRecords.Parse("no key\t1\tAlice\t1\t2\t\t3\t4"));

        // In a line with enough fields, a 0 flag means unprotected. Unparsable numbers such as
        // soon and x become 0, valid ones like 3 are kept, and the extra ninth field is ignored.
        SpawnerRecord record = SpawnerRecords.Parse("Nest@1.0,0.0,2.0\t0\tAlice\t1\tsoon\t\t3\tx\textra");

        Assert.False(record.IsProtected);
        Assert.Equal((0L, 3L, 0L), (record.ProtectedAt, record.LastGuarded, record.LastBlocked));
    }

    [Fact]
    public void CleanStripsSeparatorsAndTagsAndTrims()
    {
        // Tabs, line breaks and angle brackets are removed, not replaced, and the ends are
        // trimmed. The space after the tab following Alice stays, and the space before the second
        // bracket becomes the one before 3rd.
        Assert.Equal("Alice the 3rd", SpawnerRecords.Clean(" <Alice\t the\n <3rd>\r "));
        // Null gives an empty string.
        Assert.Equal(string.Empty, SpawnerRecords.Clean(null));
    }

    [Theory]
    [InlineData(ProtectionPermission.Anyone, false, "1", "2", false, ProtectionPermissions.Verdict.Allowed)]
    [InlineData(ProtectionPermission.AdminsOnly, true, "", "2", false, ProtectionPermissions.Verdict.AdminsOnly)]
    [InlineData(ProtectionPermission.AdminsOnly, false, "1", "2", true, ProtectionPermissions.Verdict.Allowed)]
    [InlineData(ProtectionPermission.ProtectorOrAdmin, true, "1", "2", false, ProtectionPermissions.Verdict.Allowed)]
    [InlineData(ProtectionPermission.ProtectorOrAdmin, false, "", "2", false, ProtectionPermissions.Verdict.Allowed)]
    [InlineData(ProtectionPermission.ProtectorOrAdmin, false, "2", "2", false, ProtectionPermissions.Verdict.Allowed)]
    [InlineData(ProtectionPermission.ProtectorOrAdmin, false, "1", "2", false, ProtectionPermissions.Verdict.ProtectorOnly)]
    public void PermissionsFollowTheSettingAdminsAndProtector(object permission, bool protect, string protectorId,
        string requesterId, bool isAdmin, object expected)
    {
        // Each row gives the setting, whether the request protects, the protector's id, the
        // requester's id and admin status. AdminsOnly refuses any non-admin, while
        // ProtectorOrAdmin limits only unprotecting and allows it when no protector id is stored
        // or the ids match.
        Assert.Equal(expected, ProtectionPermissions.Check((ProtectionPermission)permission, protect, protectorId, requesterId, isAdmin));
    }

    [Theory]
    [InlineData(-10, "just now")]
    [InlineData(60, "1 minute ago")]
    [InlineData(2 * 3600, "2 hours ago")]
    [InlineData(3 * 86400, "3 days ago")]
    [InlineData(45 * 86400, "1 month ago")]
    [InlineData(400 * 86400, "1 year ago")]
    public void TimeAgoNamesTheLargestWholeUnit(long secondsAgo, string expected)
    {
        // A fixed instant keeps the results independent of the clock. A negative age is a time in
        // the future and still reads just now.
        long now = new DateTime(2026, 12, 15, 0, 0, 0, DateTimeKind.Utc).Ticks;
        // 45 days rounds down to 1 month and 400 days to 1 year; the largest whole unit is named,
        // in the singular when the count is one.
        Assert.Equal(expected, TimeAgo.Format(now - secondsAgo * TimeSpan.TicksPerSecond, now));
    }

    [Fact]
    public void IconCanvasOverCompositesStraightAlpha()
    {
        // Half-transparent red over opaque blue gives an even mix with full alpha.
        Color half = IconCanvas.Over(new Color(0f, 0f, 1f, 1f), new Color(1f, 0f, 0f, 0.5f));

        Assert.Equal(new Color(0.5f, 0f, 0.5f, 1f), half);
        // Two fully transparent colours give clear, and an opaque colour on top replaces whatever
        // lies below it.
        Assert.Equal(Color.clear, IconCanvas.Over(Color.clear, new Color(1f, 1f, 1f, 0f)));
        Assert.Equal(new Color(1f, 0f, 0f, 1f), IconCanvas.Over(new Color(0f, 1f, 0f, 0.3f), new Color(1f, 0f, 0f, 1f)));
    }
}
