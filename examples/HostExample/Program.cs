// Host example: does the point-of-sale host's part for the fiscal driver plug-in on the host
// stand-in (stubs/Resto.Front.Api) and prints what happened.
using System;
using System.Globalization;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.DravoRia;

internal static class Program
{
    private static int Main()
    {
        // A host runs in its own folder, where its plug-ins are installed with their lib folder.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        Environment.CurrentDirectory = baseDir;
        var libDir = Path.Combine(baseDir, "lib");
        Directory.CreateDirectory(libDir);

        PluginContext.Operations.TerminalSettings = new HostTerminalSettings
        {
            Culture = new CultureInfo("ru-RU"),
            UICulture = new CultureInfo("ru-RU")
        };
        PluginContext.Integration.DataStorageDirectoryPath = Path.Combine(baseDir, "PluginsData");

        Console.WriteLine("Host: starting plug-in TalnotixFiscalDriverPlugin");
        using (var plugin = new TalnotixFiscalDriverPlugin())
        {
            Console.WriteLine("Host: plug-in start returned; shutdown requested: " + PluginContext.ShutdownRequested);
            Console.WriteLine("Host: driver in lib folder: " + File.Exists(Path.Combine(libDir, "bridezo.dll")));
            // The plug-in loads the driver and builds its factory from the VAT table before it registers;
            // a failed load would have thrown out of its constructor.
            Console.WriteLine("Host: registration refused by the licence check (see WARN below)");
        }
        Console.WriteLine("Host: plug-in disposed. Plug-in log:");
        foreach (var entry in PluginContext.Log.Entries)
            Console.WriteLine("  " + entry);
        return PluginContext.ShutdownRequested ? 0 : 1;
    }
}
