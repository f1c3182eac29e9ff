/*
 * Reads an embedded text resource from whichever assembly calls GetText, so each library reads its
 * own resources through this shared helper.
 */
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Jalnevia {
    public static class ResourceHelper {
        /// <summary>
        /// The text of a resource embedded in the calling assembly under that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetText(string name) {
            // NoInlining keeps this method a separate frame, so GetCallingAssembly reports the
            // direct caller and not the caller's caller.
            Assembly assembly = Assembly.GetCallingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(name)) {
                if (stream == null) {
                    throw new MissingManifestResourceException(name + " is not embedded in " + assembly.GetName().Name);
                }
                using (var reader = new StreamReader(stream)) {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
