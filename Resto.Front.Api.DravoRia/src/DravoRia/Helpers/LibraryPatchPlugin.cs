/*
 * Computes the lib folder beside the executing assembly, the folder the driver is copied into and
 * loaded from.
 */
using System.Reflection;
using System.IO;

namespace Resto.Front.Api.DravoRia.Helpers
{
    class LibraryPatchPlugin
    {
        internal const string Dllname = "bridezo.dll";
        internal const string PluginFolderName = "lib";

        internal string DerectoryLib = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? ""), PluginFolderName);
    }
}
