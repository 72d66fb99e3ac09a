namespace LanleRel.ProtectSpawnerFarms.Settings;

// The fields are read by name via reflection by BepInEx's ConfigurationManager.
// ReSharper disable MemberCanBePrivate.Global, UnusedAutoPropertyAccessor.Global, UnusedMember.Global
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// A null field is left unset. In the code shown, only Order and IsAdvanced are ever filled in.
    /// </summary>
    public int? Order;
    public bool? IsAdvanced;
    public bool? ReadOnly;
    public bool? Browsable;
    public string? DispName;
    public string? Category;
}
