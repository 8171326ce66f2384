/*
 * Updates an installation in place: the target directory comes from the first argument, and new
 * files come from the parent of this executable's folder. The steps run in a fixed order: correct
 * folder rights, run the source Uninstall.bat, force-kill three processes, copy the source over
 * the target, then run Install.bat. Each step has its own try/catch, so a failure is logged and
 * the next step still runs. Messages go to the console and to log/update_log.txt.
 */
using Commons.Utils;
using System;
using System.IO;
using System.Reflection;

namespace ExecuteUpdate.exe
{
	internal class Program
	{
		private static String logFile;

		private static void Main(String[] args)
		{
			if (args.Length == 0)
				return;

			// An exe in C:\pkg\bin gives the source directory C:\pkg.
			String sourceDir = Directory.GetParent(Path.GetDirectoryName(
				Assembly.GetEntryAssembly().Location)).FullName;

			String targetDir = args[0].Trim('"');
			String logFolder = Path.Combine(targetDir, "log");

			logFile = Path.Combine(logFolder, "update_log.txt");
			try
			{
				if (!Directory.Exists(logFolder))
				{
					Directory.CreateDirectory(logFolder);
				}
				// WriteAllText replaces any earlier log, so each run starts with a fresh file, and
				// Log then appends to it.
				File.WriteAllText(logFile, "Starting update at '" + targetDir + "', source directory is '" + sourceDir + Environment.NewLine);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}

			try
			{
				Log("Correcting folder rights...");
				Log(Helper.CorrectFolderRights(targetDir));
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Calling Uninstall.bat...");
				Log(Helper.ExecuteAndRedirectOutput(Path.Combine(sourceDir, "Uninstall.bat"), targetDir, false));
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Kill FiscalConfigurationApp.exe...");
				Log(Helper.ExecuteAndRedirectOutput("taskkill", null, true,
					"/IM", "FiscalConfigurationApp.exe", "/f", "/t"));
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Kill RenvoNexTrayApp.exe...");
				Log(Helper.ExecuteAndRedirectOutput("taskkill", null, true,
					"/IM", "RenvoNexTrayApp.exe", "/f", "/t"));

			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Kill FiscalCoreTrayApp.exe...");
				Log(Helper.ExecuteAndRedirectOutput("taskkill", null, true,
					"/IM", "FiscalCoreTrayApp.exe", "/f", "/t"));
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Copying files...");
				Helper.CopyFolder(sourceDir, targetDir, true, (f) =>
				{
					Log("Copied " + f + "...");
				});
			}
			catch (Exception ex)
			{
				Log(ex);
			}

			try
			{
				Log("Calling Install.bat...");
				// Install.bat is taken from targetDir, so the copy just made is the one that runs.
				Log(Helper.ExecuteAndRedirectOutput(Path.Combine(targetDir, "Install.bat"), targetDir, true));
			}
			catch (Exception ex)
			{
				Log(ex);
			}
		}

		private static void Log(Exception ex)
		{
			Log(ex.ToString());
		}

		/// <summary>
		/// A failed append is swallowed, so the message still reaches the console and the update
		/// carries on.
		/// </summary>
		private static void Log(String message)
		{
			Console.WriteLine(message);
			try {
				File.AppendAllText(logFile, message + Environment.NewLine, System.Text.Encoding.UTF8);
			} catch { }
		}
	}
}
