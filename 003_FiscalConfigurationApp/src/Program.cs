using System.Reflection;

namespace FiscalConfigurationApp;

internal static class Program
{
	/// <summary>
	/// Asks for the service to connect to first; the main window opens only after a connection
	/// answered config/getCoreInfo, and it is told the core mode, platform and serial number that
	/// answer carried.
	/// </summary>
	[STAThread]
	private static void Main()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		SetDefaultFont(new Font("Segoe UI", 9F));

		string coreMode, platform, serialNumber;
		using (var connectForm = new ConnectForm())
		{
			if (connectForm.ShowDialog() != DialogResult.OK)
			{
				RequestHelper.Terminate();
				return;
			}

			coreMode = connectForm.CoreMode;
			platform = connectForm.Platform;
			serialNumber = connectForm.SerialNumber;
		}

		Application.Run(new MainForm(coreMode, platform, serialNumber));
	}

	/// <summary>
	/// The forms were laid out with Segoe UI 9pt, the default font of the newer Windows Forms
	/// (AutoScaleDimensions 7x15). .NET Framework and Mono default to a smaller font, so the forms
	/// scale their controls down, and under Mono the button captions then no longer fit and are
	/// not drawn at all. net48 has no Application.SetDefaultFont, so the default is set where each
	/// runtime keeps it: Control.defaultFont on .NET Framework, the theme's default_font on Mono.
	/// </summary>
	private static void SetDefaultFont(Font font)
	{
		try
		{
			typeof(Control).GetField("defaultFont", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, font);

			var theme = typeof(Control).Assembly.GetType("System.Windows.Forms.ThemeEngine")
				?.GetProperty("Current", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
				?.GetValue(null);
			for (var type = theme?.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField("default_font", BindingFlags.NonPublic | BindingFlags.Instance);
				if (field != null)
				{
					field.SetValue(theme, font);
					break;
				}
			}
		}
		catch
		{
			// Without it the forms still work, only drawn smaller.
		}
	}
}
