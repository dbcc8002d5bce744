/*
 * Immutable pair of a base version and a release key GUID, set only through the constructor.
 */
using System;

namespace PrileRex.TDA.Management.Data
{
    public class VersionPolicy
    {
        public Version BaseVersion { get; }

        public Guid ReleaseKey { get; }

        public VersionPolicy(Version baseVersion, Guid releaseKey)
        {
            BaseVersion = baseVersion;
            ReleaseKey = releaseKey;
        }
    }
}
