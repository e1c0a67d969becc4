/*
 * Copies every .dll from the top level of the folder named in the settings into the plugin's lib
 * folder, overwriting files with the same name.
 */
using System;
using Resto.Front.Api.DravoRia.Extensions;
using System.IO;
using Resto.Front.Api.DravoRia.Properties;

namespace Resto.Front.Api.DravoRia.Helpers
{
	static class LibraryUpdaterFromMelnovia
	{
		private const string _searchPattern = "*.dll";
		private const string _pluginFolderName = "lib";

		private static readonly LibraryPatchPlugin _libraryPatchPlugin  = new LibraryPatchPlugin();
		private static readonly ILog               _log                 = PluginContext.Log;

		internal static void Update()
		{
			_log.StartMethod();
			
			string lSourceDerectory = Settings.Default.PathToTheMelnoviaFolder;
			// An empty or missing source folder is logged as a warning and nothing is copied.
			if (!DirectoryExists(lSourceDerectory))
			{
				_log.DebugWarn("Directory is not Exists " + lSourceDerectory);
				return;
			}
			
			// Listing the files happens outside the try, so an error here reaches the caller
			// instead of being logged.
			string[] files = Directory.GetFiles(lSourceDerectory, _searchPattern, SearchOption.TopDirectoryOnly);
			try
			{
				foreach (string sourceFileName in files)
				{
					string fileName        = Path.GetFileName(sourceFileName);
					string destFileName    = Path.Combine(_libraryPatchPlugin.DerectoryLib, fileName);

					_log.DebugInfo(@"fileName " + fileName + @" , destFileName " + destFileName);
					
					File.Copy(sourceFileName, destFileName, true);
				}
			}
			catch (Exception e)
			{
				// The first failed copy ends the loop; files copied before it stay in place, and
				// FinishMethod is not logged.
				_log.DebugError("Exception", e);
				return;
			}
			_log.FinishMethod();
		}

		private static bool DirectoryExists(string sourceDerectory)
		{
			if (string.IsNullOrEmpty(sourceDerectory))
			{
				return false;
			}

			if (!Directory.Exists(sourceDerectory))
			{
				return false;
			}
			return true;
		}
	}
}
