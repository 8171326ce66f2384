using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

/// <summary>
/// A settings panel for one printer class on the printer tab. SetOptions gets the class's options
/// from the service (port or printer lists) and runs before SetConfig, which shows the saved
/// printerConfig_&lt;class&gt;; GetConfig writes the panel's values into the given object and throws
/// on invalid input.
/// </summary>
public interface IPrinterControl
{
	void SetOptions(JObject options);

	void SetConfig(JObject config);

	void GetConfig(JObject config);
}
