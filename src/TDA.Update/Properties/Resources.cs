/*
 * Serves the embedded font files as byte arrays, each getter reading its manifest resource by
 * exact name through Read.
 */
using System.IO;

namespace TDA.Update.Properties
{
    /// <summary>
    /// The fonts embedded from the Resources folder.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Poppins_Regular
        {
            get { return Read("Poppins-Regular.ttf"); }
        }

        internal static byte[] Poppins_Medium
        {
            get { return Read("Poppins-Medium.ttf"); }
        }

        internal static byte[] Lato_Regular
        {
            get { return Read("Lato-Regular.ttf"); }
        }

        internal static byte[] Roboto_Regular
        {
            get { return Read("Roboto-Regular.ttf"); }
        }

        internal static byte[] Lato_Bold
        {
            get { return Read("Lato-Bold.ttf"); }
        }

        /// <summary>
        /// Each call opens the resource stream and copies it whole into a new array, so nothing is
        /// cached and every caller gets its own copy.
        /// </summary>
        private static byte[] Read(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
