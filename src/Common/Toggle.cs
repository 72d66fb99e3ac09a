namespace LanleRel.ProtectSpawnerFarms.Common
{
    /// <summary>
    /// An on/off setting, written to the config file as On or Off.
    /// </summary>
    internal enum Toggle
    {
        Off = 0,
        On = 1
    }
}
