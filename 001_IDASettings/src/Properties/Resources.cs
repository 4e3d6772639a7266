/*
 * The tool's pictures, from Resources.resx (blank placeholders).
 */
using System.Drawing;
using System.Resources;

namespace IDA_Settings.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Looks up entries in the embedded resources named by this base name from this assembly.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager("IDA_Settings.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Each property asks the manager again on every read, using its own name as the key, so
        /// renaming a property also renames the resource it loads.
        /// </summary>
        internal static Icon RennoNor => (Icon)ResourceManager.GetObject(nameof(RennoNor));

        internal static Bitmap Icons_16x16_ArrowUp => (Bitmap)ResourceManager.GetObject(nameof(Icons_16x16_ArrowUp));

        internal static Bitmap Icons_16x16_ArrowDown => (Bitmap)ResourceManager.GetObject(nameof(Icons_16x16_ArrowDown));
    }
}
