/*
 * Lists the serial port names, leaving out any name that contains a null character.
 */
using System.Linq;
using System.IO.Ports;

namespace FiscalCore.Core.Commons
{
	public static class DeviceHelper
	{
		public static string[] GetPortNames()
		{
			return SerialPort.GetPortNames().Where(x => x.IndexOf('\0') < 0).ToArray();
		}
	}
}
