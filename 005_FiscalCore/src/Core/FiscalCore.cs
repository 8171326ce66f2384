/*
 * Coordinates one base fiscal module with the fiscal modules attached to it. It also keeps the
 * reference data used to turn codes into display names (tax systems, calculation items, tax
 * departments, business and service types, VAT and ST rates). The constructor restores settings
 * from a PreferenceStorage named after the base module's Mode, picks a clock, and starts
 * background initialization of every module. Callers set a per-thread RequestContext, which
 * CurrentFiscalModule uses to choose the module for the request. InitializeIfNeeded runs the full
 * initialization once under initLock; reference data is read and replaced under dataLock, and the
 * Set* methods write it back to the same preference keys.
 */
using System.Collections.Concurrent;
using Commons.DTO;
using Commons.Users;
using Commons.Utils;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Users;
using FiscalCore.RPC;
using FiscalCore.Utils;
using FiscalCore.Utils.DateTimeProviders;
using FiscalCore.Utils.Update;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core
{
	public class FiscalCore : IStatusService, IDisposable, IDateTimeSource
	{
		/// <summary>
		/// Folders resolved against the application's base directory; DataFolder below appends the
		/// base module's Mode to DATA_FOLDER.
		/// </summary>
		public static readonly string BASE_FOLDER = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string DATA_FOLDER = Path.Combine(BASE_FOLDER, "data");
		public static readonly string SETTINGS_FOLDER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings");

		/// <summary>
		/// Returned by GetCurrentContext when the calling thread has not set a context, so callers
		/// never receive null.
		/// </summary>
		private static readonly RequestContext emptyContext = new RequestContext(null, null, null);

		/// <summary>
		/// Создает и инициализирует ФР
		/// </summary>
		/// <param name="fiscalService"></param>
		/// <param name="fiscalModule"></param>
		public FiscalCore(IFiscalService fiscalService, BaseFiscalModuleWrapper fiscalModule)
        {
			// The logger is taken first because the background initialization and printer steps
			// further down report failures through it.
			logger = fiscalService.Logger;
            this.fiscalService = fiscalService;
            this.baseFiscalModule = fiscalModule;
			
			// Zero-code ST and VAT rates are seeded so that GetTaxRate and GetDefaultTaxRate find
			// code 0 before Initialize loads the stored rate lists; Initialize clears these
			// dictionaries again.
			stRates.Add(0, new TaxRateDTO(0, 0, 0));
			vatRates.Add(0, new TaxRateDTO(0, 0, 0));

			// Reasons are keyed by bit number 0 to 3, and GetReregistrationReasons matches them
			// against a bitmask.
			reregistrationReasons.Add(new ReregistrationReasonDTO(0, "Изменение адреса и (или) места установки (применения) контрольно-кассовой машины"));
			reregistrationReasons.Add(new ReregistrationReasonDTO(1, "Изменение параметров налогообложения"));
			reregistrationReasons.Add(new ReregistrationReasonDTO(2, "Изменение реквизитов пользователя контрольно-кассовой машины"));
			reregistrationReasons.Add(new ReregistrationReasonDTO(3, "Изменение версии модели ККМ"));

			// Each Mode gets its own preference store, so cores for different modes keep separate
			// network config, core settings and reference data.
			globalPreferences = PreferenceStorage.Create($"FiscalCorePreferences_{fiscalModule.Mode}");

			// Registers this core with the module before UpdateManager and the module
			// initialization below run.
			fiscalModule.SetFiscalCore(this);

			try
			{
				serviceVersion = Helper.GetServiceVersion();
			}
			catch 
			{
				// Used when the version lookup throws, so ServiceVersion always has a value.
				serviceVersion = ("0.0.0.1");
			}

			UpdateManager.PerformDataUpdate(this);

			//Инитим сетевые настройки
			try
			{
				// Any failure to read or parse the stored config is swallowed, and the module's
				// default config is used in its place.
				networkConfig = NetworkConfig.FromJSON(globalPreferences.GetJObject("networkConfig"));
			}
			catch { }
			if (networkConfig == null)
			{
				networkConfig = fiscalModule.GetDefaultNetworkConfig();
			}

			try
			{
				// If reading the version throws, fiscalModuleVersion keeps its "---" initial value
				// until Initialize sets it.
				fiscalModuleVersion = fiscalModule.Version;
			}
			catch { }

			try
			{
				// Defaults to the local clock. The internet clock is used only when coreSettings
				// has useInternetTime set to true; internetTimeServer is optional and defaults to
				// an empty string. Unlike the blocks above, errors here are rethrown, so a bad
				// coreSettings object stops construction.
				dateTimeProvider = new LocalDateTimeProvider();
				var coreSettings = globalPreferences.GetJObject("coreSettings");
				if (coreSettings != null)
				{
					if (coreSettings.ContainsKey("useInternetTime") && coreSettings.getBool("useInternetTime"))
					{
						string time_server = coreSettings.ContainsKey("internetTimeServer")
							? coreSettings.getString("internetTimeServer")
							: string.Empty;
						dateTimeProvider = InternetDateTimeProvider.GetInstance(logger, time_server);
					}

					// False unless coreSettings exists and its forceFmNumbers flag is true; when
					// true, CurrentFiscalModule refuses to fall back to the first module.
					forceFmNumbers = coreSettings.ContainsKey("forceFmNumbers") && coreSettings.getBool("forceFmNumbers");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
				throw;
			}

			// The attached modules come from the base module, which may be one of the entries
			// itself.
			fiscalModules.AddRange(this.baseFiscalModule.GetFiscalModules());

			// Параллельная инициализация модулей
			Parallel.ForEach(
				fiscalModules, new ParallelOptions { MaxDegreeOfParallelism = 50 },
				module =>
				{
					try
					{
						module.InitBackground();
					}
					catch (Exception e)
					{
						logger.Log(module.Mode, e);
					}
				});

			// The printer is created eagerly only when PrinterHelper says so; otherwise it is
			// created lazily on first access to Printer.
			if (PrinterHelper.ShouldInitBackground(globalPreferences, baseFiscalModule.DataFolder))
			{
				try
				{
					InitPrinterIfNeeded();
				}
				catch (Exception e)
				{
					Logger.Log(baseFiscalModule.Mode, e);
				}
			}
        }


        /// <summary>
        /// Supplies the logger and is exposed through FiscalService.
        /// </summary>
        private readonly IFiscalService fiscalService;
        /// <summary>
        /// Глобальные настройки
        /// </summary>
        private readonly PreferenceStorage globalPreferences;
        public PreferenceStorage GlobalPreferences => globalPreferences;
        public object DataLock => dataLock;


        // Сетевые настройки
        private NetworkConfig networkConfig;
        /// <summary>
        /// The setter persists the new config before assigning it, so the in-memory value changes
        /// only after a successful write. Both a false return from Set and any exception surface as
        /// FiscalCoreException InternalError.
        /// </summary>
        public NetworkConfig NetworkConfig
		{
			get => networkConfig;
			set
			{
                try
                {
                    if (!globalPreferences.Set("networkConfig", value.ToJSON()))
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Storage error for network config, please try again later");
                    }
                }
                catch (Exception e)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.InternalError, e.Message);
                }
                networkConfig = value;
			}
		}
		
		/// <summary>
		/// Базовый ФР (связанный с сервером и обменом)
		/// </summary>
		private readonly BaseFiscalModuleWrapper baseFiscalModule;
		/// <summary>
		/// Те ФР, которые привязаны к этому базовому ФР
		/// </summary>
		private readonly List<BaseFiscalModuleWrapper> fiscalModules = new List<BaseFiscalModuleWrapper>();

		public IFiscalService FiscalService => fiscalService;


		public BaseFiscalModuleWrapper BaseFiscalModule { get => baseFiscalModule; }
		/// <summary>
		/// Returns a new array on each call, so callers can enumerate it while modules are added or
		/// removed.
		/// </summary>
		public BaseFiscalModuleWrapper[] FiscalModules { get => fiscalModules.ToArray(); }

		/// <summary>
		/// One context per thread: each request thread must call SetCurrentContext itself, and the
		/// value stays on that thread until it is replaced.
		/// </summary>
		[ThreadStatic]
		private static RequestContext requestContext;

		/// <summary>
		/// Флаг, что номера ФМ обязательны даже при работе с одним ФМ
		/// </summary>
		private readonly bool forceFmNumbers;
		/// <summary>
		/// Set once in the constructor from coreSettings.
		/// </summary>
		public bool ForceFmNumbers => forceFmNumbers;

		/// <summary>
		/// Hands the attached module list to the base module after construction.
		/// </summary>
		public void ProcessAfterInit()
		{
			baseFiscalModule.ProcessAfterInit(fiscalModules);
		}

		public void SetCurrentContext(RequestContext context)
		{
			requestContext = context;
		}

		public RequestContext GetCurrentContext()
		{
			// A thread without a context gets the shared empty context (all three values null).
			return requestContext ?? emptyContext;
		}

		/// <summary>
		/// Exact match on FiscalMemoryNumber; modules without a number never match. Unlike
		/// CurrentFiscalModule, this does not check registration; it throws only when no module
		/// matches.
		/// </summary>
		public BaseFiscalModuleWrapper GetFiscalModule(string fmNumber)
		{
			BaseFiscalModuleWrapper result = fiscalModules.FirstOrDefault(f => f.FiscalMemoryNumber?.Equals(fmNumber) == true);
			if (result == null)
			{
				throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Не найден ФМ " + fmNumber);
			}
			return result;
		}

		/// <summary>
		/// Chooses the module for the current thread's request. A registration number (RNM) takes
		/// precedence over an FM number. With neither, the first module is used, unless
		/// forceFmNumbers is set. The chosen module is published to
		/// BaseFiscalModuleWrapper.CurrentModule even when it is null, and only then validated. A
		/// module without RegistrationData counts as not found. Example: no RNM and FM number "A1"
		/// with no module carrying "A1" throws "Не найден фискальный модуль с номером A1".
		/// </summary>
		public BaseFiscalModuleWrapper CurrentFiscalModule
		{
			get
			{
				var rnm = requestContext?.RegistrationNumber;
				var fmNumber = requestContext?.FmNumber;
				BaseFiscalModuleWrapper module;
				if (string.IsNullOrEmpty(rnm))
				{
					//Если нет ни РНМ, ни ФН - берем первый фискальный модуль, если есть
					if (string.IsNullOrEmpty(fmNumber))
					{
						if (forceFmNumbers)
						{
							throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Не указан номер ФМ/РНМ");
						}
						// With an empty module list this is null, which leads to the "not
						// registered" error below.
						module = fiscalModules.FirstOrDefault();
					}
					else
					{
						module = fiscalModules.FirstOrDefault(f => f.FiscalMemoryNumber?.Equals(fmNumber) == true);
					}
				}
				else
				{
					// Matches only modules that carry RegistrationData; a module with no
					// registration can never be picked by RNM.
					module = fiscalModules.FirstOrDefault(f => f.RegistrationData?.RegistrationNumber.Equals(rnm) == true);
				}

				BaseFiscalModuleWrapper.CurrentModule = module;
				// The error message depends on which key was supplied: none means "register
				// first", an FM number or an RNM names the missing module.
				if (module == null || module.RegistrationData == null)
				{
					if (string.IsNullOrEmpty(rnm))
					{
						if (string.IsNullOrEmpty(fmNumber))
						{
							throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"ККМ не зарегистрирована, вызовите метод регистрации");
						}
						else
						{
							throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найден фискальный модуль с номером {fmNumber}");
						}
						
					}
					else
					{
						throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найден фискальный модуль с РНМ {rnm}");
					}
                    
				}

				return module;
			}
		}

		public string ModelName => baseFiscalModule.ModelName;
		public string ModelVersion => baseFiscalModule.ModelVersion;
		private readonly string serviceVersion;

		public string ServiceVersion => serviceVersion;

		public int FFDVersion => baseFiscalModule.FFDVersion;

		private string fiscalModuleVersion = "---";
		/// <summary>
		/// Refreshed from the base module at the end of each Initialize.
		/// </summary>
		public string FiscalModuleVersion => fiscalModuleVersion;

		

		#region Информация из ОФД по запросу клиента (сохраняется в спец. хранилище)

		/// <summary>
		/// Доступные режимы налогообложения, полученные из ОФД
		/// </summary>
		private List<TaxSystemDTO> availTaxSystems = new List<TaxSystemDTO>();
		public List<TaxSystemDTO> AvailTaxSystems => availTaxSystems;

		/// <summary>
		/// Доступные признаки расчета, полученные из ОФД
		/// </summary>
		private List<CalcItemDTO> availCalcItems = new List<CalcItemDTO>();
		public List<CalcItemDTO> AvailCalcItems => availCalcItems;

		/// <summary>
		/// Доступные признаки отделов налогообложения
		/// </summary>
		private List<TaxDepartmentDTO> availTaxDepartments = new List<TaxDepartmentDTO>();
		public List<TaxDepartmentDTO> AvailTaxDepartments => availTaxDepartments;

		/// <summary>
		/// Доступные коды видов предпринимательской деятельности
		/// </summary>
		private List<BusinessTypeDTO> availBusinessTypes = new List<BusinessTypeDTO>();
		public List<BusinessTypeDTO> AvailBusinessTypes => availBusinessTypes;

		/// <summary>
		/// Доступные коды видов оказываемых услуг
		/// </summary>
		private List<ServiceTypeDTO> availServiceTypes = new List<ServiceTypeDTO>();
		public List<ServiceTypeDTO> AvailServiceTypes => availServiceTypes;

		#endregion

		/// <summary>
		/// Причины перерегистрации
		/// </summary>
		private readonly List<ReregistrationReasonDTO> reregistrationReasons = new List<ReregistrationReasonDTO>();
		public List<ReregistrationReasonDTO> ReregistrationReasons => reregistrationReasons;

		/// <summary>
		/// Доступные ставки НСП
		/// </summary>
		private readonly Dictionary<byte, TaxRateDTO> stRates = new Dictionary<byte, TaxRateDTO>();
		public Dictionary<byte, TaxRateDTO> StRates => stRates;

		/// <summary>
		/// Доступные ставки НДС
		/// </summary>
		private readonly Dictionary<byte, TaxRateDTO> vatRates = new Dictionary<byte, TaxRateDTO>();
		public Dictionary<byte, TaxRateDTO> VatRates => vatRates;

		/// <summary>
		/// Флаг, что информация из ОФД и ФНС загружена
		/// </summary>
		private bool restDataLoaded = false;
		/// <summary>
		/// Set only when service types load successfully in Initialize, or by SetServiceTypes. The
		/// other lists can fail to load while this stays true.
		/// </summary>
		public bool RestDataLoaded => restDataLoaded;

		/// <summary>
		/// Флаг, что ФР (все сервисы) остановлены
		/// </summary>
		private bool isDisposed = false;
		/// <summary>
		/// Set at the start of Dispose and never reset.
		/// </summary>
		public bool IsDisposed => isDisposed;

		/// <summary>
		/// Локальный провайдер даты и времени для критической информации
		/// </summary>
		private readonly IDateTimeProvider localDateTimeProvider = new LocalDateTimeProvider();

		/// <summary>
		/// initLock guards one-time initialization, printer creation and Dispose. dataLock guards
		/// the reference lists and dictionaries and is also exposed through DataLock for background
		/// tasks.
		/// </summary>
		private readonly object initLock = new object();
		private readonly object dataLock = new object();
		// ReSharper disable once InconsistentNaming
		private PrinterHelper printerInstance;
		/// <summary>
		/// Creates the printer on first access if the constructor did not.
		/// </summary>
		public PrinterHelper Printer
		{
			get
			{
				InitPrinterIfNeeded();
				return printerInstance;
			}
		}

		/// <summary>
		/// The lock ensures concurrent callers create only one PrinterHelper.
		/// </summary>
		private void InitPrinterIfNeeded()
		{
			lock (initLock)
			{
				if (printerInstance == null)
				{
					printerInstance = new PrinterHelper(this, null, globalPreferences, this.logger, baseFiscalModule.DataFolder);
				}
			}
		}

		private readonly ILogger logger;

		public ILogger Logger => logger;
		// Чтобы переносы строк были независимыми от ОС
		private const string LINE_BREAK = "\n";


		private readonly IDateTimeProvider dateTimeProvider;
		public IDateTimeProvider DateTimeProvider => dateTimeProvider;
		/// <summary>
		/// Throws whatever the configured provider throws; use NowUnsafe where a fallback is
		/// acceptable.
		/// </summary>
		public DateTime Now => dateTimeProvider.Now;

		/// <summary>
		/// Tries the configured clock and falls back to the local clock on any exception, so a
		/// failing internet time source does not block the caller.
		/// </summary>
		public DateTime NowUnsafe 
		{
			get
			{
				try
				{
					return Now;
				}
				catch
				{
					return localDateTimeProvider.Now;
				}
			}
		}

		/// <summary>
		/// Каталог базового фискального модуля
		/// </summary>
		public string DataFolder => Path.Combine(DATA_FOLDER, baseFiscalModule.Mode);

        #region Инициализация текущего фискального модуля

        /// <summary>
        /// Used only for its exceptions: it fails if initialization fails or if no registered
        /// module matches the current context.
        /// </summary>
        public void CheckStatus()
        {
	        InitializeIfNeeded();

	        var currentFM = CurrentFiscalModule; //может быть выброшено исключение
        }

        /// <summary>
        /// Initializes, resolves the module for the context, and authorizes in it before checking
        /// roles. A SYSTEM_ADMINISTRATOR passes every check. Otherwise the user needs the required
        /// role, except that COMP_ADMIN may also access FISCAL_REPORTS. Any other shortfall throws
        /// AccessError.
        /// </summary>
        public void CheckAccessRights(RoleTypeEnum requiredRole)
        {
	        InitializeIfNeeded();
	        var currentFM = CurrentFiscalModule; //может быть выброшено исключение
	        currentFM.AuthIfNeeded(); //Авторизация в данном фискальном модуле
			User user = currentFM.CurrentUser;
			if (user.Roles.Any(r => r.Type == RoleTypeEnum.SYSTEM_ADMINISTRATOR))
			{
				//Администратору все разрешено
				return;
			}

			if (user.Roles.All(r => r.Type != requiredRole))
			{
				if (requiredRole == RoleTypeEnum.FISCAL_REPORTS && user.Roles.Any(r => r.Type == RoleTypeEnum.COMP_ADMIN))
				{
					//Руководителю разрешен доступ к фискальным отчетам
					return;
				}
				throw new FiscalCoreException(FiscalErrorEnum.AccessError, "Недостаточно прав");
			}
		}


		#endregion Инициализация текущего фискального модуля

		/// <summary>
		/// Becomes true only after Initialize returns 0; it stays false if Initialize throws, so
		/// the next call tries again.
		/// </summary>
		private bool initialized;

		/// <summary>
		/// Инициализирует, если это нужно
		/// </summary>
		public void InitializeIfNeeded()
		{
			// Serializes first-time initialization; concurrent callers wait here and then see
			// initialized already set.
			lock (initLock)
			{
				if (!initialized)
				{
					int result = Initialize();
					if (result != 0)
					{
						throw new FiscalCoreException(FiscalErrorEnum.InitializationError,
							$"Error starting { baseFiscalModule.Mode } core, code " + result, result, 0);
					}
					initialized = true;
				}
			}
		}
        
        /// <summary>
        /// Runs under dataLock so background tasks that take DataLock never see half-loaded lists.
        /// The base module is initialized first, then the stored reference lists are restored, then
        /// the attached modules, then the rate dictionaries. Each list loads in its own try block:
        /// a read or parse failure is printed and leaves only that list cleared or partly filled.
        /// </summary>
        private int Initialize()
        {
	        lock (dataLock) //синхронизация с фоновыми задачами
	        {
				// Not wrapped in a try block: an exception here propagates out of
				// InitializeIfNeeded and leaves the core uninitialized.
				baseFiscalModule.Init(false);
				try
				{
					availTaxSystems.Clear();
					JArray jArrayTaxSystems = globalPreferences.GetJArray("availTaxSystems");
					foreach (JObject jTaxSystem in jArrayTaxSystems)
					{
						availTaxSystems.Add(TaxSystemDTO.FromJSON(jTaxSystem));
					}
				}
				catch (Exception e) { Console.WriteLine(e); }

				try
				{
					availCalcItems.Clear();
					JArray jArrayCalcItems = globalPreferences.GetJArray("availCalcItems");
					foreach (JObject jsonCalcItem in jArrayCalcItems)
					{
						availCalcItems.Add(CalcItemDTO.FromJSON(jsonCalcItem));
					}
				}
				catch (Exception e) { Console.WriteLine(e); }

				try
				{
					availTaxDepartments.Clear();
					JArray jArrayTaxDepartments = globalPreferences.GetJArray("availTaxDepartments");
					foreach (JObject jsonTaxDepartments in jArrayTaxDepartments)
					{
						availTaxDepartments.Add(TaxDepartmentDTO.FromJSON(jsonTaxDepartments));
					}
				}
				catch (Exception e) { Console.WriteLine(e); }

				try
				{
					availBusinessTypes.Clear();
					JArray jArrayBusinessTypes = globalPreferences.GetJArray("availBusinessTypes");
					foreach (JObject jsonBusinessTypes in jArrayBusinessTypes)
					{
						availBusinessTypes.Add(BusinessTypeDTO.FromJSON(jsonBusinessTypes));
					}
				}
				catch (Exception e) { Console.WriteLine(e); }

				try
				{
					availServiceTypes.Clear();
					JArray jArrayServiceTypes = globalPreferences.GetJArray("availServiceTypes");
					foreach (JObject jsonServiceTypes in jArrayServiceTypes)
					{
						availServiceTypes.Add(ServiceTypeDTO.FromJSON(jsonServiceTypes));
					}
					// Placed after the last list loads, so a failure reading service types leaves
					// RestDataLoaded false.
					restDataLoaded = true;
				}
				catch (Exception e) { Console.WriteLine(e); }

				// Параллельная инициализация модулей
				// Модули работают независимо и не зависят друг от друга
				Parallel.ForEach(fiscalModules, fiscalModule =>
				{
					try
					{
						fiscalModule.Init(true);
						fiscalModule.MonitoringFacade?.ClearEvents("Fiscal Core", fiscalModule.LogTag);
					}
					catch (Exception e)
					{
						fiscalModule.MonitoringFacade?.AddErrorEvent("Fiscal Core", fiscalModule.LogTag, e.Message);
						logger.Log(fiscalModule.Mode + "_" + fiscalModule.FiscalMemoryNumber, e);
					}
				});

				try
				{
					// Clearing drops the zero-code rate seeded by the constructor. If the stored
					// array cannot be read, the dictionary stays empty. A duplicate Code in the
					// stored array makes Add throw and keeps only the entries before it.
					stRates.Clear();
					var jArrayRates = globalPreferences.GetJArray("availSTTaxRates");
					foreach (JObject jRate in jArrayRates)
					{
						TaxRateDTO taxRate = TaxRateDTO.FromJSON(jRate);
						stRates.Add(taxRate.Code, taxRate);
					}
				}
				catch (Exception e) { Console.WriteLine(e); }

				try
				{
					vatRates.Clear();
					var jArrayRates = globalPreferences.GetJArray("availVATTaxRates");
					foreach (JObject jRate in jArrayRates)
					{
						TaxRateDTO taxRate = TaxRateDTO.FromJSON(jRate);
						vatRates.Add(taxRate.Code, taxRate);
					}
				}
				catch (Exception e) { Console.WriteLine(e); }
			}

            // Read after the lock is released; if Version throws, the exception escapes
            // InitializeIfNeeded and initialized stays false.
            fiscalModuleVersion = baseFiscalModule.Version;

            return 0;
        }

		/// <summary>
		/// The list is used by CurrentFiscalModule, GetFiscalModule and Dispose; it is not guarded
		/// by either lock.
		/// </summary>
		public void AddFiscalModule(BaseFiscalModuleWrapper module)
		{
			fiscalModules.Add(module);
		}

		public void RemoveFiscalModule(BaseFiscalModuleWrapper module)
		{
			fiscalModules.Remove(module);
		}

		public bool Initialized => initialized;

		/// <summary>
		/// Looks up a rate by its byte code in the dictionary for the tax type. For the blank
		/// engine a missing code 0 resolves to the zeroed default rate. Any other miss throws with
		/// the code in the message, so a caller never receives null from this method.
		/// </summary>
		public TaxRate GetTaxRate(TaxType taxType, byte tax)
		{
			TaxRateDTO value = null;
			switch (taxType)
			{
				case TaxType.VAT: vatRates.TryGetValue(tax, out value); break;
				case TaxType.ST: stRates.TryGetValue(tax, out value); break;
			}
			// The blank engine loads no rate lists; its receipts carry the zero default rate.
			if (value == null && tax == 0 && baseFiscalModule is IBlankFiscalModuleWrapper)
				return GetDefaultTaxRate(taxType);
			if (value == null)
			{
				if (taxType == TaxType.ST)
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найдена ставка НСП с кодом {tax}");
				}
				else
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найдена ставка НДС с кодом {tax}");
				}
			}

			return new TaxRate(taxType, value);
		}

		/// <summary>
		/// Looks up a rate by percentage instead of code and returns the first matching entry in
		/// dictionary enumeration order. For example, a tax of 12 with no entry whose Rate is 12
		/// throws "Не найдена ставка НДС 12%" for VAT. Unlike the byte overload, this has no
		/// blank-engine fallback.
		/// </summary>
		public TaxRate GetTaxRate(TaxType taxType, decimal tax)
		{
			TaxRateDTO value = null;
			switch (taxType)
			{
				case TaxType.VAT: value = vatRates.Values.FirstOrDefault(t => t.Rate == tax); break;
				case TaxType.ST: value = stRates.Values.FirstOrDefault(t => t.Rate == tax); break;
			}
			if (value == null)
			{
				if (taxType == TaxType.ST)
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найдена ставка НСП {tax}%");
				}
				else
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, $"Не найдена ставка НДС {tax}%");
				}
			}

			return new TaxRate(taxType, value);
		}

		/// <summary>
		/// The blank engine always gets a zeroed rate. Otherwise code 0 is preferred, then the
		/// first entry, and the method throws only when the dictionary for that type is empty.
		/// </summary>
		public TaxRate GetDefaultTaxRate(TaxType taxType)
		{
			if (baseFiscalModule is IBlankFiscalModuleWrapper)
			{
				return new TaxRate(taxType, new TaxRateDTO(0, 0, 0));
			}
			TaxRateDTO value = null;
			switch (taxType)
			{
				case TaxType.VAT: value = vatRates.Values.FirstOrDefault(t => t.Code == 0) ?? vatRates.Values.FirstOrDefault(); break;
				case TaxType.ST: value = stRates.Values.FirstOrDefault(t => t.Code == 0) ?? stRates.Values.FirstOrDefault(); break;
			}
			if (value == null)
			{
				if (taxType == TaxType.ST)
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Не найдена ставка НСП по умолчанию");
				}
				else
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Не найдена ставка НДС по умолчанию");
				}
			}

			return new TaxRate(taxType, value);
		}

		/// <summary>
		/// Returns a snapshot array; a tax type other than VAT or ST gives an empty array.
		/// </summary>
		public TaxRateDTO[] GetTaxRates(TaxType taxType)
		{
			switch (taxType)
			{
				case TaxType.VAT: return vatRates.Values.ToArray();
				case TaxType.ST: return stRates.Values.ToArray();
			}
			return new TaxRateDTO[0];
		}

		/// <summary>
		/// Получение расшифровки тарифа в строку
		/// </summary>
		/// <param name="taxType">Тип тарифа</param>
		/// <param name="tax">Тариф</param>
		/// <returns>Название тарифа</returns>
		public string GetTaxRateString(TaxType taxType, byte tax)
		{
			// GetTaxRate throws for unknown codes instead of returning null, so the empty-string
			// fallback applies only when the rate's Name is null.
			return GetTaxRate(taxType, tax)?.Name ?? string.Empty;
		}

		/// <summary>
		/// Вызывается после получения доступных режимов налогообложения из ОФД
		/// </summary>
		/// <param name="availTaxSystems"></param>
		public void SetTaxSystems(List<TaxSystemDTO> availTaxSystems)
        {
			lock (dataLock)
			{
				this.availTaxSystems = availTaxSystems;
				JArray jArrayTaxSystems = new JArray();
				foreach (TaxSystemDTO taxSystem in availTaxSystems)
				{
					jArrayTaxSystems.Add(taxSystem.ToJSON());
				}

				if (!globalPreferences.Set("availTaxSystems", jArrayTaxSystems))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for taxSystems, please try again later");
				}
			}
		}

		/// <summary>
		/// Вызывается после получения доступных признаков ставок расчета из ОФД
		/// </summary>
		/// <param name="availCalcItems"></param>
		public void SetCalcItems(List<CalcItemDTO> availCalcItems)
        {
			lock (dataLock)
			{
				this.availCalcItems = availCalcItems;
				JArray jArrayCalcItems = new JArray();
				foreach (CalcItemDTO calcItem in availCalcItems)
				{
					jArrayCalcItems.Add(calcItem.ToJSON());
				}

				if (!globalPreferences.Set("availCalcItems", jArrayCalcItems))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for calcItems, please try again later");
				}
			}
		}

		/// <summary>
		/// Вызывается после получения доступных признаков отделов налогообложения из ОФД
		/// </summary>
		/// <param name="availTaxDepartments"></param>
		public void SetTaxDepartments(List<TaxDepartmentDTO> availTaxDepartments)
		{
			lock (dataLock)
			{
				this.availTaxDepartments = availTaxDepartments;
				JArray jArrayTaxDepartments = new JArray();
				foreach (TaxDepartmentDTO taxDepartments in availTaxDepartments)
				{
					jArrayTaxDepartments.Add(taxDepartments.ToJSON());
				}

				if (!globalPreferences.Set("availTaxDepartments", jArrayTaxDepartments))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for taxDepartments, please try again later");
				}
			}
		}

		/// <summary>
		/// Вызывается после получения доступных кодов видов предпринимательской деятельности из ОФД
		/// </summary>
		/// <param name="availBusinessTypes"></param>
		public void SetBusinessTypes(List<BusinessTypeDTO> availBusinessTypes)
		{
			lock (dataLock)
			{
				this.availBusinessTypes = availBusinessTypes;
				JArray jArrayBusinessTypes = new JArray();
				foreach (BusinessTypeDTO businessTypes in availBusinessTypes)
				{
					jArrayBusinessTypes.Add(businessTypes.ToJSON());
				}

				if (!globalPreferences.Set("availBusinessTypes", jArrayBusinessTypes))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for businessTypes, please try again later");
				}
			}
		}

		/// <summary>
		/// Вызывается после получения доступных кодов типов услуг и национальной платежной системы из ФНС
		/// </summary>
		/// <param name="availServiceTypes"></param>
		public void SetServiceTypes(List<ServiceTypeDTO> availServiceTypes)
		{
			lock (dataLock)
			{
				this.availServiceTypes = availServiceTypes;
				JArray jArrayServiceTypes = new JArray();
				foreach (ServiceTypeDTO serviceTypes in availServiceTypes)
				{
					jArrayServiceTypes.Add(serviceTypes.ToJSON());
				}

				if (!globalPreferences.Set("availServiceTypes", jArrayServiceTypes))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for serviceTypes, please try again later");
				}
				// Set only after a successful write; a failed write throws before reaching this
				// line.
				restDataLoaded = true;
			}
		}

		public string GetTaxSystemName(short value)
		{
			lock (dataLock)
			{
				// Unknown values fall back to their number as text, so receipts still show
				// something before reference data is loaded.
				TaxSystemDTO taxSystem = availTaxSystems.FirstOrDefault(t => t.BitNumber == value);
				if (taxSystem == null)
				{
					return value.ToString();
				}
				return taxSystem.Name;
			}
		}

		/// <summary>
		/// Each byte is widened to short and resolved through GetTaxSystemName, which re-enters
		/// dataLock on the same thread (Monitor locks are reentrant). Names are joined with "\n".
		/// Example: bytes {1, 3}, where only 1 is known as "A", give "A\n3". An empty array gives
		/// "".
		/// </summary>
		public string GetTaxSystemNames(byte[] taxSystems)
		{
			lock (dataLock)
			{
				string result = "";
				foreach (byte taxSystem in taxSystems)
				{
					string name = GetTaxSystemName(taxSystem);
					if (result.Length > 0)
					{
						result += LINE_BREAK;
					}
					result = result + (name);
				}

				return result;
			}
		}

		public string GetCalcTypeName(short value)
		{
			lock (dataLock)
			{
				CalcItemDTO calcItem = availCalcItems.FirstOrDefault(t => t.BitNumber == value);
				if (calcItem == null)
				{
					return value.ToString();
				}

				return calcItem.Name;
			}
		}

		/// <summary>
		/// Codes 0 to 4 map to fixed labels; any other code gives an empty string.
		/// </summary>
		public string GetPayTypeName(byte value)
		{
			switch (value)
			{
				case 0: return "ПОЛНЫЙ РАСЧЁТ";
				case 1: return "ПРЕДОПЛАТА";
				case 2: return "ЧАСТИЧНЫЙ РАСЧЁТ";
				case 3: return "КРЕДИТ";
				case 4: return "ПОСТОПЛАТА";
				default: return "";
			}
		}

		/// <summary>
		/// Fixed map with keys 0 to 3 only, built from GetPayName.
		/// </summary>
		public static IDictionary<int, string> GetPayNames()
		{
			var result = new Dictionary<int, string>();
			result.Add(0, GetPayName(0));
			result.Add(1, GetPayName(1));
			result.Add(2, GetPayName(2));
			result.Add(3, GetPayName(3));
			return result;
		}

		/// <summary>
		/// Unlike GetPayTypeName, an unknown value returns its number as text rather than an empty
		/// string.
		/// </summary>
		public static string GetPayName(int value)
		{
			switch (value)
			{
				case 0: return "Наличные";
				case 1: return "Безналичные";
				case 2: return "Предоплата";
				case 3: return "Постоплата";
				default: return value.ToString();
			}
		}

		/// <summary>
		/// Tests each reason's BitNumber against the mask with isBitSet. Each matching reason
		/// becomes a "- Name" line, and lines are joined with "\n" in list order. Example: a mask
		/// with the bits for reasons 0 and 2 gives two lines, the address change first. A mask with
		/// none of the bits set gives "".
		/// </summary>
		public string GetReregistrationReasons(long value)
		{
			lock (dataLock)
			{
				string result = "";
				foreach (ReregistrationReasonDTO reason in reregistrationReasons)
				{
					if (value.isBitSet(reason.BitNumber))
					{
						if (result.Length > 0)
						{
							result += LINE_BREAK;
						}
						result = result + "- " + reason.Name;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Matches on Code; an unknown id returns the id as text. GetBusinessTypeName and
		/// GetServiceTypeName below work the same way on their own lists.
		/// </summary>
		public string GetTaxDepartmentName(long id)
		{
			lock (dataLock)
			{
				TaxDepartmentDTO taxDepartment = availTaxDepartments.FirstOrDefault(t => t.Code == id);
				if (taxDepartment == null)
				{
					return id.ToString();
				}

				return taxDepartment.Name;
			}
		}

		public string GetBusinessTypeName(long id)
		{
			lock (dataLock)
			{
				BusinessTypeDTO businessTypeFind = availBusinessTypes.FirstOrDefault(t => t.Code == id);
				if (businessTypeFind == null)
				{
					return id.ToString();
				}

				return businessTypeFind.Name;
			}
		}

		public string GetServiceTypeName(long id)
		{
			lock (dataLock)
			{
				ServiceTypeDTO serviceTypeFind = availServiceTypes.FirstOrDefault(t => t.Code == id);
				if (serviceTypeFind == null)
				{
					return id.ToString();
				}

				return serviceTypeFind.Name;
			}
		}

		/// <summary>
		/// Вызывается после получения доступных ставок НДС и НСП из ОФД
		/// </summary>
		/// <param name="vat"></param>
		/// <param name="st"></param>
		public void SetTaxRates(List<TaxRateDTO> vat, List<TaxRateDTO> st)
		{
			lock (dataLock)
			{
				vatRates.Clear();
				foreach (TaxRateDTO rate in vat)
				{
					vatRates.Add(rate.Code, rate);
				}

				stRates.Clear();
				foreach (TaxRateDTO rate in st)
				{
					stRates.Add(rate.Code, rate);
				}

				JArray jArray = new JArray();
				foreach (TaxRateDTO rate in vat)
				{
					jArray.Add(rate.ToJSON());
				}

				if (!globalPreferences.Set("availVATTaxRates", jArray))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for availVATTaxRates, please try again later");
				}

				jArray = new JArray();
				foreach (TaxRateDTO rate in st)
				{
					jArray.Add(rate.ToJSON());
				}

				if (!globalPreferences.Set("availSTTaxRates", jArray))
				{
					throw new FiscalCoreException(FiscalErrorEnum.InternalError,
						"Storage error for availSTTaxRates, please try again later");
				}
			}
		}

		/// <summary>
		/// Checks by code under dataLock; a tax type other than VAT or ST is never valid.
		/// </summary>
		public bool IsValidTaxRate(TaxType taxType, byte taxNum)
		{
			lock (dataLock)
			{
				switch (taxType)
				{
					case TaxType.VAT:
						return vatRates.ContainsKey(taxNum);
					case TaxType.ST:
						return stRates.ContainsKey(taxNum);
				}
			}
			return false;
		}

		/// <summary>
		/// Holds initLock so it cannot interleave with lazy printer creation or InitializeIfNeeded.
		/// The disposed flag is set first and the printer is released. Attached modules are then
		/// stopped in parallel, with each failure only logged. The list is emptied, and the base
		/// module and clock provider are stopped last, because the attached modules may depend on
		/// them.
		/// </summary>
		public void Dispose()
		{
			lock (initLock)
			{
				isDisposed = true;
				printerInstance?.Dispose();
				printerInstance = null;

				//Отключение устройств
				Parallel.ForEach(fiscalModules, new ParallelOptions { MaxDegreeOfParallelism = 50 }, module =>
				{
					try
					{
						module.Stop();
					}
					catch (Exception e)
					{
						logger.Log(module.Mode, e);
					}
				});

				// After clearing, CurrentFiscalModule can no longer resolve any module for a
				// request.
				fiscalModules.Clear();
				baseFiscalModule?.Stop();
				dateTimeProvider?.Dispose();
			}
		}
	}
}
