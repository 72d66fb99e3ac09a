namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Who may change protection, as the Who Can Change Protection setting names them.
/// </summary>
internal enum ProtectionPermission
{
    Anyone,
    AdminsOnly,
    ProtectorOrAdmin
}
