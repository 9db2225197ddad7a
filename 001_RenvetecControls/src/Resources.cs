/*
 * Loads the grab and grabbing cursors from manifest resources of the executing assembly. Each
 * property read opens the resource stream again, builds a new Cursor from it and disposes the
 * stream.
 */
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace Renvetec.Controls
{
    /// <summary>
    /// Provides access to embedded resources.
    /// </summary>
    public class Resources
    {
        #region Constructors
        /// <summary>
        /// No public constructors.
        /// </summary>
        private Resources()
        {
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Every read returns a separate Cursor instance.
        /// </summary>
        public static Cursor Grab
        {
            get
            {
                return GetEmbeddedCursor("Images.Grab.cur");
            }
        }

        public static Cursor Grabbing
        {
            get
            {
                return GetEmbeddedCursor("Images.Grabbing.cur");
            }
        }
        #endregion

        #region Private Members
        private static Stream GetEmbeddedStream(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string defaultNameSpace = asm.GetName().Name;
            // Manifest names are a prefix plus the dotted path: "Images.Grab.cur" is looked up
            // first under the assembly name, then under "Renvetec.".
            Stream stream = asm.GetManifestResourceStream(defaultNameSpace + "." + resourceName);

            // Fall back to the shorter resource name prefix.
            if (stream == null)
                stream = asm.GetManifestResourceStream("Renvetec." + resourceName);

            return stream;
        }

        private static Cursor GetEmbeddedCursor(string resourceName)
        {
            // The using block disposes the stream once the Cursor constructor has read it.
            using (Stream stream = GetEmbeddedStream(resourceName))
            {
                return new Cursor(stream);
            }
        }
        #endregion Private Members
    }
}
