using System;
using System.Collections.Generic;

namespace TDA.Update.Shared
{
    public class ModuleAssignment
    {
        public Guid ModExternalId { get; set; }

        public string ModName { get; set; }

        public string ModVersion { get; set; }

        public string ModCommandLine { get; set; }

        public string ModPackageUrl { get; set; }

        /// <summary>
        /// File name to download URL of each file the module needs beside it.
        /// </summary>
        public Dictionary<string, string> ModDependencies { get; set; }
    }
}
