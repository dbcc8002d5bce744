using Microsoft.Win32;

namespace TDA.Common
{
    /// <summary>
    /// Registry roots that settings are read from.
    /// </summary>
    public enum RootRegistryPathEnum
    {
        HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine
    }
}
