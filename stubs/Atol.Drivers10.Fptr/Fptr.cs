// Stand-in for Atol.Drivers10.Fptr (the ATOL KKT driver wrapper; vendor package, not served): the
// Fptr members that 005_FiscalCore/src/Core/Printer/Hardware/Atol/AtolPrinter.cs and
// 003_FiscalConfigurationApp/src/Controls/AtolPrinterControl.cs call. The native libfptr10 driver
// and a KKT are absent here, so open() and every call that needs the device return -1 and leave
// errorCode()/errorDescription() saying so; settings and parameters are kept as the driver keeps
// them.
using System;
using System.Collections.Generic;

namespace Atol.Drivers10.Fptr
{
    public class Fptr
    {
        public const int LIBFPTR_OK = 0;

        // Parameter ids lie in the driver's range from 65536 (text), the raw ids AtolPrinter passes;
        // this stand-in stores them without interpreting any.
        public const int LIBFPTR_PARAM_ALIGNMENT = 65538;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_WIDTH = 65540;
        public const int LIBFPTR_PARAM_FONT_DOUBLE_HEIGHT = 65541;

        public const int LIBFPTR_ALIGNMENT_LEFT = 0;
        public const int LIBFPTR_ALIGNMENT_CENTER = 1;
        public const int LIBFPTR_ALIGNMENT_RIGHT = 2;

        private const int ErrorConnectionDisabled = 1;
        private const int ErrorNoConnection = 2;

        private readonly Dictionary<int, object> inputParams = new Dictionary<int, object>();
        private readonly Dictionary<int, object> outputParams = new Dictionary<int, object>();
        private string settings = "{}";
        private bool opened;
        private int lastError;
        private string lastErrorDescription = "Ошибок нет";

        public int setSettings(string settings)
        {
            this.settings = settings;
            return Succeed();
        }

        public string getSettings()
        {
            return settings;
        }

        /// <summary>The driver's settings dialog; it needs the native driver.</summary>
        public int showProperties(uint parentType, IntPtr parent)
        {
            return Fail(ErrorNoConnection, "Нет связи: драйвер ККТ АТОЛ (libfptr10) на этой машине не установлен");
        }

        public int open()
        {
            if (opened)
                return Succeed();
            return Fail(ErrorNoConnection, "Нет связи: драйвер ККТ АТОЛ (libfptr10) и ККТ на этой машине отсутствуют");
        }

        public int close()
        {
            opened = false;
            return Succeed();
        }

        public bool isOpened()
        {
            return opened;
        }

        public int errorCode()
        {
            return lastError;
        }

        public string errorDescription()
        {
            return lastErrorDescription;
        }

        public void setParam(int paramId, string value) => inputParams[paramId] = value;

        public void setParam(int paramId, uint value) => inputParams[paramId] = value;

        public void setParam(int paramId, double value) => inputParams[paramId] = value;

        public void setParam(int paramId, bool value) => inputParams[paramId] = value;

        public void setParam(int paramId, byte[] value) => inputParams[paramId] = value;

        /// <summary>An output parameter of the last call; 0 when that call gave none.</summary>
        public uint getParamInt(int paramId)
        {
            return outputParams.TryGetValue(paramId, out var value) ? Convert.ToUInt32(value) : 0;
        }

        public int queryData() => DeviceCall();

        public int beginNonfiscalDocument() => DeviceCall();

        public int endNonfiscalDocument() => DeviceCall();

        public int printText() => DeviceCall();

        public int printBarcode() => DeviceCall();

        public int printPixelBuffer() => DeviceCall();

        public int clearPictures() => DeviceCall();

        public int uploadPixelBufferCliche() => DeviceCall();

        public int openDrawer() => DeviceCall();

        public int setHeaderLines() => DeviceCall();

        /// <summary>
        /// A call that talks to the KKT: as in the driver, the input parameters are used up by the
        /// call and the output parameters are replaced. Without a connection it fails.
        /// </summary>
        private int DeviceCall()
        {
            inputParams.Clear();
            outputParams.Clear();
            if (!opened)
                return Fail(ErrorConnectionDisabled, "Соединение не установлено");
            return Fail(ErrorNoConnection, "Нет связи");
        }

        private int Succeed()
        {
            lastError = LIBFPTR_OK;
            lastErrorDescription = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string description)
        {
            lastError = code;
            lastErrorDescription = description;
            return -1;
        }
    }
}
