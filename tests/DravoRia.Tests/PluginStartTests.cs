using System;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.DravoRia;
using Resto.Front.Api.DravoRia.Properties;
using Xunit;

namespace DravoRia.Tests
{
    // Job B1: the plug-in's start as the host runs it, on the driver stand-in (make -C stubs).
    [Collection("Host")]
    public class PluginStartTests
    {
        [Fact]
        public void StartInstallsDriverThenLogsLicenceRefusalAndShutsDown()
        {
            var melnovia = Path.Combine(RepositoryRoot(), "stubs", "bridezo");
            var lib = Path.Combine(Path.GetDirectoryName(typeof(TalnotixFiscalDriverPlugin).Assembly.Location), "lib");
            Directory.CreateDirectory(lib);
            File.Delete(Path.Combine(lib, "bridezo.dll"));
            Settings.Default["PathToTheMelnoviaFolder"] = melnovia;
            PluginContext.ShutdownRequested = false;
            PluginContext.Log.Clear();

            using (new TalnotixFiscalDriverPlugin())
            {
                Assert.True(File.Exists(Path.Combine(lib, "bridezo.dll")));
                Assert.Contains(PluginContext.Log.Entries, e => e.StartsWith("WARN ") && e.Contains("21063501"));
                Assert.DoesNotContain(PluginContext.Log.Entries, e => e.Contains("successfully registered"));
                Assert.True(PluginContext.ShutdownRequested);
            }
        }

        private static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "bridezo", "bridezo.dll")))
                dir = dir.Parent ?? throw new InvalidOperationException("stubs/bridezo/bridezo.dll not built (make -C stubs)");
            return dir.FullName;
        }
    }
}
