using System.Net;
using System.Numerics;
using Commons.DTO;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.Bills;
using FiscalCore.Core.Commons;
using FiscalCore.Core.Counters;
using FiscalCore.Core.DTO;
using FiscalCore.Core.FN;
using FiscalCore.Core.License;
using FiscalCore.Core.Payment;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Reports;
using FiscalCore.Core.Users;
using FiscalCore.Integrations;
using FiscalCore.RPC;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using FiscalCore.Utils.Monitoring;
using Newtonsoft.Json.Linq;
using ServerCommons.Utils;

namespace FiscalCore.Core
{
	/// <summary>
	/// One fiscal module of an engine, and the engine's prototype when made with the parameterless
	/// constructor. The engine (the subclass) talks to the device or service; this class keeps
	/// what every engine shares: the module's storage, database, cash register, current receipt,
	/// users, payment and integration services, receipt queues, printer, licence state, and the
	/// order of the steps of every fiscal operation.
	/// <para>
	/// Storage: a module starts with memory-only preferences. Once its FM number is known they are
	/// bound to "FiscalCorePreferences_&lt;Mode&gt;_&lt;FM&gt;", and the FM number is added to the
	/// list "fiscalModules" in the engine's preferences (FiscalCorePreferences_&lt;Mode&gt;), from
	/// which GetFiscalModules rebuilds the modules after a restart. Data files live under
	/// data/&lt;Mode&gt;/&lt;FM&gt;.
	/// </para>
	/// </summary>
	public abstract class BaseFiscalModuleWrapper : IDisposable, ILicenseService
	{
		private const string MODULES_KEY = "fiscalModules";
		private const string STORED_LOGIN_KEY = "storedLogin";
		private const string REGISTRATION_TEMPLATE_KEY = "registrationTemplate";
		private const long LICENSE_CHECK_INTERVAL = 60 * 60 * 1000;
		private const long LOGIN_CACHE_TIME = 10 * 60 * 1000;

		[ThreadStatic]
		private static BaseFiscalModuleWrapper currentModule;

		/// <summary>
		/// The module the current request works with; FiscalCore sets it on every lookup.
		/// </summary>
		public static BaseFiscalModuleWrapper CurrentModule
		{
			get => currentModule;
			set => currentModule = value;
		}

		protected static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

		protected FiscalCore fiscalCore;
		protected PreferenceStorage preferences;
		protected RegistrationData registrationData;
		protected CashRegister cashRegister;
		protected readonly object fmLock = new object();
		/// <summary>
		/// Monitor locks are re-entrant, which Esep relies on.
		/// </summary>
		protected readonly object requestLock = new object();
		protected bool logTransportData;
		protected string logTag;
		protected bool isDisposed;

		/// <summary>
		/// One fiscal operation at a time per module. Re-entrant: a receipt may open the shift and
		/// ProcessBill runs CloseBill inside its own lock.
		/// </summary>
		private readonly object operationLock = new object();
		private readonly object servicesLock = new object();
		private readonly object licenseLock = new object();
		private readonly object loginLock = new object();

		private string fiscalMemoryNumber;
		private DateTime fiscalMemoryExpirationDate;
		private uint lastFdNumber;

		private SQLiteFacade sqlite;
		private UserFacade users;
		private User currentUser;
		private PrinterHelper printer;
		private MonitoringFacade monitoringFacade;
		private ReportsDbHandler reportsDbHandler;
		private SectionCounters sectionCounters;
		private GlobalCounters globalCounters;
		private SenderServiceWrapper senderService;
		private PaymentManager paymentManager;
		private IntegrationManager integrationManager;
		private ReceiptQueue receiptQueue;
		private InternalReceiptQueue internalReceiptQueue;
		private bool servicesStarted;

		private Bill currentBill;
		private string currentCashier;
		private FnRecord lastArchivedRecord;

		private LicenseStatusEnum licenseStatus = LicenseStatusEnum.ERROR;
		private LicenseServerStatusEnum licenseServerStatus = LicenseServerStatusEnum.UNKNOWN;
		private DateTime licenseExpirationDate = new DateTime(1970, 1, 1);
		private string licenseBalance;
		private string licenseDescription;
		private long lastLicenseCheck;
		private Task licenseTask;

		private AuthDataDTO cachedLogin;
		private long cachedLoginTime;

		protected BaseFiscalModuleWrapper()
		{
			preferences = PreferenceStorage.Create();
		}

		protected BaseFiscalModuleWrapper(FiscalCore fiscalCore) : this()
		{
			this.fiscalCore = fiscalCore;
		}

		#region Engine members

		/// <summary>
		/// Constant engine id (CLOUD, SMART_CARD, ESEP, BLANK, ...); names storage and folders.
		/// </summary>
		public abstract string Mode { get; }
		public abstract string Version { get; }
		public abstract string ModelName { get; }
		public abstract string ModelVersion { get; }
		public abstract int FFDVersion { get; }
		public abstract bool IsTestNetwork { get; }
		/// <summary>
		/// The fiscal memory is initialised (FM number known).
		/// </summary>
		public abstract bool HasSetup { get; }
		public abstract NetworkConfig GetDefaultNetworkConfig();
		protected abstract BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore);
		public abstract void InitBackgroundInternal();
		public abstract void Init(bool fullInit);
		public abstract void SetTaxRates(TaxType taxType, byte[] rates);
		protected abstract AuthDataDTO DoUserLoginInternal(string username, string password);
		/// <summary>
		/// Initialises the fiscal memory and returns its number; an empty result keeps the current
		/// one.
		/// </summary>
		public abstract string Setup(AuthDataDTO authData, RPCRequest rpcRequest);
		public abstract void ProcessRegistrationRequest(RPCRequest request);
		public abstract void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons);
		public abstract FiscalModuleStateDTO GetState();
		/// <summary>
		/// Fiscalises the document. internalDocument is the copy actually handed to the device.
		/// </summary>
		protected abstract FnRecord ProcessDocumentInternal(FnRecord data, out FnRecord internalDocument);
		public abstract uint GetShiftNumber();
		protected abstract STLVField GetCountersInternal();
		protected abstract STLVField GetTotalCountersInternal();
		public abstract void UpdateRESTData(AuthDataDTO authData);
		public abstract void StartCloseFN();
		public abstract void FinishCloseFNInternal();
		public abstract long GetQueueSize();
		public abstract string GetSelfTestData();
		public abstract void StopInternal();

		public virtual string ServiceVersion => fiscalCore?.ServiceVersion;

		public virtual void ProcessAfterInit(List<BaseFiscalModuleWrapper> fiscalModules)
		{
		}

		public virtual void FillAdditionalRegistrationData(JObject data)
		{
		}

		/// <summary>
		/// The tax portal's catalog of goods (under the network config's RestUrl, with the login's
		/// access token), kept as the module's "baseCatalog" for GetNomenclature.
		/// </summary>
		public virtual void LoadBaseCatalog(AuthDataDTO authData)
		{
			preferences.Set("baseCatalog", new JArray(LoadReferenceList(RestBaseUrl() + "/open/catalog", authData)));
		}

		protected virtual string GetFmNumber()
		{
			return FiscalMemoryNumber;
		}

		public virtual long[] GetQueueDocuments()
		{
			return Array.Empty<long>();
		}

		public virtual FnRecord GetQueueDocument(long id)
		{
			return null;
		}

		public virtual void UploadQueueDocument(long id, FnRecord document)
		{
			throw new FiscalCoreException(FiscalErrorEnum.UNSUPPORTED, "Ядро " + Mode + " не хранит очередь документов");
		}

		public virtual void Cleanup(bool force)
		{
		}

		/// <summary>
		/// False makes the time check refuse documents once the shift is older than 24 hours. A
		/// closed shift has nothing to expire: the next receipt opens a new one.
		/// </summary>
		public virtual bool ProcessExpiredShift()
		{
			return !GetState().ShiftOpened;
		}

		#endregion

		#region State

		public FiscalCore FiscalCore => fiscalCore;
		public PreferenceStorage Preferences => preferences;
		public RegistrationData RegistrationData => registrationData;
		public CashRegister CashRegister => cashRegister;
		public ILogger Logger => fiscalCore?.Logger;
		public string LogTag => (logTag ?? Mode) + (string.IsNullOrEmpty(fiscalMemoryNumber) ? string.Empty : " " + fiscalMemoryNumber);

		public string FiscalMemoryNumber
		{
			get => fiscalMemoryNumber;
			set
			{
				lock (servicesLock)
				{
					if (string.Equals(fiscalMemoryNumber, value))
						return;
					fiscalMemoryNumber = value;
					if (!string.IsNullOrEmpty(value))
					{
						BindStorage(value);
						CreateServices();
					}
				}
			}
		}

		public DateTime FiscalMemoryExpirationDate
		{
			get => fiscalMemoryExpirationDate;
			set
			{
				fiscalMemoryExpirationDate = value;
				preferences.Set("fmExpirationDate", value);
			}
		}

		/// <summary>
		/// Number of the last fiscal document this module finished.
		/// </summary>
		public uint LastFdNumber => lastFdNumber;

		/// <summary>
		/// data/&lt;Mode&gt;/&lt;FM&gt; for a module, data/&lt;Mode&gt; for the engine prototype.
		/// </summary>
		public string DataFolder
		{
			get
			{
				string folder = Path.Combine(FiscalCore.DATA_FOLDER, Mode);
				return string.IsNullOrEmpty(fiscalMemoryNumber) ? folder : Path.Combine(folder, fiscalMemoryNumber);
			}
		}

		public MonitoringFacade MonitoringFacade
		{
			get
			{
				lock (servicesLock)
				{
					if (monitoringFacade == null && fiscalCore != null)
						monitoringFacade = new MonitoringFacade(fiscalCore.Logger);
					return monitoringFacade;
				}
			}
		}

		/// <summary>
		/// The module's own printer; the engine prototype prints on the core printer.
		/// </summary>
		public PrinterHelper Printer
		{
			get
			{
				if (string.IsNullOrEmpty(fiscalMemoryNumber))
					return fiscalCore.Printer;
				lock (servicesLock)
				{
					return printer ??= new PrinterHelper(fiscalCore, this, preferences, Logger, DataFolder);
				}
			}
		}

		/// <summary>
		/// The module database (DataFolder/db.sqlite): users, payments, integrations, counters.
		/// </summary>
		public SQLiteFacade SQLite
		{
			get
			{
				lock (servicesLock)
				{
					return sqlite ??= new SQLiteFacade(DataFolder);
				}
			}
		}

		public SQLiteFacade CreateSqlFacade(string name)
		{
			return new SQLiteFacade(Path.Combine(DataFolder, name));
		}

		public UserFacade Users
		{
			get
			{
				lock (servicesLock)
				{
					return users ??= new UserFacade(this);
				}
			}
		}

		/// <summary>
		/// The user the request carries, or the one who last logged in to this module.
		/// </summary>
		public User CurrentUser => fiscalCore?.GetCurrentContext().User ?? currentUser;

		public ReportsDbHandler ReportsDbHandler => reportsDbHandler;
		public PaymentManager PaymentManager => paymentManager;
		public IntegrationManager IntegrationManager => integrationManager;
		public SenderServiceWrapper SenderService => senderService;
		public SectionCounters SectionCounterWrapper => sectionCounters;
		public Bill CurrentBill => currentBill;

		public bool AutoWithdrawalOnZReport => preferences.GetBool("autoWithdrawal", false);

		public PrinterDocumentDTO LastPrinterDocument { get; private set; }
		public PrinterDocumentDTO LastWithdrawalDocument { get; private set; }
		public PrinterDocumentDTO LastZReport { get; private set; }

		#endregion

		#region Lifecycle

		public void SetFiscalCore(FiscalCore core)
		{
			fiscalCore = core;
		}

		/// <summary>
		/// A new, not yet registered module of the same engine.
		/// </summary>
		public BaseFiscalModuleWrapper CreateFiscalModule()
		{
			return CreateFiscalModuleInternal(fiscalCore);
		}

		/// <summary>
		/// Rebuilds the modules stored in the engine's list. A module that fails to load is logged
		/// and left out.
		/// </summary>
		public BaseFiscalModuleWrapper[] GetFiscalModules()
		{
			var result = new List<BaseFiscalModuleWrapper>();
			foreach (string fmNumber in GetStoredFmNumbers())
			{
				try
				{
					BaseFiscalModuleWrapper module = CreateFiscalModuleInternal(fiscalCore);
					module.LoadStored(fmNumber);
					result.Add(module);
				}
				catch (Exception e)
				{
					Logger?.Log(Mode + "_" + fmNumber, e);
				}
			}
			return result.ToArray();
		}

		private string[] GetStoredFmNumbers()
		{
			JArray list = fiscalCore?.GlobalPreferences.GetJArray(MODULES_KEY);
			if (list == null)
				return Array.Empty<string>();
			return list.Select(t => t.ToString()).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToArray();
		}

		private void AddToStoredFmNumbers()
		{
			lock (fiscalCore.DataLock)
			{
				var numbers = GetStoredFmNumbers().ToList();
				if (!numbers.Contains(fiscalMemoryNumber))
				{
					numbers.Add(fiscalMemoryNumber);
					fiscalCore.GlobalPreferences.Set(MODULES_KEY, new JArray(numbers));
				}
			}
		}

		private static string GetPreferencesId(string mode, string fmNumber)
		{
			return "FiscalCorePreferences_" + mode + "_" + fmNumber;
		}

		/// <summary>
		/// Memory-only settings written before the FM number was known are flushed into the
		/// module's storage.
		/// </summary>
		private void BindStorage(string fmNumber)
		{
			string id = GetPreferencesId(Mode, fmNumber);
			if (string.IsNullOrEmpty(preferences.Id))
				preferences.SetId(id);
			else if (!preferences.Id.Equals(id))
				preferences = PreferenceStorage.Create(id);
			preferences.Set("fmExpirationDate", fiscalMemoryExpirationDate);
		}

		private void LoadStored(string fmNumber)
		{
			lock (servicesLock)
			{
				preferences = PreferenceStorage.Create(GetPreferencesId(Mode, fmNumber));
				fiscalMemoryNumber = fmNumber;
				fiscalMemoryExpirationDate = preferences.GetDate("fmExpirationDate", DateTime.MinValue);
				lastFdNumber = (uint)preferences.GetLong("lastFdNumber", 0);
				LastPrinterDocument = LoadDocument("lastPrinterDocument");
				LastWithdrawalDocument = LoadDocument("lastWithdrawalDocument");
				LastZReport = LoadDocument("lastZReport");
				registrationData = RegistrationData.load(this);
				CreateServices();
			}
		}

		private PrinterDocumentDTO LoadDocument(string key)
		{
			JObject json = preferences.GetJObject(key);
			return json == null ? null : PrinterDocumentDTO.FromJSON(json);
		}

		/// <summary>
		/// Creates the module's objects once its storage is bound. Services that run threads are
		/// started by StartServices.
		/// </summary>
		private void CreateServices()
		{
			logTransportData = preferences.GetBool("logTransportData", fiscalCore.GlobalPreferences.GetBool("logTransportData", false));
			cashRegister ??= new CashRegister(this);
			reportsDbHandler ??= new ReportsDbHandler(this);
			sectionCounters ??= new SectionCounters(SQLite);
			globalCounters ??= new GlobalCounters(SQLite);
			senderService ??= new SenderServiceWrapper(this);
			integrationManager ??= new IntegrationManager(this);
			paymentManager ??= new PaymentManager(this);
			receiptQueue ??= new ReceiptQueue(this);
			internalReceiptQueue ??= new InternalReceiptQueue(this);
		}

		private void StartServices()
		{
			lock (servicesLock)
			{
				if (servicesStarted || isDisposed || string.IsNullOrEmpty(fiscalMemoryNumber))
					return;
				servicesStarted = true;
				receiptQueue?.Start();
				internalReceiptQueue?.Start();
				integrationManager?.Start();
			}
		}

		/// <summary>
		/// The services are taken out under the lock and disposed after it is released: their
		/// threads take the same lock in the module's getters, and disposing waits for them. The
		/// integrations go last, as the payment thread hands finished payments to them.
		/// </summary>
		private void StopServices()
		{
			IDisposable[] services;
			IntegrationManager integrations;
			lock (servicesLock)
			{
				servicesStarted = false;
				services = new IDisposable[] { receiptQueue, internalReceiptQueue, paymentManager };
				integrations = integrationManager;
				receiptQueue = null;
				internalReceiptQueue = null;
				paymentManager = null;
			}
			DisposeQuietly(services);
			lock (servicesLock)
			{
				if (!ReferenceEquals(integrationManager, integrations))
					return;
				integrationManager = null;
			}
			DisposeQuietly(integrations);
		}

		private void DisposeQuietly(params IDisposable[] disposables)
		{
			foreach (IDisposable disposable in disposables)
			{
				try
				{
					disposable?.Dispose();
				}
				catch (Exception e)
				{
					Log(e);
				}
			}
		}

		/// <summary>
		/// Non-blocking start: the engine's own start, the module's queues and integrations, and a
		/// licence check in the background.
		/// </summary>
		public void InitBackground()
		{
			InitBackgroundInternal();
			StartServices();
			StartLicenseCheck();
		}

		/// <summary>
		/// Re-reads the settings: the engine's, and those of the payment systems, integrations and
		/// receipt queues, which are built again.
		/// </summary>
		public void SoftRestart()
		{
			CheckIsRunning();
			StopServices();
			lock (servicesLock)
			{
				if (!string.IsNullOrEmpty(fiscalMemoryNumber))
					CreateServices();
			}
			InitBackgroundInternal();
			StartServices();
		}

		public void Stop()
		{
			lock (servicesLock)
			{
				if (isDisposed)
					return;
				isDisposed = true;
			}
			try
			{
				StopInternal();
			}
			catch (Exception e)
			{
				Log(e);
			}
			StopServices();
			IDisposable[] resources;
			lock (servicesLock)
			{
				resources = new IDisposable[] { reportsDbHandler, users, printer, sqlite };
				reportsDbHandler = null;
				users = null;
				printer = null;
				sqlite = null;
			}
			DisposeQuietly(resources);
		}

		public void Dispose()
		{
			Stop();
		}

		protected void CheckIsRunning()
		{
			if (isDisposed)
				throw new FiscalCoreException(FiscalErrorEnum.InternalError, "Фискальный модуль " + LogTag + " остановлен");
		}

		#endregion

		#region Registration

		/// <summary>
		/// Logs in to the tax portal. Null when no username is given (engines that need no portal
		/// login); a successful login is stored for DoUserLoginWithCache.
		/// </summary>
		public AuthDataDTO DoUserLogin(string username, string password)
		{
			if (string.IsNullOrEmpty(username))
				return null;
			AuthDataDTO result = DoUserLoginInternal(username, password);
			if (result != null)
			{
				UpdateStoredLogin(username, password);
				lock (loginLock)
				{
					cachedLogin = result;
					cachedLoginTime = Environment.TickCount64;
				}
			}
			return result;
		}

		/// <summary>
		/// Empty credentials use the login stored by the last successful one. A login of the same
		/// user younger than ten minutes is reused.
		/// </summary>
		public AuthDataDTO DoUserLoginWithCache(string username, string password)
		{
			if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
			{
				JObject stored = fiscalCore.GlobalPreferences.GetJObject(STORED_LOGIN_KEY);
				username = stored?.Value<string>("login");
				password = stored?.Value<string>("password");
				if (string.IsNullOrEmpty(username))
					return null;
				lock (loginLock)
				{
					if (cachedLogin != null && username.Equals(cachedLogin.Username) && Environment.TickCount64 - cachedLoginTime < LOGIN_CACHE_TIME)
						return cachedLogin;
				}
			}
			return DoUserLogin(username, password);
		}

		/// <summary>
		/// Kept in the engine's storage, so every module of the engine and the prototype share it.
		/// </summary>
		protected void UpdateStoredLogin(string login, string password)
		{
			fiscalCore.GlobalPreferences.Set(STORED_LOGIN_KEY, new JObject
			{
				["login"] = login,
				["password"] = password
			});
		}

		/// <summary>
		/// The engine registers at the portal, then the record gets the registration and FM
		/// numbers the engine now knows.
		/// </summary>
		public void ProcessRegistration(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons)
		{
			CheckIsRunning();
			ProcessRegistrationInternal(authData, fnRecord, registrationData, addressData, request, taxSystems, calcTypes, updateReasons);
			if (!string.IsNullOrEmpty(registrationData.RegistrationNumber))
				fnRecord.Put(TLVField.Make(FnTag.KKT_REGISTER_NUMBER, registrationData.RegistrationNumber));
			if (!string.IsNullOrEmpty(fiscalMemoryNumber))
				fnRecord.Put(TLVField.Make(FnTag.FN_SERIAL_NUMBER, fiscalMemoryNumber));
		}

		/// <summary>
		/// Adopts and saves the registration, joins the module to the core and to the engine's
		/// stored list (a module object already there for the same FM is replaced), and keeps the
		/// data as the template for background registrations.
		/// </summary>
		public void UpdateRegistrationData(RegistrationData data)
		{
			registrationData = data;
			data.Save();
			try
			{
				fiscalCore.GlobalPreferences.Set(REGISTRATION_TEMPLATE_KEY, data.ToJSON());
			}
			catch (Exception e)
			{
				Log(e);
			}
			if (string.IsNullOrEmpty(fiscalMemoryNumber))
				return;

			AddToStoredFmNumbers();
			foreach (BaseFiscalModuleWrapper other in fiscalCore.FiscalModules)
			{
				if (!ReferenceEquals(other, this) && fiscalMemoryNumber.Equals(other.FiscalMemoryNumber))
				{
					fiscalCore.RemoveFiscalModule(other);
					other.Stop();
				}
			}
			if (!fiscalCore.FiscalModules.Contains(this))
				fiscalCore.AddFiscalModule(this);
			fiscalCore.FiscalService.UpdateDns(fiscalCore);
			StartServices();
			StartLicenseCheck();
		}

		/// <summary>
		/// Registers a new module without a client waiting. The engine reads the request (which
		/// holds only regFmNumber and activationCode) at once, on the calling thread; the rest runs
		/// in the background. An engine that registers itself from the request (as external and
		/// online engines do) is only started; otherwise the module is registered at the portal
		/// with the stored login and the data of the engine's last registration.
		/// </summary>
		public void RegisterInBackground(string fmNumber, string activationCode = null)
		{
			CheckIsRunning();
			if (!string.IsNullOrEmpty(fmNumber) && fiscalCore.FiscalModules.Any(m => fmNumber.Equals(m.FiscalMemoryNumber) && m.RegistrationData != null))
				return;

			var source = new JObject();
			if (!string.IsNullOrEmpty(fmNumber))
				source["regFmNumber"] = fmNumber;
			if (!string.IsNullOrEmpty(activationCode))
				source["activationCode"] = activationCode;
			RPCRequest request = new JSONRPCRequest(source, new JObject());

			BaseFiscalModuleWrapper module = CreateFiscalModule();
			try
			{
				module.ProcessRegistrationRequest(request);
			}
			catch
			{
				module.Stop();
				throw;
			}

			Task.Run(() =>
			{
				try
				{
					module.CompleteBackgroundRegistration(activationCode, request);
				}
				catch (Exception e)
				{
					Log(e);
					MonitoringFacade?.AddErrorEvent("Fiscal Core", LogTag, "Фоновая регистрация: " + e.Message);
					if (module.RegistrationData == null)
						module.Stop();
				}
			});
		}

		private void CompleteBackgroundRegistration(string activationCode, RPCRequest request)
		{
			if (registrationData == null)
			{
				JObject template = fiscalCore.GlobalPreferences.GetJObject(REGISTRATION_TEMPLATE_KEY);
				if (template == null)
					throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Нет данных прежней регистрации, зарегистрируйте ККМ вручную");

				AuthDataDTO authData = DoUserLoginWithCache(string.Empty, string.Empty);
				if (GetState().ShiftOpened)
					throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Смена должна быть закрыта");
				SystemTimeHelper.ValidateDateTime(this, false);
				if (!HasSetup)
				{
					string fmNumber = Setup(authData, request);
					if (!string.IsNullOrEmpty(fmNumber))
						FiscalMemoryNumber = fmNumber;
				}
				if (string.IsNullOrEmpty(fiscalMemoryNumber))
					throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Номер ФМ не получен");

				// The template goes through the module's own storage, so it is read back exactly
				// as a stored registration is.
				preferences.Set("registrationData", template);
				RegistrationData data = RegistrationData.load(this);
				if (data == null)
					throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Данные прежней регистрации повреждены");
				preferences.Remove("registrationData");
				data.RegistrationNumber = null;
				data.RegistrationDate = fiscalCore.Now;
				data.ActivationCode = activationCode;

				authData ??= new AuthDataDTO(string.Empty, string.Empty, string.Empty, string.Empty, data.CompanyName, data.UserTIN);

				var record = new FnRecord(FnRecordType.REGISTRATION);
				record.Add(TLVField.Make(FnTag.USER_NAME, data.Username ?? string.Empty))
					.Add(TLVField.Make(FnTag.USER_TIN, data.UserTIN));
				foreach (byte v in data.TaxSystems)
					record.Add(TLVField.Make(FnTag.SETTINGS_BIT_FLAG, v));
				record.Add(TLVField.Make(FnTag.ENABLE_VAT, data.VatFlag))
					.Add(TLVField.Make(FnTag.BUSINESS_TYPE_CODE, data.BusinessType))
					.Add(TLVField.Make(FnTag.BUSINESS_USE_TYPE, data.ServiceType))
					.Add(TLVField.Make(FnTag.TAX_ORGAN_CODE, data.TaxDepartment));
				foreach (byte v in data.CalcTypes)
					record.Add(TLVField.Make(FnTag.SELL_OPERATION_TYPE, v));
				record.Add(TLVField.Make(FnTag.FD_DATETIME, data.RegistrationDate))
					.Add(TLVField.Make(FnTag.KKM_SERIAL_NUMBER, data.SerialNumber ?? string.Empty))
					.Add(TLVField.Make(FnTag.CASHIER_NAME, data.CashierName ?? string.Empty))
					.Add(TLVField.Make(FnTag.PAYMENT_ADDRESS, data.Address ?? string.Empty))
					.Add(TLVField.Make(FnTag.COMPANY_PLACE, data.Place ?? string.Empty))
					.Add(TLVField.Make(FnTag.AGENT_TYPE, 1u));

				ProcessRegistration(authData, record, data, data.AddressDTO, request, data.TaxSystems, data.CalcTypes, null);
				record = ProcessDocument(record);
				UpdateRegistrationData(data);
				if (data.TaxSystems.Length > 0)
					data.DefaultTaxSystem = data.TaxSystems[0];
				if (data.CalcTypes.Length > 0)
					data.DefaultCalcType = data.CalcTypes[0];
				fiscalCore.FiscalService.ServiceBackupManager.CreateBackupBackground(this);
				PrintRegistrationReport(record, data);
			}
			else
			{
				InitBackground();
				fiscalCore.FiscalService.ServiceBackupManager.CreateBackupBackground(this);
				PrintRegistrationReport(null, registrationData);
			}
			Log("Registered in background");
		}

		/// <summary>
		/// Prints the (re)registration report. Print errors are logged: the registration stands.
		/// </summary>
		public virtual void PrintRegistrationReport(FnRecord fnRecord, RegistrationData regData)
		{
			if (fnRecord == null || regData == null)
				return;
			try
			{
				if (fnRecord.Type == FnRecordType.REREGISTRATION)
					DocumentTemplates.PrintReregistrationReport(this, fnRecord, regData);
				else
					DocumentTemplates.PrintRegistrationReport(this, fnRecord, regData);
			}
			catch (Exception e)
			{
				Log(e);
			}
		}

		/// <summary>
		/// Loads the tax portal's reference lists (open endpoints under the network config's
		/// RestUrl) into the core, then pushes the allowed rate codes into a set-up fiscal memory.
		/// Each endpoint answers a JSON array (or an object holding one) of {code, name}; tax-rates
		/// items are {id, code, rate, type: "VAT"|"ST"}.
		/// </summary>
		protected void UpdateRESTDataInternal(AuthDataDTO authData)
		{
			string baseUrl = RestBaseUrl();

			var taxSystems = LoadReferenceList(baseUrl + "/open/tax-systems", authData).Select(j => new TaxSystemDTO(GetCode(j), GetName(j))).ToList();
			var calcItems = LoadReferenceList(baseUrl + "/open/calc-item-attributes", authData).Select(j => new CalcItemDTO(GetCode(j), GetName(j))).ToList();
			var taxDepartments = LoadReferenceList(baseUrl + "/open/tax-authority-departments", authData).Select(j => new TaxDepartmentDTO(GetCode(j), GetName(j))).ToList();
			var businessTypes = LoadReferenceList(baseUrl + "/open/entrepreneurship-objects", authData).Select(j => new BusinessTypeDTO(GetCode(j), GetName(j))).ToList();
			var serviceTypes = LoadReferenceList(baseUrl + "/open/business-activities", authData).Select(j => new ServiceTypeDTO(GetCode(j), GetName(j))).ToList();
			var vatRates = new List<TaxRateDTO>();
			var stRates = new List<TaxRateDTO>();
			foreach (JObject j in LoadReferenceList(baseUrl + "/open/tax-rates", authData))
			{
				string type = (j.Value<string>("type") ?? j.Value<string>("taxType") ?? string.Empty).ToUpperInvariant();
				var rate = new TaxRateDTO(j.Value<long?>("id") ?? 0, (byte)GetCode(j), j.Value<decimal?>("rate") ?? 0);
				if (type == "VAT" || type == "НДС")
					vatRates.Add(rate);
				else if (type == "ST" || type == "НСП")
					stRates.Add(rate);
			}

			fiscalCore.SetTaxSystems(taxSystems);
			fiscalCore.SetCalcItems(calcItems);
			fiscalCore.SetTaxDepartments(taxDepartments);
			fiscalCore.SetBusinessTypes(businessTypes);
			fiscalCore.SetTaxRates(vatRates, stRates);
			fiscalCore.SetServiceTypes(serviceTypes);

			if (HasSetup)
			{
				SetTaxRates(TaxType.VAT, vatRates.Select(r => r.Code).ToArray());
				SetTaxRates(TaxType.ST, stRates.Select(r => r.Code).ToArray());
			}
		}

		/// <summary>The tax portal's address: the network config's RestUrl.</summary>
		private string RestBaseUrl()
		{
			string baseUrl = fiscalCore.NetworkConfig?.RestUrl?.TrimEnd('/');
			if (string.IsNullOrEmpty(baseUrl))
				throw new FiscalCoreException(FiscalErrorEnum.ERR_FM_SETUP, "Не указан адрес сервиса налоговой службы");
			return baseUrl;
		}

		private static int GetCode(JObject item)
		{
			return item.Value<int?>("code") ?? item.Value<int?>("bitNumber") ?? item.Value<int>("id");
		}

		private static string GetName(JObject item)
		{
			return item.Value<string>("name") ?? item.Value<string>("nameRu") ?? string.Empty;
		}

		private List<JObject> LoadReferenceList(string url, AuthDataDTO authData)
		{
			try
			{
				using var request = new HttpRequestMessage(HttpMethod.Get, url);
				if (!string.IsNullOrEmpty(authData?.AccessToken))
					request.Headers.Add("access-token", authData.AccessToken);
				using HttpResponseMessage response = httpClient.Send(request);
				if (response.StatusCode != HttpStatusCode.OK)
					throw ProcessException(response, true);
				JToken body = JToken.Parse(response.Content.ReadAsStringAsync().Result);
				if (logTransportData)
					Log(url + ": " + body.ToString(Newtonsoft.Json.Formatting.None));
				JArray array = body as JArray ?? (body as JObject)?.Properties().Select(p => p.Value).OfType<JArray>().FirstOrDefault() ?? new JArray();
				// Entries the portal marks inactive are not offered.
				return array.OfType<JObject>().Where(j => j.Value<bool?>("active") != false).ToList();
			}
			catch (Exception e)
			{
				throw ProcessException(e, url);
			}
		}

		#endregion

		#region Documents

		/// <summary>
		/// Runs a document through the engine and books the finished one. One document at a time.
		/// </summary>
		public FnRecord ProcessDocument(FnRecord data)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				FnRecord result = ProcessDocumentInternal(data, out FnRecord internalDocument);
				ProcessFinishedDocument(result ?? internalDocument);
				return result;
			}
		}

		/// <summary>
		/// Books a document the engine has finished: the last FD number and the time marks the
		/// clock checks use (the open-shift time for an opening report). Engines that finish
		/// documents on their own call it too; a repeat for the same document changes nothing.
		/// </summary>
		protected void ProcessFinishedDocument(FnRecord record)
		{
			if (record == null)
				return;
			lock (fmLock)
			{
				TLVField fdField = record.GetTLV(FnTag.FD_NUMBER);
				if (fdField?.Value != null)
				{
					uint fdNumber = Convert.ToUInt32(fdField.Value);
					if (fdNumber > lastFdNumber)
					{
						lastFdNumber = fdNumber;
						preferences.Set("lastFdNumber", fdNumber);
					}
				}
				DateTime date = record.GetTLV(FnTag.DATE_TIME)?.Value is DateTime d ? d : fiscalCore.NowUnsafe;
				SystemTimeHelper.SetDocumentTime(this, date, record.Type == FnRecordType.OPEN_SHIFT_REPORT);
			}
		}

		/// <summary>
		/// A document of the given type with the fields every document carries: time, cashier,
		/// user, registration and FM numbers, address and place.
		/// </summary>
		private FnRecord NewDocument(FnRecordType type, string cashierName, DateTime date)
		{
			var record = new FnRecord(type);
			record.Add(TLVField.Make(FnTag.DATE_TIME, date));
			if (!string.IsNullOrEmpty(cashierName))
				record.Add(TLVField.Make(FnTag.CASHIER_NAME, cashierName));
			if (registrationData != null)
			{
				if (!string.IsNullOrEmpty(registrationData.UserTIN))
					record.Add(TLVField.Make(FnTag.USER_TIN, registrationData.UserTIN));
				if (!string.IsNullOrEmpty(registrationData.CompanyName))
					record.Add(TLVField.Make(FnTag.USER_NAME, registrationData.CompanyName));
				if (!string.IsNullOrEmpty(registrationData.RegistrationNumber))
					record.Add(TLVField.Make(FnTag.KKT_REGISTER_NUMBER, registrationData.RegistrationNumber));
				if (!string.IsNullOrEmpty(registrationData.Address))
					record.Add(TLVField.Make(FnTag.CASHIER_ADDRESS, registrationData.Address));
				if (!string.IsNullOrEmpty(registrationData.Place))
					record.Add(TLVField.Make(FnTag.CASHIER_PLACE, registrationData.Place));
			}
			if (!string.IsNullOrEmpty(fiscalMemoryNumber))
				record.Add(TLVField.Make(FnTag.FN_SERIAL_NUMBER, fiscalMemoryNumber));
			return record;
		}

		/// <summary>
		/// The receipt in the FFD 2.0 layout: type, tax system, items (name, price, quantity,
		/// total, calculation type, rates and tax sums, article, payment type), totals by kind of
		/// payment, tax sums per rate, the source document of a return, customer contacts.
		/// </summary>
		private FnRecord NewBillDocument(Bill bill, string cashierName, PrintOptions options)
		{
			FnRecord record = NewDocument(FnRecordType.BILL, cashierName, bill.Date);
			record.Add(TLVField.Make(FnTag.BILL_REC_TYPE, (byte)bill.RecType));
			record.Add(TLVField.Make(FnTag.BILL_TAX_SYSTEM_V2, bill.TaxSystem));
			foreach (BillItem item in bill.Items)
			{
				var good = new STLVField(FnTag.BILL_GOOD);
				good.Add(TLVField.Make(FnTag.BILL_GOOD_NAME, item.ItemName));
				good.Add(TLVField.Make(FnTag.BILL_GOOD_PRICE_V2, item.Price));
				good.Add(TLVField.Make(FnTag.BILL_GOOD_QUANTITY, item.Quantity));
				good.Add(TLVField.Make(FnTag.BILL_GOOD_TOTAL, item.Total));
				good.Add(TLVField.Make(FnTag.BILL_CALC_TYPE_V2, item.CalcType));
				good.Add(TLVField.Make(FnTag.BILL_VAT_RATE, item.VatRate.Code));
				good.Add(TLVField.Make(FnTag.BILL_VAT_SUM, item.VatAmount));
				good.Add(TLVField.Make(FnTag.BILL_ST_RATE, item.StRate.Code));
				good.Add(TLVField.Make(FnTag.BILL_ST_SUM, item.StAmount));
				good.Add(TLVField.Make(FnTag.BILL_GOOD_ARTICLE, item.Article));
				good.Add(TLVField.Make(FnTag.BILL_PAY_TYPE, item.PayType));
				record.Add(good);
			}
			record.Add(TLVField.Make(FnTag.BILL_AMOUNT, bill.Total));
			// Cash counts without the change, so the kinds of payment add up to the total.
			record.Add(TLVField.Make(FnTag.BILL_CASH_AMOUNT, bill.GetCash() - (bill.Change > 0 ? bill.Change : BigInteger.Zero)));
			record.Add(TLVField.Make(FnTag.BILL_CASHLESS_AMOUNT, bill.GetCashless()));
			record.Add(TLVField.Make(FnTag.BILL_PREPAID_AMOUNT, bill.GetPrepaid()));
			record.Add(TLVField.Make(FnTag.BILL_POSTPAID_AMOUNT, bill.GetPostpaid()));

			var taxSummary = new STLVField(FnTag.BILL_TAX_SUMMARY);
			foreach (TaxAmount tax in bill.GetTaxAmounts())
			{
				if (tax.Rate.TaxType == TaxType.VAT)
					taxSummary.Add(new STLVField(FnTag.VAT_SUMMARY).Add(TLVField.Make(FnTag.BILL_VAT_RATE, tax.Rate.Code)).Add(TLVField.Make(FnTag.BILL_VAT_SUM, tax.Amount)));
				else
					taxSummary.Add(new STLVField(FnTag.ST_SUMMARY).Add(TLVField.Make(FnTag.BILL_ST_RATE, tax.Rate.Code)).Add(TLVField.Make(FnTag.BILL_ST_SUM, tax.Amount)));
			}
			record.Add(taxSummary);

			if (bill.SourceFdNumber != 0)
			{
				record.Add(TLVField.Make(FnTag.BILL_SOURCE_FD_NUMBER, bill.SourceFdNumber));
				record.Add(TLVField.Make(FnTag.BILL_SOURCE_FM_NUMBER, bill.SourceFmNumber ?? string.Empty));
			}
			string contacts = !string.IsNullOrEmpty(options?.Email) ? options.Email : options?.Phone;
			if (!string.IsNullOrEmpty(contacts))
				record.Add(TLVField.Make(FnTag.CUSTOMER_CONTACTS, contacts));
			return record;
		}

		/// <summary>
		/// A cash deposit or withdrawal document; the amount counts as cash.
		/// </summary>
		private FnRecord NewCashDocument(FnRecordType type, string cashierName, BigInteger amount)
		{
			FnRecord record = NewDocument(type, cashierName, FiscalHelper.Now(this, true));
			record.Add(TLVField.Make(FnTag.BILL_AMOUNT, amount));
			record.Add(TLVField.Make(FnTag.BILL_CASH_AMOUNT, amount));
			return record;
		}

		/// <summary>
		/// Prints a document to the first requested output with its template, and to the other
		/// outputs from the document the template saved. With no output requested the template
		/// still renders (to images) so the document is saved. A print error after the fiscal
		/// document exists is logged and gives no images: the document stands and can be reprinted.
		/// </summary>
		private string[] PrintToOutputs(PrintOptions options, Func<PrintOutput, string[]> print, Func<PrinterDocumentDTO> saved)
		{
			List<PrintOutput> outputs = options?.ReceiptOutputs ?? new List<PrintOutput>();
			try
			{
				string[] result = print(outputs.FirstOrDefault() ?? new PrintOutput { Type = ReceiptOutputTypeEnum.Bitmaps });
				if (outputs.Count == 0)
					return null;
				foreach (PrintOutput output in outputs.Skip(1))
				{
					PrinterDocumentDTO document = saved();
					if (document == null)
						break;
					string[] images = Printer.Print(document, output);
					result ??= images;
				}
				return result;
			}
			catch (Exception e)
			{
				Log(e);
				MonitoringFacade?.AddErrorEvent("Printer", LogTag, e.Message);
				return null;
			}
		}

		/// <summary>
		/// Keeps a finished document in the reports archive once.
		/// </summary>
		private void Archive(FnRecord record, PrinterDocumentDTO document, JObject bill)
		{
			if (record == null || ReferenceEquals(record, lastArchivedRecord) || reportsDbHandler == null)
				return;
			try
			{
				reportsDbHandler.AddDocument(new HistoricalDocument(record, document?.ToJSON() ?? new JObject(), bill, CurrentUser?.Id ?? 0));
				lastArchivedRecord = record;
			}
			catch (Exception e)
			{
				Log(e);
			}
		}

		private void SaveDocument(string key, PrinterDocumentDTO document)
		{
			if (document != null)
				preferences.Set(key, document.ToJSON());
		}

		public void SaveLastDocument(FnRecord record, Bill bill)
		{
			LastPrinterDocument = bill.PrintDocumentDTO;
			SaveDocument("lastPrinterDocument", LastPrinterDocument);
			Archive(record, bill.PrintDocumentDTO, bill.ToJSON());
		}

		public void SaveLastOpenShiftReport(FnRecord record, PrinterDocumentDTO document)
		{
			LastPrinterDocument = document;
			SaveDocument("lastPrinterDocument", document);
			Archive(record, document, null);
		}

		public void SaveLastZReport(FnRecord record, PrinterDocumentDTO document)
		{
			LastZReport = document;
			LastPrinterDocument = document;
			SaveDocument("lastZReport", document);
			SaveDocument("lastPrinterDocument", document);
			Archive(record, document, null);
		}

		public void SaveLastDeposit(DateTime date, BigInteger amount, PrinterDocumentDTO document)
		{
			LastPrinterDocument = document;
			SaveDocument("lastPrinterDocument", document);
		}

		public void SaveLastWithdrawal(DateTime date, BigInteger amount, PrinterDocumentDTO document)
		{
			LastWithdrawalDocument = document;
			LastPrinterDocument = document;
			SaveDocument("lastWithdrawalDocument", document);
			SaveDocument("lastPrinterDocument", document);
		}

		#endregion

		#region State and reports

		/// <summary>
		/// The state after the clock check: a time before the last document is refused, and an
		/// open shift older than 24 hours goes to ProcessExpiredShift.
		/// </summary>
		public FiscalModuleStateDTO GetStateWithCheck()
		{
			FiscalModuleStateDTO state = GetState();
			SystemTimeHelper.ValidateDateTime(this, state.ShiftOpened);
			return state;
		}

		public STLVField GetCounters()
		{
			CheckIsRunning();
			return GetCountersInternal();
		}

		private bool UseTotalsInZX => preferences.GetBool("useTotalsInZX", false);

		private STLVField TryGetTotalCounters()
		{
			if (!UseTotalsInZX)
				return null;
			try
			{
				return GetTotalCountersInternal();
			}
			catch (Exception e)
			{
				Log(e);
				return null;
			}
		}

		public string[] OpenShift(string cashierName, bool ignoreOpenShift, PrintOptions options, out FnRecord lastCommand)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				lastCommand = null;
				if (GetState().ShiftOpened)
				{
					if (ignoreOpenShift)
						return null;
					throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена уже открыта", ShiftErrorCodesEnum.SHIFT_ALREADY_OPENED, 0);
				}
				CheckLicenseForShift();

				FnRecord record = ProcessDocument(NewDocument(FnRecordType.OPEN_SHIFT_REPORT, cashierName, FiscalHelper.Now(this, false)));
				lastCommand = record;
				string additionalData = GetLicenseStatus() == LicenseStatusEnum.GRACE_PERIOD ? GetLicenseMessage() : null;
				string[] result = PrintToOutputs(options, o => DocumentTemplates.PrintOpenShiftReport(this, record, registrationData, additionalData, o), () => LastPrinterDocument);
				Archive(record, null, null);
				return result;
			}
		}

		/// <summary>
		/// The Z report: the shift counters read before closing complete the closing record, the
		/// period totals store it, the payment systems close their shifts and the section counters
		/// are reset.
		/// </summary>
		public string[] CloseShift(string cashierName, bool ignoreClosedShift, PrintOptions options, out FnRecord lastCommand)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				lastCommand = null;
				if (!GetState().ShiftOpened)
				{
					if (ignoreClosedShift)
						return null;
					throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена не открыта", ShiftErrorCodesEnum.SHIFT_NOT_OPENED, 0);
				}

				STLVField counters = null;
				try
				{
					counters = GetCountersInternal();
				}
				catch (Exception e)
				{
					Log(e);
				}
				STLVField totals = TryGetTotalCounters();

				FnRecord record = ProcessDocument(NewDocument(FnRecordType.CLOSE_SHIFT_REPORT, cashierName, FiscalHelper.Now(this, false)));
				if (counters != null)
				{
					foreach (IBinaryField field in counters.Fields)
					{
						if (!record.HasField(field.Tag))
							record.Add(field);
					}
				}
				lastCommand = record;

				try
				{
					globalCounters?.AddZReport(record);
				}
				catch (Exception e)
				{
					Log(e);
				}

				string paymentMessages = null;
				try
				{
					paymentMessages = paymentManager?.CloseShift();
				}
				catch (Exception e)
				{
					Log(e);
				}

				string countersData = DocumentTemplates.PrintCountersData(this);
				sectionCounters?.ResetCounters();

				PrinterDocumentDTO previousZReport = LastZReport;
				string[] result = PrintToOutputs(options, o => DocumentTemplates.PrintZReport(this, record, totals, registrationData, o, countersData, paymentMessages, null), () => LastZReport);
				// The Z report template closes the cash register's shift; when it failed before
				// that, the shift is closed here.
				if (ReferenceEquals(previousZReport, LastZReport))
				{
					try
					{
						object shiftNumber = record.GetTLV(FnTag.SHIFT_NUMBER)?.Value;
						cashRegister.CloseShift(shiftNumber == null ? 0 : Convert.ToUInt32(shiftNumber), record.GetTLV(FnTag.DATE_TIME)?.Value is DateTime date ? date : fiscalCore.NowUnsafe);
					}
					catch (Exception e)
					{
						Log(e);
					}
				}
				Archive(record, null, null);
				return result;
			}
		}

		public string[] PrintXReport(PrintOptions options, out STLVField lastLogicRecord)
		{
			CheckIsRunning();
			STLVField record = GetCountersInternal();
			lastLogicRecord = record;
			STLVField totals = TryGetTotalCounters();
			try
			{
				paymentManager?.PrintXReport();
			}
			catch (Exception e)
			{
				Log(e);
			}
			return PrintReport(options, o => DocumentTemplates.PrintXReport(this, record, totals, registrationData, null, o));
		}

		public string[] PrintTotalsReport(PrintOptions options, out STLVField record)
		{
			CheckIsRunning();
			STLVField totals = GetTotalCountersInternal();
			record = totals;
			return PrintReport(options, o => DocumentTemplates.PrintTotalsReport(this, totals, registrationData, null, o));
		}

		/// <summary>
		/// Totals of the shifts closed in the period, from the stored Z reports.
		/// </summary>
		public string[] PrintShiftTotalReport(DateTime from, DateTime to, PrintOptions options, out STLVField record)
		{
			CheckIsRunning();
			STLVField totals = globalCounters.GetShiftTotalReport(from, to);
			record = totals;
			string title = Helper.dateToString(from) + " - " + Helper.dateToString(to);
			return PrintReport(options, o => DocumentTemplates.PrintTotalsReport(this, totals, registrationData, title, o));
		}

		/// <summary>
		/// The period defaults to the current shift (today when it is closed) up to now; userId 0
		/// means every cashier.
		/// </summary>
		public string[] PrintCashierReport(PrintOptions options, DateTime? startDate, DateTime? endDate, long userId)
		{
			CheckIsRunning();
			DateTime now = fiscalCore.Now;
			DateTime start = startDate ?? (GetState().ShiftOpened ? SystemTimeHelper.GetOpenShiftDate(this) : now.Date);
			CashierReport report = reportsDbHandler.GetCashierReport(start, endDate ?? now, userId);
			return PrintReport(options, o => DocumentTemplates.PrintCashierReport(this, report, registrationData, o));
		}

		/// <summary>
		/// Reports are not fiscal documents: every requested output is printed with the template.
		/// </summary>
		private string[] PrintReport(PrintOptions options, Func<PrintOutput, string[]> print)
		{
			List<PrintOutput> outputs = options?.ReceiptOutputs ?? new List<PrintOutput>();
			string[] result = null;
			foreach (PrintOutput output in outputs)
			{
				string[] images = print(output);
				result ??= images;
			}
			return result;
		}

		#endregion

		#region Receipts and cash

		public void OpenBill(string cashierName, int recType, byte? taxSystem, PrintOptions options)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				if (currentBill != null)
					throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Чек уже открыт");
				currentBill = new Bill(this, recType, taxSystem)
				{
					PrintOptions = options ?? new PrintOptions()
				};
				currentCashier = cashierName;
			}
		}

		public void VoidBill()
		{
			lock (operationLock)
			{
				Bill bill = currentBill;
				currentBill = null;
				bill?.Cancel();
			}
		}

		public void VoidAndOpenBill(string cashierName, int recType, byte? taxSystem, PrintOptions options, Action<Bill> fill)
		{
			lock (operationLock)
			{
				VoidBill();
				OpenBill(cashierName, recType, taxSystem, options);
				fill?.Invoke(currentBill);
			}
		}

		/// <summary>
		/// Runs the action on the open receipt, one request at a time.
		/// </summary>
		public void ProcessBill(Action<Bill> action)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				if (currentBill == null)
					throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Чек не открыт");
				action(currentBill);
			}
		}

		/// <summary>
		/// Closes the receipt: checks it, opens the shift when it is closed, takes the card
		/// payments, fiscalises it, moves the cash and counters, prints it, queues it for upload,
		/// sends it to the customer and finally hands QR text, TIN and record to the callback.
		/// </summary>
		public string[] CloseBill(Bill bill, Action<string, string, FnRecord> onFiscalized, string logo, JObject additionalData, PrintOptions options)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				options ??= bill.PrintOptions ?? new PrintOptions();
				bill.PrintOptions = options;
				bill.AdditionalData = additionalData ?? bill.AdditionalData ?? new JObject();
				string cashierName = ReferenceEquals(bill, currentBill) ? currentCashier : null;
				cashierName ??= CurrentUser?.Name ?? registrationData?.CashierName;

				bill.Validate();
				OpenShiftIfClosed(cashierName);

				bill.PreFinish();
				FnRecord record;
				try
				{
					record = ProcessDocument(NewBillDocument(bill, cashierName, options));
				}
				catch
				{
					bill.Cancel();
					throw;
				}
				if (ReferenceEquals(bill, currentBill))
					currentBill = null;
				bill.Finish(record);

				bool offline = GetQueueSize() > 0;
				string[] result = PrintToOutputs(options, o => DocumentTemplates.PrintReceipt(this, record, bill, registrationData, logo, o, offline, true), () => bill.PrintDocumentDTO);
				Archive(record, bill.PrintDocumentDTO, bill.ToJSON());

				try
				{
					receiptQueue?.AddBill(bill, record);
					internalReceiptQueue?.AddBill(bill, record);
				}
				catch (Exception e)
				{
					Log(e);
				}

				if ((!string.IsNullOrEmpty(options.Email) || !string.IsNullOrEmpty(options.Phone)) && bill.PrintDocumentDTO != null)
				{
					try
					{
						senderService.Send(bill.PrintDocumentDTO, options.Email, bill.FiscalRecTypeString, options.Phone);
					}
					catch (Exception e)
					{
						Log(e);
						MonitoringFacade?.AddWarningEvent("Fiscal Core", LogTag, "Чек не отправлен покупателю: " + e.Message);
					}
				}

				onFiscalized?.Invoke(bill.GetQRCode(this, record), registrationData.UserTIN, record);
				return result;
			}
		}

		public void RegisterDeposit(string cashierName, BigInteger amount)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				OpenShiftIfClosed(cashierName);
				RegisterDepositInternal(cashierName, amount);
			}
		}

		public void RegisterWithdrawal(string cashierName, BigInteger amount, bool? withdrawPos)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				OpenShiftIfClosed(cashierName);
				RegisterWithdrawalInternal(cashierName, amount, withdrawPos);
			}
		}

		/// <summary>
		/// Receipts and cash documents belong to an open shift; the first of them opens it.
		/// </summary>
		private void OpenShiftIfClosed(string cashierName)
		{
			if (!GetState().ShiftOpened)
				OpenShift(cashierName, true, new PrintOptions(), out _);
		}

		/// <summary>
		/// The deposit document, then the cash register (which prints the slip).
		/// </summary>
		protected virtual void RegisterDepositInternal(string cashierName, BigInteger amount)
		{
			cashRegister.ValidateDeposit(amount);
			FnRecord record = ProcessDocument(NewCashDocument(FnRecordType.DEPOSIT, cashierName, amount));
			cashRegister.DepositCashOperation(amount);
			Archive(record, LastPrinterDocument, null);
		}

		protected virtual void RegisterWithdrawalInternal(string cashierName, BigInteger amount, bool? withdrawPos)
		{
			cashRegister.ValidateWithdrawal(amount);
			FnRecord record = ProcessDocument(NewCashDocument(FnRecordType.WITHDRAWAL, cashierName, amount));
			cashRegister.WithdrawCashOperation(amount, withdrawPos);
			Archive(record, LastWithdrawalDocument, null);
		}

		/// <summary>
		/// Closes the fiscal memory: the portal first, then the closing document with the lifetime
		/// counters, then the device; the period totals are cleared and the report printed.
		/// </summary>
		public void CloseFN(string username, string password, string cashierName)
		{
			lock (operationLock)
			{
				CheckIsRunning();
				if (GetState().ShiftOpened)
					throw new FiscalCoreException(FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, "Смена должна быть закрыта", ShiftErrorCodesEnum.SHIFT_ALREADY_OPENED, 0);
				if (!string.IsNullOrEmpty(username))
					DoUserLogin(username, password);

				FnRecord record = NewDocument(FnRecordType.CLOSE_FN_REPORT, cashierName, FiscalHelper.Now(this, false));
				STLVField totals = null;
				try
				{
					totals = GetTotalCountersInternal();
				}
				catch (Exception e)
				{
					Log(e);
				}
				StartCloseFN();
				record = ProcessDocument(record);
				foreach (IBinaryField field in totals?.Fields ?? Enumerable.Empty<IBinaryField>())
					if (!record.HasField(field.Tag))
						record.Add(field);
				FinishCloseFNInternal();
				try
				{
					globalCounters?.CloseFN();
				}
				catch (Exception e)
				{
					Log(e);
				}
				Archive(record, null, null);
				try
				{
					PrintCloseFNReport(record, registrationData);
				}
				catch (Exception e)
				{
					Log(e);
				}
			}
		}

		public virtual void PrintCloseFNReport(FnRecord fnRecord, RegistrationData registrationData)
		{
			DocumentTemplates.PrintCloseFNReport(this, fnRecord, registrationData);
		}

		/// <summary>
		/// Items of the module's catalog (preference "baseCatalog", filled by the engine's
		/// LoadBaseCatalog) with the given barcode.
		/// </summary>
		public JArray GetNomenclature(string barcode, bool forceUpdate)
		{
			if (forceUpdate)
				LoadBaseCatalog(DoUserLoginWithCache(string.Empty, string.Empty));
			JArray catalog = preferences.GetJArray("baseCatalog") ?? new JArray();
			return new JArray(catalog.OfType<JObject>().Where(i => string.Equals(i.Value<string>("barcode"), barcode)));
		}

		#endregion

		#region Taxes

		public virtual TaxRate GetDefaultTaxRate(TaxType type)
		{
			return fiscalCore.GetDefaultTaxRate(type);
		}

		public virtual bool IsValidTaxRate(TaxType type, byte taxNum)
		{
			return fiscalCore.IsValidTaxRate(type, taxNum);
		}

		public virtual TaxRate GetTaxRate(TaxType type, byte taxNum)
		{
			return fiscalCore.GetTaxRate(type, taxNum);
		}

		public virtual TaxRate GetTaxRate(TaxType type, decimal taxRate)
		{
			return fiscalCore.GetTaxRate(type, taxRate);
		}

		/// <summary>
		/// A calculation type the registration lists.
		/// </summary>
		public virtual bool IsValidCalcType(byte calcType)
		{
			return registrationData?.CalcTypes == null || registrationData.CalcTypes.Contains(calcType);
		}

		/// <summary>
		/// Known rates and an allowed calculation type. The blank engine has no rate lists, so its
		/// rates are not looked up (as FiscalCore.GetDefaultTaxRate does).
		/// </summary>
		public virtual bool IsValidCombination(byte stNum, byte vatNum, byte calcType)
		{
			if (!IsValidCalcType(calcType))
				return false;
			return this is IBlankFiscalModuleWrapper || (IsValidTaxRate(TaxType.ST, stNum) && IsValidTaxRate(TaxType.VAT, vatNum));
		}

		public virtual byte GetCalcTypeFor(TaxRate vatRate, TaxRate stRate)
		{
			return GetDefaultCalcType();
		}

		public virtual TaxRate GetTaxRateFor(byte calcType, TaxType taxType)
		{
			return GetDefaultTaxRate(taxType);
		}

		public virtual decimal ProcessQuantity(decimal quantity)
		{
			return quantity;
		}

		/// <summary>
		/// The rate configured for this calculation type in the module's "overrideTaxRates" list
		/// (items {type, code, calcType}); otherwise the given rate.
		/// </summary>
		public TaxRate GetOverrideTaxRate(TaxRate rate, byte? calcType)
		{
			if (rate == null || calcType == null)
				return rate;
			JArray overrides = preferences.GetJArray("overrideTaxRates");
			if (overrides == null)
				return rate;
			OverrideTaxRate match = overrides.OfType<JObject>().Select(OverrideTaxRate.FromJSON)
				.FirstOrDefault(o => o != null && o.Type == rate.TaxType && o.CalcType == calcType.Value);
			return match == null ? rate : GetTaxRate(rate.TaxType, match.Code);
		}

		public byte GetDefaultCalcType()
		{
			return registrationData?.DefaultCalcType ?? (byte)preferences.GetInt("defaultCalcType", 0);
		}

		#endregion

		#region Users

		/// <summary>
		/// Logs the user with this PIN in to the module; an unknown PIN throws.
		/// </summary>
		public void Auth(string pin)
		{
			User user = Users.VerifyPin(pin);
			user.UserCheckTime = Environment.TickCount64;
			currentUser = user;
		}

		/// <summary>
		/// A user is needed: the request's user, the request's PIN, the logged-in user, or a PIN
		/// asked through the tray app; without any the request is refused.
		/// </summary>
		public void AuthIfNeeded()
		{
			RequestContext context = fiscalCore?.GetCurrentContext();
			if (context?.User != null)
				return;
			if (!string.IsNullOrEmpty(context?.Pin))
			{
				Auth(context.Pin);
				return;
			}
			if (currentUser != null)
				return;
			TrayHandler.PinRequest pinRequest = TrayHandler.RequestPin(this);
			if (!string.IsNullOrEmpty(pinRequest?.Result))
			{
				Auth(pinRequest.Result);
				return;
			}
			throw new FiscalCoreException(FiscalErrorEnum.AccessError, "Требуется авторизация: укажите пин-код пользователя");
		}

		public void Logout()
		{
			currentUser = null;
		}

		#endregion

		#region Licence

		/// <summary>
		/// Refreshes the licence when it was never checked or the last check is an hour old.
		/// With throwIfInvalid an invalid licence refuses the request.
		/// </summary>
		public void ValidateLicense(bool throwIfInvalid)
		{
			if (IsLicenseCheckDue())
				UpdateLicenseState();
			if (throwIfInvalid)
				ThrowIfLicenseInvalid();
		}

		/// <summary>
		/// Refuses the request while the licence is not valid. The first check runs at once; later
		/// refreshes run in the background.
		/// </summary>
		public void CheckLicenseBackground()
		{
			if (Interlocked.Read(ref lastLicenseCheck) == 0)
				UpdateLicenseState();
			else if (IsLicenseCheckDue())
				StartLicenseCheck();
			ThrowIfLicenseInvalid();
		}

		public bool IsLicenseValid()
		{
			lock (licenseLock)
			{
				if (licenseStatus != LicenseStatusEnum.OK && licenseStatus != LicenseStatusEnum.GRACE_PERIOD)
					return false;
				return licenseExpirationDate > (fiscalCore?.NowUnsafe ?? DateTime.Now);
			}
		}

		public DateTime GetLicenseExpirationDate()
		{
			lock (licenseLock)
				return licenseExpirationDate;
		}

		public LicenseStatusEnum GetLicenseStatus()
		{
			lock (licenseLock)
				return licenseStatus;
		}

		public LicenseServerStatusEnum GetLicenseServerStatus()
		{
			lock (licenseLock)
				return licenseServerStatus;
		}

		public string GetLicenseMessage()
		{
			LicenseStatusEnum status;
			LicenseServerStatusEnum serverStatus;
			DateTime expiration;
			string description;
			lock (licenseLock)
			{
				status = licenseStatus;
				serverStatus = licenseServerStatus;
				expiration = licenseExpirationDate;
				description = licenseDescription;
			}
			string message;
			if (registrationData == null)
				message = "ККМ не зарегистрирована, лицензия не проверена";
			else if (status == LicenseStatusEnum.VERSION_EXPIRED)
				message = "Версия ПО устарела, обратитесь в ЦТО";
			else if (status == LicenseStatusEnum.BLOCKED)
				message = "ККМ заблокирована, обратитесь в ЦТО";
			else if (status == LicenseStatusEnum.GRACE_PERIOD)
				message = "Нет связи с сервером лицензий, работа разрешена до " + Helper.dateToString(expiration);
			else if (status == LicenseStatusEnum.OK && IsLicenseValid())
				message = "Лицензия активна до " + Helper.dateToString(expiration);
			else if (serverStatus == LicenseServerStatusEnum.LICENSE_SERVER_UNREACHABLE || serverStatus == LicenseServerStatusEnum.MALFORMED_SERVER_RESPONSE || serverStatus == LicenseServerStatusEnum.UNKNOWN)
				message = "Лицензия не подтверждена: нет ответа сервера лицензий, обратитесь в ЦТО";
			else
				message = "Лицензия отсутствует или истекла, обратитесь в ЦТО";
			return string.IsNullOrEmpty(description) ? message : message + "\n" + description;
		}

		public void SetLicenseState(LicenseStatusEnum status, DateTime expirationDate, string balance, string description)
		{
			lock (licenseLock)
			{
				licenseStatus = status;
				licenseExpirationDate = expirationDate;
				licenseBalance = balance;
				licenseDescription = description;
			}
		}

		public void SetLicenseServerStatus(LicenseServerStatusEnum status)
		{
			lock (licenseLock)
				licenseServerStatus = status;
		}

		private bool IsLicenseCheckDue()
		{
			long last = Interlocked.Read(ref lastLicenseCheck);
			return last == 0 || Environment.TickCount64 - last > LICENSE_CHECK_INTERVAL;
		}

		/// <summary>
		/// Asks the licence server (LicenseFacade) and tells the tray app the outcome.
		/// </summary>
		private void UpdateLicenseState()
		{
			if (!LicenseFacade.UpdateLicense(this))
				SetLicenseState(LicenseStatusEnum.ERROR, new DateTime(1970, 1, 1), null, null);
			Interlocked.Exchange(ref lastLicenseCheck, Environment.TickCount64);
			if (IsLicenseValid())
			{
				TrayHandler.SetLicenseError(null);
				TrayHandler.SetLicenseWarning(GetLicenseStatus() == LicenseStatusEnum.GRACE_PERIOD ? GetLicenseMessage() : null);
				MonitoringFacade?.ClearEvents("License", LogTag);
			}
			else
			{
				TrayHandler.SetLicenseError(GetLicenseMessage());
				MonitoringFacade?.AddErrorEvent("License", LogTag, GetLicenseMessage());
			}
		}

		private void StartLicenseCheck()
		{
			if (registrationData == null || string.IsNullOrEmpty(fiscalMemoryNumber))
				return;
			lock (licenseLock)
			{
				if (licenseTask != null && !licenseTask.IsCompleted)
					return;
				licenseTask = Task.Run(() =>
				{
					try
					{
						UpdateLicenseState();
					}
					catch (Exception e)
					{
						Log(e);
					}
				});
			}
		}

		private void ThrowIfLicenseInvalid()
		{
			if (IsLicenseValid())
				return;
			int code = GetLicenseStatus() == LicenseStatusEnum.VERSION_EXPIRED ? ShiftErrorCodesEnum.LICENSE_VERSION_EXPIRED : ShiftErrorCodesEnum.LICENSE_EXPIRED;
			throw new FiscalCoreException(FiscalErrorEnum.AccessError, GetLicenseMessage(), code, 0);
		}

		/// <summary>
		/// A shift opens only with a valid licence; a refusal prints why. Offline grace prints a
		/// warning and lets the shift open.
		/// </summary>
		private void CheckLicenseForShift()
		{
			try
			{
				ValidateLicense(true);
			}
			catch (FiscalCoreException)
			{
				string description;
				lock (licenseLock)
					description = licenseDescription ?? licenseBalance ?? string.Empty;
				switch (GetLicenseStatus())
				{
					case LicenseStatusEnum.VERSION_EXPIRED:
						DocumentTemplates.PrintLicenseVersionExpiredMessage(this, description);
						break;
					case LicenseStatusEnum.BLOCKED:
						DocumentTemplates.PrintFiscalModuleBlocked(this, description);
						break;
					default:
						DocumentTemplates.PrintLicenseExpiredMessage(this, GetLicenseMessage());
						break;
				}
				throw;
			}
			if (GetLicenseStatus() == LicenseStatusEnum.GRACE_PERIOD)
				DocumentTemplates.PrintLicenseExpiringMessage(this, "Лицензия не подтверждена", GetLicenseMessage());
		}

		#endregion

		#region Logging and errors

		protected void Log(string message)
		{
			Logger?.Log(LogTag, message);
		}

		protected void Log(Exception e)
		{
			Logger?.Log(LogTag, e);
		}

		protected void LogError(string message)
		{
			Logger?.LogError(LogTag, message);
		}

		/// <summary>
		/// A FiscalCoreException passes unchanged; a failed connection becomes EXTERNAL_DEVICE_ERROR,
		/// anything else FISCAL_MODULE_ERROR with the context.
		/// </summary>
		protected FiscalCoreException ProcessException(Exception e, string context)
		{
			if (e is AggregateException aggregate && aggregate.InnerException != null)
				e = aggregate.InnerException;
			if (e is FiscalCoreException fiscalCoreException)
				return fiscalCoreException;
			Log(context + ": " + e.Message);
			if (e is HttpRequestException || e is TaskCanceledException || e is IOException || e is System.Net.Sockets.SocketException)
				return new FiscalCoreException(FiscalErrorEnum.EXTERNAL_DEVICE_ERROR, "Нет связи (" + context + "): " + e.Message);
			return new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, context + ": " + e.Message);
		}

		/// <summary>
		/// An error answer of a web service; with parseBody its JSON message (message, error or
		/// errorMessage) or text becomes the error text. ExtCode carries the HTTP status.
		/// </summary>
		protected FiscalCoreException ProcessException(HttpResponseMessage response, bool parseBody)
		{
			int status = (int)response.StatusCode;
			string message = response.ReasonPhrase ?? response.StatusCode.ToString();
			if (parseBody)
			{
				try
				{
					string body = response.Content.ReadAsStringAsync().Result;
					if (logTransportData)
						Log(response.RequestMessage?.RequestUri + ": " + status + " " + body);
					if (!string.IsNullOrWhiteSpace(body))
					{
						try
						{
							JObject json = JObject.Parse(body);
							message = json.Value<string>("message") ?? json.Value<string>("error") ?? json.Value<string>("errorMessage") ?? body;
						}
						catch
						{
							message = body;
						}
					}
				}
				catch (Exception e)
				{
					Log(e);
				}
			}
			return new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, "Ошибка сервиса (HTTP " + status + "): " + message, status, 0);
		}

		#endregion
	}
}
