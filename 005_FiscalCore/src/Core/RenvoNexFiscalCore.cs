/*
 * Holds the shared state of a fiscal service: its base fiscal module, the list of every fiscal
 * module, the reference tables, the tax rates, the clock, the network settings and a lazily
 * created printer helper. The constructor reads stored preferences, then starts background init of
 * each module and, when allowed, creates the printer. A caller must run InitializeIfNeeded,
 * directly or through CheckStatus or CheckAccessRights, before the reference tables and rates come
 * from storage. Each request picks its module through a per-thread RequestContext. Setters write
 * to the in-memory state and to the preference storage under dataLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Commons.DTO;
using Commons.MonitoringFacade;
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

namespace FiscalCore.Core {
	public class RenvoNexFiscalCore : IStatusService, IDisposable, IDateTimeSource {
		/// <summary>
		/// All three folders are fixed once per process from the application base directory;
		/// DataFolder below adds the module mode as a subfolder of DATA_FOLDER.
		/// </summary>
		public static readonly string BASE_FOLDER = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string DATA_FOLDER = Path.Combine(BASE_FOLDER, "data");
		public static readonly string SETTINGS_FOLDER = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings");

		private readonly IFiscalService taxService;
		private readonly BaseFiscalModuleWrapper baseFiscalModule;
		private readonly ILogger logger;
		private readonly PreferenceStorage globalPreferences;
		/// <summary>
		/// Separate local clock used by NowUnsafe when the configured provider throws, so a failing
		/// internet clock still yields a time.
		/// </summary>
		private readonly IDateTimeProvider localDateTimeProvider = new LocalDateTimeProvider();
		private readonly List<BaseFiscalModuleWrapper> fiscalModules = new List<BaseFiscalModuleWrapper>();
		private readonly IDateTimeProvider dateTimeProvider;

		/// <summary>
		/// initLock guards one-time initialization, lazy printer creation and Dispose; dataLock
		/// guards the reference lists and rate dictionaries. InitializeIfNeeded takes initLock and
		/// then dataLock, so code that needs both should take them in that order.
		/// </summary>
		private readonly object initLock = new object();
		private readonly object dataLock = new object();
		private PrinterHelper printerInstance;

		/// <summary>
		/// When true, CurrentFiscalModule refuses requests that name neither a registration number
		/// nor a fiscal memory number instead of falling back to the first module.
		/// </summary>
		private readonly bool forceFmNumbers;
		private NetworkConfig networkConfig = null;

		/// <summary>
		/// Both dictionaries are keyed by TaxRateDTO.Code, so each code maps to one rate; Add
		/// throws on a repeated code.
		/// </summary>
		private readonly Dictionary<byte, TaxRateDTO> stRates = new Dictionary<byte, TaxRateDTO>();
		private readonly Dictionary<byte, TaxRateDTO> vatRates = new Dictionary<byte, TaxRateDTO>();
		private List<TaxSystemDTO> availTaxSystems = new List<TaxSystemDTO>();
		private List<CalcItemDTO> availCalcItems = new List<CalcItemDTO>();
		private List<TaxDepartmentDTO> availTaxDepartments = new List<TaxDepartmentDTO>();
		private List<BusinessTypeDTO> availBusinessTypes = new List<BusinessTypeDTO>();
		private List<ServiceTypeDTO> availServiceTypes = new List<ServiceTypeDTO>();
		private readonly List<ReregistrationReasonDTO> reregistrationReasons = new List<ReregistrationReasonDTO>();

		private readonly string serviceVersion;
		/// <summary>
		/// Stays "---" if reading the module version fails in the constructor, until Initialize
		/// refreshes it.
		/// </summary>
		private string fiscalModuleVersion = "---";
		private bool initialized = false;
		/// <summary>
		/// Set only when the service type list loads or is saved without error; the other lists do
		/// not affect it.
		/// </summary>
		private bool restDataLoaded = false;
		private bool isDisposed = false;

		public RenvoNexFiscalCore(IFiscalService taxService, 
			BaseFiscalModuleWrapper fiscalModule) {
			// The logger comes from taxService before anything else, because the background init
			// and printer steps below log through it.
			logger = taxService.Logger;
			this.taxService = taxService;
			baseFiscalModule = fiscalModule;

			//стандартные ставки
			stRates.Add(0, new TaxRateDTO(0, 0, 0m));    //без НСП
			// Code 0 means no tax in both tables, so lookups of code 0 work before Initialize.
			// Initialize clears these dictionaries and replaces them with stored rates.
			vatRates.Add(0, new TaxRateDTO(0, 0, 0m));   //без НДС

			//Причины перерегистрации
			reregistrationReasons.Add(new ReregistrationReasonDTO(0, "Изменение адреса и (или) места установки (применения) контрольно-кассовой машины"));
			// Each reason's first argument is the BitNumber that GetReregistrationReasons tests
			// against its bitmask argument.
			reregistrationReasons.Add(new ReregistrationReasonDTO(1, "Изменение параметров налогообложения"));
			reregistrationReasons.Add(new ReregistrationReasonDTO(2, "Изменение реквизитов пользователя контрольно-кассовой машины"));
			reregistrationReasons.Add(new ReregistrationReasonDTO(3, "Изменение версии модели ККМ"));

			// Preferences are separated per module mode, so cores for different modes do not share
			// stored settings.
			globalPreferences = PreferenceStorage.Create("FiscalCorePreferences_" + fiscalModule.Mode);
			// The module is given this core before the data update and the reads below.
			fiscalModule.SetFiscalCore(this);
			try {
				serviceVersion = Helper.GetServiceVersion();
			} catch {
				serviceVersion = "0.0.0.1";
			}
			// Runs before networkConfig and coreSettings are read, so those reads see any updated
			// stored data.
			UpdateManager.PerformDataUpdate(this);

			//Сетевые параметры
			try {
				// Any failure to read or parse the stored config is swallowed; a null result falls
				// through to the module's default config below.
				networkConfig = NetworkConfig.FromJSON(globalPreferences.GetJObject("networkConfig"));
			} catch { }
			if(networkConfig == null)
				networkConfig = fiscalModule.GetDefaultNetworkConfig();

			try {
				fiscalModuleVersion = fiscalModule.Version;
			} catch { }

			try {
				//время
				dateTimeProvider = new LocalDateTimeProvider();
				JObject coreSettings = globalPreferences.GetJObject("coreSettings");
				if(coreSettings != null) {
					// Internet time is used only when useInternetTime is present and true; a
					// missing internetTimeServer becomes an empty string passed to the provider.
					if(coreSettings.ContainsKey("useInternetTime") && coreSettings.getBool("useInternetTime")) {
						string timeServer = coreSettings.ContainsKey("internetTimeServer") ? coreSettings.getString("internetTimeServer") : string.Empty;
						dateTimeProvider = InternetDateTimeProvider.GetInstance(logger, timeServer);
					}
					forceFmNumbers = coreSettings.ContainsKey("forceFmNumbers") && coreSettings.getBool("forceFmNumbers");
				}
			} catch(Exception e) {
				// Unlike the other steps, a failure here is printed and rethrown, so the
				// constructor fails.
				Console.WriteLine(e);
				throw;
			}

			fiscalModules.AddRange(BaseFiscalModule.GetFiscalModules());
			// Background init runs at most 25 modules at once. A failure in one module is logged
			// under its mode and does not stop the others or the constructor.
			Parallel.ForEach(fiscalModules, new ParallelOptions() { MaxDegreeOfParallelism = 25 }, (BaseFiscalModuleWrapper module) => {
				try {
					module.InitBackground();
				} catch(Exception e) {
					logger.Log(module.Mode, e);
				}
			});

			//пытаемся сразу инициализировать принтер, если можно без лишних запросов
			if(PrinterHelper.ShouldInitBackground(globalPreferences, baseFiscalModule.DataFolder)) {
				try {
					InitPrinterIfNeeded();
				} catch(Exception e) {
					logger.Log(BaseFiscalModule.Mode, e);
				}
			}
		}

		public PreferenceStorage GlobalPreferences => globalPreferences;

		public object DataLock => dataLock;

		public NetworkConfig NetworkConfig {
			get => networkConfig;
			set {
				try {
					// The value is stored before the field is assigned, so a storage failure
					// leaves the old config in memory. The exception thrown for a false result is
					// caught just below and rewrapped with the same message.
					if(!globalPreferences.Set("networkConfig", value.ToJSON()))
						throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for network config, please try again later");
				} catch(Exception e) {
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, e.Message);
				}
				networkConfig = value;
			}
		}

		public IFiscalService TaxService => taxService;

		public BaseFiscalModuleWrapper BaseFiscalModule => baseFiscalModule;

		public BaseFiscalModuleWrapper[] FiscalModules => fiscalModules.ToArray();

		public bool ForceFmNumbers => forceFmNumbers;

		public void ProcessAfterInit() {
			baseFiscalModule.ProcessAfterInit(fiscalModules);
        }

		/// <summary>
		/// ThreadStatic gives each thread its own context, so SetCurrentContext must run on the
		/// same thread that later reads CurrentFiscalModule. Nothing here clears it, so a pooled
		/// thread keeps the last context set on it.
		/// </summary>
		[ThreadStatic]
		private static RequestContext requestContext;

		public void SetCurrentContext(RequestContext context) {
			requestContext = context;
		}

		public RequestContext GetCurrentContext() {
			// A thread with no context gets a shared context whose three arguments are null,
			// instead of a null reference.
			return requestContext ?? emptyContext;
		}

		public BaseFiscalModuleWrapper GetFiscalModule(string fmNumber) {
			// Modules whose FiscalMemoryNumber is null are skipped. The first match wins, and no
			// match throws GENERAL_ERROR with the number in the message.
			return fiscalModules.FirstOrDefault(f => f.FiscalMemoryNumber?.Equals(fmNumber) ?? false) ?? throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Не найден ФМ " + fmNumber);
		}

		private static readonly RequestContext emptyContext = new RequestContext(null, null, null);

		public BaseFiscalModuleWrapper CurrentFiscalModule {
			get {
				// The registration number takes priority: when both it and an FM number are given,
				// only the registration number is used. If neither is given, forceFmNumbers set
				// makes this throw, otherwise the first module in the list is chosen.
				string rnm = requestContext?.RegistrationNumber;
				string fmNumber = requestContext?.FmNumber;
				BaseFiscalModuleWrapper fiscalModule;
				if(string.IsNullOrEmpty(rnm)) {
					if(string.IsNullOrEmpty(fmNumber)) {
						if(forceFmNumbers)
							throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Не указан номер ФМ/РНМ");
						fiscalModule = fiscalModules.FirstOrDefault();
					} else {
						fiscalModule = fiscalModules.FirstOrDefault(f => f.FiscalMemoryNumber?.Equals(fmNumber) ?? false);
					}
				} else {
					fiscalModule = fiscalModules.FirstOrDefault(f => f.RegistrationData?.RegistrationNumber.Equals(rnm) ?? false);
					
				}
				// The static CurrentModule is assigned before the null check, so it becomes null
				// when no module matched and the getter then throws.
				BaseFiscalModuleWrapper.CurrentModule = fiscalModule;
				// The message depends on which key was given. No keys means no module is
				// registered, an FM number means that number was not found, and a registration
				// number means that number was not found.
				return fiscalModule ?? throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, string.IsNullOrEmpty(rnm) ? (string.IsNullOrEmpty(fmNumber) ? "ККМ не зарегистрирована, вызовите метод регистрации" : "Не найден фискальный модуль с номером " + fmNumber) : "Не найден фискальный модуль с РНМ " + rnm);
			}
		}

		public string ModelName => baseFiscalModule.ModelName;

		public string ModelVersion => baseFiscalModule.ModelVersion;

		public string ServiceVersion => serviceVersion;

		public int FFDVersion => baseFiscalModule.FFDVersion;

		public string FiscalModuleVersion => fiscalModuleVersion;

		public List<TaxSystemDTO> AvailTaxSystems => availTaxSystems;

		public List<CalcItemDTO> AvailCalcItems => availCalcItems;

		public List<TaxDepartmentDTO> AvailTaxDepartments => availTaxDepartments;

		public List<BusinessTypeDTO> AvailBusinessTypes => availBusinessTypes;

		public List<ServiceTypeDTO> AvailServiceTypes => availServiceTypes;

		public List<ReregistrationReasonDTO> ReregistrationReasons => reregistrationReasons;

		public Dictionary<byte, TaxRateDTO> StRates => stRates;

		public Dictionary<byte, TaxRateDTO> VatRates => vatRates;

		public bool RestDataLoaded => restDataLoaded;

		public bool IsDisposed => isDisposed;

		public PrinterHelper Printer {
			get {
				// Every access goes through the locked lazy check, so concurrent first callers get
				// one shared instance.
				InitPrinterIfNeeded();
				return printerInstance;
			}
		}

		private void InitPrinterIfNeeded() {
			lock(initLock) {
				if(printerInstance == null) {
					// Created with a null second argument and the base module's data folder; later
					// calls reuse this instance until Dispose nulls it.
					printerInstance = new PrinterHelper(this, null, globalPreferences, logger, baseFiscalModule.DataFolder);
				}
			}
		}

		public ILogger Logger => logger;

		public IDateTimeProvider DateTimeProvider => dateTimeProvider;

		/// <summary>
		/// Can throw if the configured provider fails; use NowUnsafe where a time is always needed.
		/// </summary>
		public DateTime Now => dateTimeProvider.Now;

		public DateTime NowUnsafe {
			get {
				try {
					return Now;
				} catch {
					return localDateTimeProvider.Now;
				}
			}
		}

		public string DataFolder => Path.Combine(DATA_FOLDER, baseFiscalModule.Mode);

		public void CheckStatus() {
			InitializeIfNeeded();
			// Reading CurrentFiscalModule is the check: it throws when the request's module cannot
			// be resolved.
			var _ = CurrentFiscalModule;
		}

		public void CheckAccessRights(RoleTypeEnum requiredRole) {
			InitializeIfNeeded();
			BaseFiscalModuleWrapper fm = CurrentFiscalModule;
			fm.AuthIfNeeded();
			// An Administrator role passes any check. Otherwise at least one role must equal
			// requiredRole; a user with no roles makes All return true and is denied.
			if(fm.CurrentUser.Roles.Any(r => r.Type==RoleTypeEnum.Administrator)) return;
			if(fm.CurrentUser.Roles.All(r => r.Type != requiredRole))
				throw new FiscalCoreException(FiscalErrorEnum.ACCESS_DENIED, "Недостаточно прав");
		}

		public void InitializeIfNeeded() {
			lock(initLock) {
				// initialized becomes true only after a zero result, so a failed start is retried
				// on the next call.
				if(initialized) return;
				int res = Initialize();
				if(res != 0) throw new FiscalCoreException(FiscalErrorEnum.NOT_INITIALIZED, "Error starting " + baseFiscalModule.Mode + " core, code " + res, res, 0);
				initialized = true;
			}
		}

		private int Initialize() {
			lock(dataLock) {
				// The base module is initialized with false, while the modules in the list get
				// true further down.
				baseFiscalModule.Init(false);
				try {
					// Each reference list is cleared and reloaded in its own try. A missing or
					// malformed stored array leaves only that list empty or partly filled, writes
					// the error to the console, and lets initialization go on.
					availTaxSystems.Clear();
					JArray array = globalPreferences.GetJArray("availTaxSystems");
					foreach(JToken token in array) {
						availTaxSystems.Add(TaxSystemDTO.FromJSON((JObject)token));
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
				try {
					availCalcItems.Clear();
					JArray array = globalPreferences.GetJArray("availCalcItems");
					foreach(JToken token in array) {
						availCalcItems.Add(CalcItemDTO.FromJSON((JObject)token));
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
				try {
					availTaxDepartments.Clear();
					JArray array = globalPreferences.GetJArray("availTaxDepartments");
					foreach(JToken token in array) {
						availTaxDepartments.Add(TaxDepartmentDTO.FromJSON((JObject)token));
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
				try {
					availBusinessTypes.Clear();
					JArray array = globalPreferences.GetJArray("availBusinessTypes");
					foreach(JToken token in array) {
						availBusinessTypes.Add(BusinessTypeDTO.FromJSON((JObject)token));
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
				try {
					availServiceTypes.Clear();
					JArray array = globalPreferences.GetJArray("availServiceTypes");
					foreach(JToken token in array) {
						availServiceTypes.Add(ServiceTypeDTO.FromJSON((JObject)token));
					}
					restDataLoaded = true;
				} catch(Exception e) {
					Console.WriteLine(e);
				}

				// Unlike the constructor, this loop sets no parallelism limit. Success clears the
				// module's monitoring events, and failure records an error event with the message
				// and logs it under mode_FMnumber. Neither case stops the other modules.
				Parallel.ForEach(fiscalModules, fiscalModule => {
					try {
						fiscalModule.Init(true);
						fiscalModule.MonitoringFacade?.ClearEvents("Fiscal Core", fiscalModule.LogTag);
					} catch(Exception e) {
						fiscalModule.MonitoringFacade?.AddErrorEvent("Fiscal Core", fiscalModule.LogTag, e.Message);
						logger.Log(fiscalModule.Mode + "_" + fiscalModule.FiscalMemoryNumber, e);
					}
				});

				try {
					//налоговые ставки
					stRates.Clear();
					JArray array = globalPreferences.GetJArray("availSTTaxRates");
					foreach(JToken token in array) {
						TaxRateDTO dto = TaxRateDTO.FromJSON((JObject)token);
						stRates.Add(dto.Code, dto);
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
				try {
					vatRates.Clear();
					JArray array = globalPreferences.GetJArray("availVATTaxRates");
					foreach(JToken token in array) {
						TaxRateDTO dto = TaxRateDTO.FromJSON((JObject)token);
						vatRates.Add(dto.Code, dto);
					}
				} catch(Exception e) {
					Console.WriteLine(e);
				}
			}

			// Runs outside dataLock, after module init, so the version reflects the initialized
			// base module.
			fiscalModuleVersion = baseFiscalModule.Version;

			return 0;
		}

		public void AddFiscalModule(BaseFiscalModuleWrapper module) {
			// Neither method takes a lock, and removing a module does not call Stop on it.
			fiscalModules.Add(module);
		}
		
		public void RemoveFiscalModule(BaseFiscalModuleWrapper module) {
			fiscalModules.Remove(module);
		}

		public TaxRate GetTaxRate(TaxType taxType, byte tax) {
			TaxRateDTO dto = null;
			switch(taxType) {
				case TaxType.VAT:
					// A type other than VAT or ST leaves dto null and ends in the VAT "not found"
					// error.
					vatRates.TryGetValue(tax, out dto);
					break;
				case TaxType.ST:
					stRates.TryGetValue(tax, out dto);
					break;
			}
			if(dto == null) {
				if(TaxType.ST == taxType)
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, $"Не найдена ставка НСП с кодом {tax}");
				throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, $"Не найдена ставка НДС с кодом {tax}");
			}
			return new TaxRate(taxType, dto);
		}

		public TaxRate GetTaxRate(TaxType taxType, decimal tax) {
			TaxRateDTO dto = null;
			switch (taxType) {
				case TaxType.VAT:
					// Decimal equality ignores scale, so 20m matches a stored 20.00m. The first
					// match in dictionary order wins if several codes share a rate.
					dto = vatRates.Values.FirstOrDefault(t => t.Rate == tax);
					break;
				case TaxType.ST:
					dto = stRates.Values.FirstOrDefault(t => t.Rate == tax);
					break;
			}
			if(dto == null) {
				if(TaxType.ST == taxType)
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, $"Не найдена ставка НСП {tax}%");
				throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, $"Не найдена ставка НДС {tax}%");
			}
			return new TaxRate(taxType, dto);
		}

		public TaxRate GetDefaultTaxRate(TaxType taxType) {
			// A blank module always gets a zero rate built on the spot, without consulting the
			// rate tables.
			if(BaseFiscalModule is IBlankFiscalModuleWrapper) {
				return new TaxRate(taxType, new TaxRateDTO(0, 0, 0m));
			}

			TaxRateDTO dto = null;
			switch(taxType) {
				case TaxType.VAT:
					// Code 0 is preferred. Without it the first entry in dictionary order is used,
					// and an empty table throws below.
					dto = vatRates.Values.FirstOrDefault(t => t.Code == 0) ?? vatRates.Values.FirstOrDefault();
					break;
				case TaxType.ST:
					dto = stRates.Values.FirstOrDefault(t => t.Code == 0) ?? stRates.Values.FirstOrDefault();
					break;
			}
			if(dto == null) {
				if(TaxType.ST == taxType)
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Не найдена ставка НСП по умолчанию");
				throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Не найдена ставка НДС по умолчанию");
			}
			return new TaxRate(taxType, dto);
		}

		public TaxRateDTO[] GetTaxRates(TaxType taxType) {
			switch(taxType) {
				case TaxType.VAT:
					// Returns a snapshot array, so later SetTaxRates calls do not change it. An
					// unknown type gets an empty array.
					return vatRates.Values.ToArray();
				case TaxType.ST:
					return stRates.Values.ToArray();
				default:
					return new TaxRateDTO[0];
			}
		}

		public string GetTaxRateString(TaxType taxType, byte tax) {
			// GetTaxRate throws for an unknown code rather than returning null, so this also
			// throws instead of returning an empty string.
			return GetTaxRate(taxType, tax)?.Name ?? string.Empty;
		}

		public void SetTaxSystems(List<TaxSystemDTO> availTaxSystems) {
			lock(dataLock) {
				// The caller's list becomes the live list without a copy, before it is persisted.
				// If storage fails, memory already holds the new list even though the method
				// throws. The other Set methods below follow the same order.
				this.availTaxSystems = availTaxSystems;
				JArray array = new JArray();
				foreach(TaxSystemDTO dto in availTaxSystems) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availTaxSystems", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for taxSystems, please try again later");
			}
		}

		public void SetCalcItems(List<CalcItemDTO> availCalcItems) {
			lock (dataLock) {
				this.availCalcItems = availCalcItems;
				JArray array = new JArray();
				foreach(CalcItemDTO dto in availCalcItems) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availCalcItems", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for calcItems, please try again later");
			}
		}

		public void SetTaxDepartments(List<TaxDepartmentDTO> availTaxDepartments) {
			lock (dataLock) {
				this.availTaxDepartments = availTaxDepartments;
				JArray array = new JArray();
				foreach(TaxDepartmentDTO dto in availTaxDepartments) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availTaxDepartments", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for taxDepartments, please try again later");
			}
		}

		public void SetBusinessTypes(List<BusinessTypeDTO> availBusinessTypes) {
			lock (dataLock) {
				this.availBusinessTypes = availBusinessTypes;
				JArray array = new JArray();
				foreach(BusinessTypeDTO dto in availBusinessTypes) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availBusinessTypes", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for businessTypes, please try again later");
			}
		}

		public void SetServiceTypes(List<ServiceTypeDTO> availServiceTypes) {
			lock (dataLock) {
				this.availServiceTypes = availServiceTypes;
				JArray array = new JArray();
				foreach(ServiceTypeDTO dto in availServiceTypes) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availServiceTypes", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for serviceTypes, please try again later");
				// Set only after the save succeeds; a storage failure throws before this line,
				// although the list was already swapped in.
				restDataLoaded = true;
			}
		}

		public string GetTaxSystemName(short value) {
			lock (dataLock) {
				// An unknown BitNumber falls back to the number as text, for example 3 becomes
				// "3".
				return availTaxSystems.FirstOrDefault(t => t.BitNumber == value)?.Name ?? value.ToString();
			}
		}

		public string GetTaxSystemNames(byte[] taxSystems) {
			lock (dataLock) {
				string res = "";
				foreach(byte value in taxSystems) {
					// The nested call takes dataLock again on the same thread, which Monitor
					// allows. Names are joined with newlines, and an empty array gives "".
					string taxSystem = GetTaxSystemName(value);
					if(res.Length > 0)
						res += "\n";
					res += taxSystem;
				}
				return res;
			}
		}
		
		public string GetCalcTypeName(short value) {
			lock (dataLock) {
				return availCalcItems.FirstOrDefault(t => t.BitNumber == value)?.Name ?? value.ToString();
			}
		}

		public string GetPayTypeName(byte value) {
			// Codes 0 to 4 have names; any other code gives an empty string.
			switch(value) {
				case 0: return "ПОЛНЫЙ РАСЧЁТ";
				case 1: return "ПРЕДОПЛАТА";
				case 2: return "ЧАСТИЧНЫЙ РАСЧЁТ";
				case 3: return "КРЕДИТ";
				case 4: return "ПОСТОПЛАТА";
				default: return "";
			}
		}

		/// <summary>
		/// Covers codes 0 to 3 only, using GetPayName for each name.
		/// </summary>
		public static IDictionary<int, string> GetPayNames() {
			Dictionary<int, string> value = new Dictionary<int, string>();
			value.Add(0, GetPayName(0));
			value.Add(1, GetPayName(1));
			value.Add(2, GetPayName(2));
			value.Add(3, GetPayName(3));
			return value;
		}

		public static string GetPayName(int value) {
			switch(value) {
				case 0: return "Наличные";
				case 1: return "Безналичные";
				case 2: return "Предоплата";
				case 3: return "Постоплата";
				// Unknown codes come back as their number in text, unlike GetPayTypeName, which
				// returns an empty string.
				default: return value.ToString();
			}
		}

		public string GetReregistrationReasons(long value) {
			lock (dataLock) {
				string res = "";
				foreach(ReregistrationReasonDTO item in reregistrationReasons) {
					// Reasons are listed in the constructor's order, each on its own line with a
					// "- " prefix; no matching bit gives "".
					if(value.isBitSet(item.BitNumber)) {
						if(res.Length > 0)
							res += "\n";
						res += "- " + item.Name;
					}
				}
				return res;
			}
		}

		public string GetTaxDepartmentName(long id) {
			lock (dataLock) {
				// Lookup by Code; an unknown id comes back as its number in text. The business and
				// service type lookups below work the same way.
				return availTaxDepartments.FirstOrDefault(t => t.Code == id)?.Name ?? id.ToString();
			}
		}

		public string GetBusinessTypeName(long id) {
			lock (dataLock) {
				return availBusinessTypes.FirstOrDefault(t => t.Code == id)?.Name ?? id.ToString();
			}
		}

		public string GetServiceTypeName(long id) {
			lock (dataLock) {
				return availServiceTypes.FirstOrDefault(t => t.Code == id)?.Name ?? id.ToString();
			}
		}

		public void SetTaxRates(List<TaxRateDTO> vat, List<TaxRateDTO> st) {
			lock (dataLock) {
				// Memory is replaced before anything is saved. A repeated code throws from Add
				// part way through and leaves the dictionaries partly filled. The VAT rates are
				// saved before the ST rates, so a VAT storage failure leaves the ST rates saved
				// only in memory.
				vatRates.Clear();
				foreach(TaxRateDTO dto in vat) {
					vatRates.Add(dto.Code, dto);
				}
				stRates.Clear();
				foreach(TaxRateDTO dto in st) {
					stRates.Add(dto.Code, dto);
				}

				JArray array = new JArray();
				foreach(TaxRateDTO dto in vat) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availVATTaxRates", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for availVATTaxRates, please try again later");

				array = new JArray();
				foreach(TaxRateDTO dto in st) {
					array.Add(dto.ToJSON());
				}
				if (!globalPreferences.Set("availSTTaxRates", array))
					throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Storage error for availSTTaxRates, please try again later");
			}
		}

		public bool IsValidTaxRate(TaxType taxType, byte taxNum) {
			lock (dataLock) {
				switch(taxType) {
					case TaxType.VAT:
						return vatRates.ContainsKey(taxNum);
					case TaxType.ST:
						return stRates.ContainsKey(taxNum);
				}
			}
			// Reached only for a type other than VAT or ST, which counts as invalid.
			return false;
		}

		public void Dispose() {
			// Holding initLock stops Initialize and lazy printer creation from running during
			// teardown. isDisposed is set first so readers can see shutdown has begun.
			lock(initLock) {
				isDisposed = true;
				if(printerInstance != null) {
					printerInstance.Dispose();
					printerInstance = null;
				}

				// List modules are stopped in parallel, at most 25 at once, and each failure is
				// logged without stopping the rest. The list is then cleared, and only after that
				// are the base module and the clock provider stopped.
				Parallel.ForEach(fiscalModules, new ParallelOptions() { MaxDegreeOfParallelism = 25 }, (BaseFiscalModuleWrapper module) => {
					try {
						module.Stop();
					} catch(Exception e) {
						logger.Log(module.Mode, e);
					}
				});
				fiscalModules.Clear();
				baseFiscalModule?.Stop();
				dateTimeProvider?.Dispose();
			}
		}
	}
}
