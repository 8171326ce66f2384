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
}
