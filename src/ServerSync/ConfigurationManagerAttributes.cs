/*
 * Holds a nullable ReadOnly flag, false by default, marked as implicitly used.
 */
using JetBrains.Annotations;

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] 
        public bool? ReadOnly = false;
    }
}
