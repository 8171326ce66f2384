/*
 * Abstract base for printer backends. It holds an optional logger, a logo service and a JSON
 * config, and declares page size, DPI and readiness. It also declares the print sequence:
 * BeginPrint, then Print once per rendered image, then EndPrint. An instance built with the
 * parameterless constructor has no dependencies, and its Create method returns a configured
 * printer. Logging and logo lookups use null-conditional calls, so a printer without a logger or
 * logo service runs silently and has no logo.
 */
using System;
using System.Reflection;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer
{
    public abstract class BasePrinter : IDisposable
    {
        /// <summary>
        /// Shared by all printers and loaded once by the static constructor. It is handed out
        /// through DefaultLogo rather than copied per instance.
        /// </summary>
        private static readonly BitmapWrapper defaultLogo;
        protected readonly ILogoService logoService;
        protected readonly JObject config;
        protected readonly ILogger logger;

        public abstract string Class { get; }
        public abstract string Title { get; }
        public abstract int PrintWidth { get; }
        public abstract int PrintHeight { get; }
        public abstract int DpiX { get; }
        public abstract int DpiY { get; }
        public abstract bool IsReady { get; }

        public const int LOGO_HEIGHT = 200;

        static BasePrinter()
        {
            var asm = Assembly.GetExecutingAssembly();
            // The resource name is built from the executing assembly's name, so it must match that
            // assembly's default namespace layout.
            using (var s = asm.GetManifestResourceStream(asm.GetName().Name + ".Resources.Images.logo.png"))
            {
                defaultLogo = new BitmapWrapper(s);
            }
        }

        public BasePrinter()
        {
            
        }

        protected BasePrinter(ILogger logger, ILogoService logoService, JObject config)
        {
            this.logger = logger;
            this.logoService = logoService;
            this.config = config;
        }

        public abstract BasePrinter Create(ILogger logger, ILogoService logoService, JObject config);

        public abstract void Initialize();

        public abstract IPrinterRenderer CreateRenderer();

        public abstract void BeginPrint();

        public abstract void Print(BitmapWrapper image);

        public virtual int LogoWidth => PrintWidth;

        /// <summary>
        /// Scales the nominal 200-dot logo height from a 203 dpi baseline to the device's vertical
        /// DPI. For example, DpiY 203 gives 200 and DpiY 300 gives (200*300)/203.0 = 295.56,
        /// truncated to 295.
        /// </summary>
        public virtual int LogoHeight => (int)((LOGO_HEIGHT * DpiY) / 203.0);

        public abstract void EndPrint(bool error);

        protected void Log(string message)
        {
            // The logger is null on instances built with the parameterless constructor, so the
            // message is silently dropped there.
            logger?.Log(LogTag, message);
        }

        protected void Log(Exception ex)
        {
            ex = Helper.WalkError(ex);
            logger?.Log(LogTag, ex);
        }
        public abstract PrinterInfoDTO GetPrintersInfo();

        public virtual void QueryData()
        {
        }

        public virtual void UploadLogo(BitmapWrapper logo)
        {
        }

        /// <summary>
        /// Consults the logo service's CanPrintDefaultLogo, not this class's own
        /// CanPrintDefaultLogo property. Without a service the result is null.
        /// </summary>
        public virtual BitmapWrapper DefaultLogo => (logoService?.CanPrintDefaultLogo ?? false) ? defaultLogo : null;

        public virtual BitmapWrapper Logo => logoService?.GetLogo(this);

        /// <summary>
        /// Always mirrors Title, and assignments are discarded.
        /// </summary>
        public string LogTag
        {
            get => Title;
            set { }
        }

        public virtual bool CanPrintDefaultLogo => true;

        public virtual void SetPrintConfig(JObject config)
        {
        }

        /// <summary>
        /// The base implementation prints nothing and returns false. Subclasses that can print a
        /// logo directly override it.
        /// </summary>
        public virtual bool PrintLogo(BitmapWrapper logo) => false;

        public abstract void Dispose();

    }
}
