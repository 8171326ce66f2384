using Commons.Utils;

namespace FiscalConfigurationApp;

/// <summary>
/// The app's saved user settings. They live in the registry through RegistryHelper, where
/// ConnectForm saves them after a successful connection; a missing value reads as an empty string,
/// never null.
/// </summary>
public class Settings
{
	public static Settings Default { get; } = new Settings();

	public string lastUsbDevice
	{
		get => RegistryHelper.GetSetting("LastUsbDevice", string.Empty) ?? string.Empty;
		set => RegistryHelper.SaveSetting("LastUsbDevice", value ?? string.Empty);
	}
}
