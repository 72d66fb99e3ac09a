namespace LanleRel.ProtectSpawnerFarms.Domain
{
  // The who-may-protect rule. Protecting is allowed whenever the permission lets the player act;
  // removing someone else's protection needs an admin or the protector.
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
      // Admins and the Anyone setting pass for both protecting and removing.
      if (isAdmin || permission == ProtectionPermission.Anyone)
      {
        return Verdict.Allowed;
      }

      if (permission == ProtectionPermission.AdminsOnly)
      {
        return Verdict.AdminsOnly;
      }

      // Anyone may add protection; removal is open when the protector is unknown, else only the
      // protector.
      return protect || string.IsNullOrEmpty(protectorId) || protectorId == requesterId
        ? Verdict.Allowed
        : Verdict.ProtectorOnly;
    }
  }
}
