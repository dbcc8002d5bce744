using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using TDA.Update.Properties;

namespace PrileRex.TDA.Update
{
    /// <summary>
    /// Custom fonts need to be set in the FontCollection, which is used for rendering in the appliction.
    /// This class is used for providing access to a resource map, in which fonts are added via the AddFont() method.
    /// Once loaded into the FontCollection, the fonts can be used in the drawing of UI elements from WinForms.
    /// </summary>

    internal sealed class FontResourceMap
    {
        [DllImport("gdi32.dll")]
        static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        /// <summary>
        /// Keys ignore letter case, so "lato-bold" finds the "Lato-Bold" entry; adding the same
        /// name twice throws ArgumentException.
        /// </summary>
        private readonly Dictionary<String, FontFamily> resourceMap = new Dictionary<String, FontFamily>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds each PrivateFontCollection so it stays referenced for as long as the FontFamily
        /// taken from it is in use.
        /// </summary>
        private readonly Dictionary<String, PrivateFontCollection> privateFontCollection = new Dictionary<String, PrivateFontCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only ever passed by reference to AddFontMemResourceEx and then incremented; nothing in
        /// this class reads it back.
        /// </summary>
        private uint FontCount = 0;

        public FontResourceMap()
        {
            // Each name must be unique and its resource must hold at least one family, or
            // construction throws.
            AddFont(Resources.Poppins_Regular, "Poppins-Regular");
            AddFont(Resources.Poppins_Medium, "Poppins-Medium");
            AddFont(Resources.Lato_Regular, "Lato-Regular");
            AddFont(Resources.Roboto_Regular, "Roboto-Regular");
            AddFont(Resources.Lato_Bold, "Lato-Bold");
        }

        void AddFont(Byte[] fontBytes, String fontName)
        {
            // Setup for adding font from a byte[].
            IntPtr dataPointer = Marshal.AllocCoTaskMem(fontBytes.Length);
            Marshal.Copy(fontBytes, 0, dataPointer, fontBytes.Length);

            // This will actually make the font available for use.
            AddFontMemResourceEx(dataPointer, (uint)fontBytes.Length, IntPtr.Zero, ref FontCount);
            FontCount += 1;

            // Creating and adding a PrivateFontCollection to the members dictionary.
            // In contrast to AddFontMemResourceEx() this makes it possible to get a font from the FontFamily.
            PrivateFontCollection pfc = new PrivateFontCollection();
            // The same unmanaged block is handed to both GDI and the PrivateFontCollection, so it
            // has to stay allocated while either uses it.
            pfc.AddMemoryFont(dataPointer, fontBytes.Length);
            privateFontCollection.Add(fontName, pfc);

            // Adding the FontFamily to the resource map.
            resourceMap.Add(fontName, pfc.Families[0]);
        }

        public FontFamily this[String name]
        {
            get
            {
                if (resourceMap.ContainsKey(name))
                {
                    return resourceMap[name];
                }

                // A name that was never loaded raises an error rather than returning null.
                throw new Exception($"Font {name} not available");
            }
        }

    }
}
