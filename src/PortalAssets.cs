using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ExtendedPortalSystem
{
    /// <summary>The pictures embedded in the plugin assembly, by their plain file names.</summary>
    internal static class PortalAssets
    {
        private static readonly Assembly Own = typeof(PortalAssets).Assembly;

        internal static byte[] Read(string file)
        {
            using (Stream stream = Own.GetManifestResourceStream(file))
            {
                if (stream == null) return null;
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static bool Has(string file) => Own.GetManifestResourceInfo(file) != null;

        internal static IEnumerable<string> Files() => Own.GetManifestResourceNames().Where(name => !name.StartsWith("Localizations."));
    }
}
