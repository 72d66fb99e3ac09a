namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Decides who may protect a spawner or remove its protection. Admins may
/// always; otherwise the configured permission decides, and removing may be
/// kept to the player who set the protection.
/// </summary>
internal static class ProtectionPermissions
{
    internal enum Verdict
    {
        Allowed,
        AdminsOnly,
        ProtectorOnly
    }

    internal static Verdict Check(ProtectionPermission permission, bool protect, string protectorId, string requesterId, bool isAdmin)
    {
        if (isAdmin || permission == ProtectionPermission.Anyone)
            return Verdict.Allowed;

        if (permission == ProtectionPermission.AdminsOnly)
            return Verdict.AdminsOnly;

        // Protecting is allowed here. Removing is allowed when no protector is recorded or the
        // requester is that protector.
        if (protect || string.IsNullOrEmpty(protectorId) || protectorId == requesterId)
            return Verdict.Allowed;

        return Verdict.ProtectorOnly;
    }
}
