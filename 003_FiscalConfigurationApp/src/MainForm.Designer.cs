namespace FiscalConfigurationApp;

public partial class MainForm
{
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        tabMain = new System.Windows.Forms.TabControl();
        tabService = new System.Windows.Forms.TabPage();
        btnGetShiftState = new System.Windows.Forms.Button();
        btnCloseShift = new System.Windows.Forms.Button();
        btnRefreshFM = new System.Windows.Forms.Button();
        label7 = new System.Windows.Forms.Label();
        cmbFmNumber = new System.Windows.Forms.ComboBox();
        btnSetOFDServer = new System.Windows.Forms.Button();
        label4 = new System.Windows.Forms.Label();
        cmbOFDServer = new System.Windows.Forms.ComboBox();
        btnGetNetworkInfo = new System.Windows.Forms.Button();
        btnCheckLicense = new System.Windows.Forms.Button();
        btnReceiveRegistrationStatus = new System.Windows.Forms.Button();
        txtStatus = new System.Windows.Forms.TextBox();
        btnGetServiceInfo = new System.Windows.Forms.Button();
        btnRestartService = new System.Windows.Forms.Button();
        mnuRestartOptions = new System.Windows.Forms.ContextMenuStrip(components);
        mnuRestartHard = new System.Windows.Forms.ToolStripMenuItem();
        tabRegistrations = new System.Windows.Forms.TabPage();
        btnUpdateRestData = new System.Windows.Forms.Button();
        btnRefreshRegistrations = new System.Windows.Forms.Button();
        btnReregister = new System.Windows.Forms.Button();
        btnCloseFN = new System.Windows.Forms.Button();
        btnRegisterViaCode = new System.Windows.Forms.Button();
        btnRegister = new System.Windows.Forms.Button();
        grdRegistrations = new System.Windows.Forms.DataGridView();
        registrationNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
        fmNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
        companyName = new System.Windows.Forms.DataGridViewTextBoxColumn();
        place = new System.Windows.Forms.DataGridViewTextBoxColumn();
        address = new System.Windows.Forms.DataGridViewTextBoxColumn();
        tabPrinterSettings = new System.Windows.Forms.TabPage();
        txtReceiptCopies = new System.Windows.Forms.NumericUpDown();
        label25 = new System.Windows.Forms.Label();
        chkUsePrintBuffer = new System.Windows.Forms.CheckBox();
        chkPrinterUseCashDrawer = new System.Windows.Forms.CheckBox();
        chkWindowsPrintToBitmap = new System.Windows.Forms.CheckBox();
        chkUsePrintQueue = new System.Windows.Forms.CheckBox();
        btnPrinterFont = new System.Windows.Forms.Button();
        btnClearPrintQueue = new System.Windows.Forms.Button();
        btnRestartPrintQueue = new System.Windows.Forms.Button();
        btnPrinterTemplates = new System.Windows.Forms.Button();
        btnEditLogo = new System.Windows.Forms.Button();
        label8 = new System.Windows.Forms.Label();
        cmbPrinterFmNumber = new System.Windows.Forms.ComboBox();
        pnlPrinterSettings = new System.Windows.Forms.Panel();
        btnResetPrinter = new System.Windows.Forms.Button();
        btnSetPrinter = new System.Windows.Forms.Button();
        label30 = new System.Windows.Forms.Label();
        label1 = new System.Windows.Forms.Label();
        cmbBillTemplate = new System.Windows.Forms.ComboBox();
        cmbPrinterClass = new System.Windows.Forms.ComboBox();
        btnTestPrint = new System.Windows.Forms.Button();
        tabSmartCard = new System.Windows.Forms.TabPage();
        label20 = new System.Windows.Forms.Label();
        txtExternalSmartCardReaders = new System.Windows.Forms.TextBox();
        label9 = new System.Windows.Forms.Label();
        cmbSmartCardFmNumber = new System.Windows.Forms.ComboBox();
        btnGetExternalSmartCards = new System.Windows.Forms.Button();
        btnSaveExternalSmartCards = new System.Windows.Forms.Button();
        btnResetSmartCard = new System.Windows.Forms.Button();
        btnSetSmartCard = new System.Windows.Forms.Button();
        label2 = new System.Windows.Forms.Label();
        cmbSmartCardReader = new System.Windows.Forms.ComboBox();
        tabReports = new System.Windows.Forms.TabPage();
        grpDateReports = new System.Windows.Forms.GroupBox();
        label29 = new System.Windows.Forms.Label();
        label28 = new System.Windows.Forms.Label();
        dtReportsTo = new System.Windows.Forms.DateTimePicker();
        dtReportsFrom = new System.Windows.Forms.DateTimePicker();
        btnPrintShiftTotalsReport = new System.Windows.Forms.Button();
        btnPrintTotalsReport = new System.Windows.Forms.Button();
        btnPrintLastDocument = new System.Windows.Forms.Button();
        btnPrintLastZReport = new System.Windows.Forms.Button();
        btnPrintXReport = new System.Windows.Forms.Button();
        tabSectionCounters = new System.Windows.Forms.TabPage();
        label10 = new System.Windows.Forms.Label();
        cmbSectionCountersFmNumber = new System.Windows.Forms.ComboBox();
        btnRefreshSectionCounters = new System.Windows.Forms.Button();
        btnEditSectionCounter = new System.Windows.Forms.Button();
        btnDeleteSectionCounter = new System.Windows.Forms.Button();
        btnAddSectionCounter = new System.Windows.Forms.Button();
        grdSectionCounters = new System.Windows.Forms.DataGridView();
        dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        tabQueueSettings = new System.Windows.Forms.TabPage();
        btnLoadTesting = new System.Windows.Forms.Button();
        btnResetQueueSettings = new System.Windows.Forms.Button();
        btnSetQueueSettings = new System.Windows.Forms.Button();
        chkLocalQueue = new System.Windows.Forms.CheckBox();
        tabDocumentSettings = new System.Windows.Forms.TabPage();
        btnClearBillQueue = new System.Windows.Forms.Button();
        grpWindowsDocumentSettings = new System.Windows.Forms.GroupBox();
        cmbFmBillServerUrl = new System.Windows.Forms.ComboBox();
        chkFmBillQueueSettings = new System.Windows.Forms.CheckBox();
        label18 = new System.Windows.Forms.Label();
        chkFmUploadBills = new System.Windows.Forms.CheckBox();
        label17 = new System.Windows.Forms.Label();
        cmbGlobalBillServerUrl = new System.Windows.Forms.ComboBox();
        chkGlobalUploadBills = new System.Windows.Forms.CheckBox();
        chkLogTransportData = new System.Windows.Forms.CheckBox();
        chkLogDocumentData = new System.Windows.Forms.CheckBox();
        chkUseTotalCounters = new System.Windows.Forms.CheckBox();
        btnResetDocumentSettings = new System.Windows.Forms.Button();
        btnSetDocumentSettings = new System.Windows.Forms.Button();
        tabWindowsCoreSettings = new System.Windows.Forms.TabPage();
        nmbWindowsSslPort = new System.Windows.Forms.NumericUpDown();
        btnSynchronizeNTP = new System.Windows.Forms.Button();
        btnResetWindowsCoreSettings = new System.Windows.Forms.Button();
        btnSetWindowsCoreSettings = new System.Windows.Forms.Button();
        label21 = new System.Windows.Forms.Label();
        label3 = new System.Windows.Forms.Label();
        cmbTimeServer = new System.Windows.Forms.ComboBox();
        chkWindowsForceFmNumbers = new System.Windows.Forms.CheckBox();
        chkWindowsUseSsl = new System.Windows.Forms.CheckBox();
        chkInternetTime = new System.Windows.Forms.CheckBox();
        tabWindowsModuleSettings = new System.Windows.Forms.TabPage();
        label31 = new System.Windows.Forms.Label();
        cmbWindowsDefaultCalcType = new System.Windows.Forms.ComboBox();
        label24 = new System.Windows.Forms.Label();
        dtWindowsAutoCloseTime = new System.Windows.Forms.DateTimePicker();
        btnIntegrationsConfig = new System.Windows.Forms.Button();
        btnResetWindowsModuleSettings = new System.Windows.Forms.Button();
        btnSetWindowsModuleSettings = new System.Windows.Forms.Button();
        chkWindowsAutoSelectTaxMode = new System.Windows.Forms.CheckBox();
        chkEsepDisableRestart = new System.Windows.Forms.CheckBox();
        chkWindowsDisallowZeroReceipts = new System.Windows.Forms.CheckBox();
        chkWindowsAutoClose = new System.Windows.Forms.CheckBox();
        chkWindowsUseTotalsInZX = new System.Windows.Forms.CheckBox();
        chkWindowsAutoWithdrawal = new System.Windows.Forms.CheckBox();
        tabAndroidModuleSettings = new System.Windows.Forms.TabPage();
        label32 = new System.Windows.Forms.Label();
        dtAndroidAutoCloseTime = new System.Windows.Forms.DateTimePicker();
        chkAndroidAutoClose = new System.Windows.Forms.CheckBox();
        btnAndroidIntegrationsConfig = new System.Windows.Forms.Button();
        label23 = new System.Windows.Forms.Label();
        nmbAndroidArchiveDocumentsDays = new System.Windows.Forms.NumericUpDown();
        btnResetAndroidModuleSettings = new System.Windows.Forms.Button();
        btnSetAndroidModuleSettings = new System.Windows.Forms.Button();
        chkAndroidUseTotalsInZX = new System.Windows.Forms.CheckBox();
        chkAndroidAutoWithdrawal = new System.Windows.Forms.CheckBox();
        tabPaymentSystems = new System.Windows.Forms.TabPage();
        pnlPaymentSystem = new System.Windows.Forms.Panel();
        chkUseIconInQr = new System.Windows.Forms.CheckBox();
        txtPaymentTimeoutInSeconds = new System.Windows.Forms.NumericUpDown();
        label27 = new System.Windows.Forms.Label();
        btnClearPaymentSystemTransactions = new System.Windows.Forms.Button();
        pnlPaymentControl = new System.Windows.Forms.Panel();
        chkPaymentRefundsDisabled = new System.Windows.Forms.CheckBox();
        chkPaymentSystemEnabled = new System.Windows.Forms.CheckBox();
        txtPaymentSystemTitle = new System.Windows.Forms.TextBox();
        label22 = new System.Windows.Forms.Label();
        txtPaymentNames = new System.Windows.Forms.TextBox();
        label26 = new System.Windows.Forms.Label();
        btnLoadPaymentSystems = new System.Windows.Forms.Button();
        btnSetPaymentSystems = new System.Windows.Forms.Button();
        btnExportPaymentSystems = new System.Windows.Forms.Button();
        btnDeletePaymentSystem = new System.Windows.Forms.Button();
        btnAddPaymentSystem = new System.Windows.Forms.Button();
        lstPaymentSystems = new System.Windows.Forms.ListBox();
        tabAndroidCoreSettings = new System.Windows.Forms.TabPage();
        label19 = new System.Windows.Forms.Label();
        cmbPayMobServerId = new System.Windows.Forms.ComboBox();
        label12 = new System.Windows.Forms.Label();
        cmbPayMobService = new System.Windows.Forms.ComboBox();
        txtPayMobPassword = new System.Windows.Forms.TextBox();
        label11 = new System.Windows.Forms.Label();
        btnResetAndroidCoreSettings = new System.Windows.Forms.Button();
        btnSetAndroidCoreSettings = new System.Windows.Forms.Button();
        chkPayMobFullRefunds = new System.Windows.Forms.CheckBox();
        chkEnablePayMob = new System.Windows.Forms.CheckBox();
        tabUsers = new System.Windows.Forms.TabPage();
        btnDeleteUser = new System.Windows.Forms.Button();
        btnRefreshUsers = new System.Windows.Forms.Button();
        btnEditUser = new System.Windows.Forms.Button();
        btnAddUser = new System.Windows.Forms.Button();
        grdUsers = new System.Windows.Forms.DataGridView();
        dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        dataGridViewTextBoxColumn5 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        dataGridViewTextBoxColumn6 = new System.Windows.Forms.DataGridViewTextBoxColumn();
        tabWindowsServiceSettings = new System.Windows.Forms.TabPage();
        btnCreateBackup = new System.Windows.Forms.Button();
        chkDisableRequestQueue = new System.Windows.Forms.CheckBox();
        chkEnableEsepCore = new System.Windows.Forms.CheckBox();
        chkEnableBlankCore = new System.Windows.Forms.CheckBox();
        chkUseBackups = new System.Windows.Forms.CheckBox();
        txt1CAdapterPort = new System.Windows.Forms.NumericUpDown();
        label6 = new System.Windows.Forms.Label();
        label5 = new System.Windows.Forms.Label();
        cmb1CAdapterCore = new System.Windows.Forms.ComboBox();
        chkEnable1CAdapter = new System.Windows.Forms.CheckBox();
        btnCheckWindowsForUpdates = new System.Windows.Forms.Button();
        btnResetWindowsServiceSettings = new System.Windows.Forms.Button();
        btnSetWindowsServiceSettings = new System.Windows.Forms.Button();
        chkAutomaticWindowsServiceUpdates = new System.Windows.Forms.CheckBox();
        tabAndroidServiceSettings = new System.Windows.Forms.TabPage();
        chkAndroidEnableBlankCore = new System.Windows.Forms.CheckBox();
        btnResetAndroidServiceSettings = new System.Windows.Forms.Button();
        btnSetAndroidServiceSettings = new System.Windows.Forms.Button();
        btnAndroidCreateBackup = new System.Windows.Forms.Button();
        chkAndroidUseBackups = new System.Windows.Forms.CheckBox();
        tabOPOSSettings = new System.Windows.Forms.TabPage();
        label16 = new System.Windows.Forms.Label();
        cmbOPOSCharset = new System.Windows.Forms.ComboBox();
        btnOPOSSetCurrentFmNumber = new System.Windows.Forms.Button();
        btnOPOSSetCurrentURL = new System.Windows.Forms.Button();
        label14 = new System.Windows.Forms.Label();
        cmbOPOSStRate = new System.Windows.Forms.ComboBox();
        txtOPOSFmNumber = new System.Windows.Forms.TextBox();
        label15 = new System.Windows.Forms.Label();
        txtOPOSServiceURL = new System.Windows.Forms.TextBox();
        label13 = new System.Windows.Forms.Label();
        btnRefreshOPOSDriver = new System.Windows.Forms.Button();
        btnSetupOPOSDriver = new System.Windows.Forms.Button();
        chkUseOPOSDriver = new System.Windows.Forms.CheckBox();
        lblStatus = new System.Windows.Forms.Label();
        btnChangeCore = new System.Windows.Forms.Button();
        lstTabs = new System.Windows.Forms.ListBox();
        tabMain.SuspendLayout();
        tabService.SuspendLayout();
        mnuRestartOptions.SuspendLayout();
        tabRegistrations.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grdRegistrations).BeginInit();
        tabPrinterSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtReceiptCopies).BeginInit();
        tabSmartCard.SuspendLayout();
        tabReports.SuspendLayout();
        grpDateReports.SuspendLayout();
        tabSectionCounters.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grdSectionCounters).BeginInit();
        tabQueueSettings.SuspendLayout();
        tabDocumentSettings.SuspendLayout();
        grpWindowsDocumentSettings.SuspendLayout();
        tabWindowsCoreSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nmbWindowsSslPort).BeginInit();
        tabWindowsModuleSettings.SuspendLayout();
        tabAndroidModuleSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)nmbAndroidArchiveDocumentsDays).BeginInit();
        tabPaymentSystems.SuspendLayout();
        pnlPaymentSystem.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtPaymentTimeoutInSeconds).BeginInit();
        tabAndroidCoreSettings.SuspendLayout();
        tabUsers.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)grdUsers).BeginInit();
        tabWindowsServiceSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txt1CAdapterPort).BeginInit();
        tabAndroidServiceSettings.SuspendLayout();
        tabOPOSSettings.SuspendLayout();
        SuspendLayout();
        // 
        // tabMain
        // 
        tabMain.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
        tabMain.Controls.Add(tabService);
        tabMain.Controls.Add(tabRegistrations);
        tabMain.Controls.Add(tabPrinterSettings);
        tabMain.Controls.Add(tabSmartCard);
        tabMain.Controls.Add(tabReports);
        tabMain.Controls.Add(tabSectionCounters);
        tabMain.Controls.Add(tabQueueSettings);
        tabMain.Controls.Add(tabDocumentSettings);
        tabMain.Controls.Add(tabWindowsCoreSettings);
        tabMain.Controls.Add(tabWindowsModuleSettings);
        tabMain.Controls.Add(tabAndroidModuleSettings);
        tabMain.Controls.Add(tabPaymentSystems);
        tabMain.Controls.Add(tabAndroidCoreSettings);
        tabMain.Controls.Add(tabUsers);
        tabMain.Controls.Add(tabWindowsServiceSettings);
        tabMain.Controls.Add(tabAndroidServiceSettings);
        tabMain.Controls.Add(tabOPOSSettings);
        tabMain.ItemSize = new System.Drawing.Size(58, 26);
        tabMain.Location = new System.Drawing.Point(197, 35);
        tabMain.Name = "tabMain";
        tabMain.SelectedIndex = 0;
        tabMain.Size = new System.Drawing.Size(761, 534);
        tabMain.TabIndex = 1;
        tabMain.SelectedIndexChanged += tabMain_SelectedIndexChanged;
        // 
        // tabService
        // 
        tabService.Controls.Add(btnGetShiftState);
        tabService.Controls.Add(btnCloseShift);
        tabService.Controls.Add(btnRefreshFM);
        tabService.Controls.Add(label7);
        tabService.Controls.Add(cmbFmNumber);
        tabService.Controls.Add(btnSetOFDServer);
        tabService.Controls.Add(label4);
        tabService.Controls.Add(cmbOFDServer);
        tabService.Controls.Add(btnGetNetworkInfo);
        tabService.Controls.Add(btnCheckLicense);
        tabService.Controls.Add(btnReceiveRegistrationStatus);
        tabService.Controls.Add(txtStatus);
        tabService.Controls.Add(btnGetServiceInfo);
        tabService.Controls.Add(btnRestartService);
        tabService.Location = new System.Drawing.Point(4, 30);
        tabService.Name = "tabService";
        tabService.Padding = new System.Windows.Forms.Padding(3);
        tabService.Size = new System.Drawing.Size(753, 500);
        tabService.TabIndex = 1;
        tabService.Text = "Сервис";
        tabService.UseVisualStyleBackColor = true;
        // 
        // btnGetShiftState
        // 
        btnGetShiftState.Location = new System.Drawing.Point(6, 210);
        btnGetShiftState.Name = "btnGetShiftState";
        btnGetShiftState.Size = new System.Drawing.Size(295, 23);
        btnGetShiftState.TabIndex = 9;
        btnGetShiftState.Text = "Получить состояние смены";
        btnGetShiftState.UseVisualStyleBackColor = true;
        btnGetShiftState.Click += btnGetShiftState_Click;
        // 
        // btnCloseShift
        // 
        btnCloseShift.Location = new System.Drawing.Point(6, 238);
        btnCloseShift.Name = "btnCloseShift";
        btnCloseShift.Size = new System.Drawing.Size(295, 23);
        btnCloseShift.TabIndex = 10;
        btnCloseShift.Text = "Закрыть смену";
        btnCloseShift.UseVisualStyleBackColor = true;
        btnCloseShift.Click += btnCloseShift_Click;
        // 
        // btnRefreshFM
        // 
        btnRefreshFM.Font = new System.Drawing.Font("Segoe UI", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        btnRefreshFM.Location = new System.Drawing.Point(234, 35);
        btnRefreshFM.Name = "btnRefreshFM";
        btnRefreshFM.Size = new System.Drawing.Size(67, 23);
        btnRefreshFM.TabIndex = 2;
        btnRefreshFM.Text = "Обновить";
        btnRefreshFM.UseVisualStyleBackColor = true;
        btnRefreshFM.Click += btnRefreshFM_Click;
        // 
        // label7
        // 
        label7.AutoSize = true;
        label7.Location = new System.Drawing.Point(6, 38);
        label7.Name = "label7";
        label7.Size = new System.Drawing.Size(27, 15);
        label7.TabIndex = 20;
        label7.Text = "ФМ";
        // 
        // cmbFmNumber
        // 
        cmbFmNumber.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbFmNumber.FormattingEnabled = true;
        cmbFmNumber.Location = new System.Drawing.Point(39, 35);
        cmbFmNumber.Name = "cmbFmNumber";
        cmbFmNumber.Size = new System.Drawing.Size(189, 23);
        cmbFmNumber.TabIndex = 1;
        cmbFmNumber.SelectedIndexChanged += cmbFmNumber_SelectedIndexChanged;
        // 
        // btnSetOFDServer
        // 
        btnSetOFDServer.Location = new System.Drawing.Point(204, 182);
        btnSetOFDServer.Name = "btnSetOFDServer";
        btnSetOFDServer.Size = new System.Drawing.Size(97, 23);
        btnSetOFDServer.TabIndex = 8;
        btnSetOFDServer.Text = "Установить";
        btnSetOFDServer.UseVisualStyleBackColor = true;
        btnSetOFDServer.Click += btnSetOFDServer_Click;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new System.Drawing.Point(6, 185);
        label4.Name = "label4";
        label4.Size = new System.Drawing.Size(76, 15);
        label4.TabIndex = 18;
        label4.Text = "Сервер ОФД";
        // 
        // cmbOFDServer
        // 
        cmbOFDServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbOFDServer.FormattingEnabled = true;
        cmbOFDServer.Location = new System.Drawing.Point(88, 182);
        cmbOFDServer.Name = "cmbOFDServer";
        cmbOFDServer.Size = new System.Drawing.Size(110, 23);
        cmbOFDServer.TabIndex = 7;
        // 
        // btnGetNetworkInfo
        // 
        btnGetNetworkInfo.Location = new System.Drawing.Point(6, 153);
        btnGetNetworkInfo.Name = "btnGetNetworkInfo";
        btnGetNetworkInfo.Size = new System.Drawing.Size(295, 23);
        btnGetNetworkInfo.TabIndex = 6;
        btnGetNetworkInfo.Text = "Получить сетевые настройки";
        btnGetNetworkInfo.UseVisualStyleBackColor = true;
        btnGetNetworkInfo.Click += btnGetNetworkInfo_Click;
        // 
        // btnCheckLicense
        // 
        btnCheckLicense.Location = new System.Drawing.Point(6, 124);
        btnCheckLicense.Name = "btnCheckLicense";
        btnCheckLicense.Size = new System.Drawing.Size(295, 23);
        btnCheckLicense.TabIndex = 5;
        btnCheckLicense.Text = "Получить состояние лицензии";
        btnCheckLicense.UseVisualStyleBackColor = true;
        btnCheckLicense.Click += btnCheckLicense_Click;
        // 
        // btnReceiveRegistrationStatus
        // 
        btnReceiveRegistrationStatus.Location = new System.Drawing.Point(6, 95);
        btnReceiveRegistrationStatus.Name = "btnReceiveRegistrationStatus";
        btnReceiveRegistrationStatus.Size = new System.Drawing.Size(295, 23);
        btnReceiveRegistrationStatus.TabIndex = 4;
        btnReceiveRegistrationStatus.Text = "Получить состояние регистрации";
        btnReceiveRegistrationStatus.UseVisualStyleBackColor = true;
        btnReceiveRegistrationStatus.Click += btnReceiveRegistrationStatus_Click;
        // 
        // txtStatus
        // 
        txtStatus.Location = new System.Drawing.Point(307, 6);
        txtStatus.Multiline = true;
        txtStatus.Name = "txtStatus";
        txtStatus.ReadOnly = true;
        txtStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        txtStatus.Size = new System.Drawing.Size(440, 501);
        txtStatus.TabIndex = 12;
        // 
        // btnGetServiceInfo
        // 
        btnGetServiceInfo.Location = new System.Drawing.Point(6, 66);
        btnGetServiceInfo.Name = "btnGetServiceInfo";
        btnGetServiceInfo.Size = new System.Drawing.Size(295, 23);
        btnGetServiceInfo.TabIndex = 3;
        btnGetServiceInfo.Text = "Получить состояние сервиса";
        btnGetServiceInfo.UseVisualStyleBackColor = true;
        btnGetServiceInfo.Click += btnGetServiceInfo_Click;
        btnGetServiceInfo.MouseDown += btnGetServiceInfo_MouseDown;
        btnGetServiceInfo.MouseLeave += btnGetServiceInfo_MouseLeave;
        // 
        // btnRestartService
        // 
        btnRestartService.ContextMenuStrip = mnuRestartOptions;
        btnRestartService.Location = new System.Drawing.Point(6, 6);
        btnRestartService.Name = "btnRestartService";
        btnRestartService.Size = new System.Drawing.Size(295, 23);
        btnRestartService.TabIndex = 0;
        btnRestartService.Text = "Перезагрузить сервис";
        btnRestartService.UseVisualStyleBackColor = true;
        btnRestartService.Click += btnRestartService_Click;
        // 
        // mnuRestartOptions
        // 
        mnuRestartOptions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuRestartHard });
        mnuRestartOptions.Name = "mnuRestartOptions";
        mnuRestartOptions.Size = new System.Drawing.Size(192, 26);
        // 
        // mnuRestartHard
        // 
        mnuRestartHard.Name = "mnuRestartHard";
        mnuRestartHard.Size = new System.Drawing.Size(191, 22);
        mnuRestartHard.Text = "Полная перезагрузка";
        mnuRestartHard.Click += mnuRestartHard_Click;
        // 
        // tabRegistrations
        // 
        tabRegistrations.Controls.Add(btnUpdateRestData);
        tabRegistrations.Controls.Add(btnRefreshRegistrations);
        tabRegistrations.Controls.Add(btnReregister);
        tabRegistrations.Controls.Add(btnCloseFN);
        tabRegistrations.Controls.Add(btnRegisterViaCode);
        tabRegistrations.Controls.Add(btnRegister);
        tabRegistrations.Controls.Add(grdRegistrations);
        tabRegistrations.Location = new System.Drawing.Point(4, 30);
        tabRegistrations.Name = "tabRegistrations";
        tabRegistrations.Padding = new System.Windows.Forms.Padding(3);
        tabRegistrations.Size = new System.Drawing.Size(753, 500);
        tabRegistrations.TabIndex = 7;
        tabRegistrations.Text = "Регистрации";
        tabRegistrations.UseVisualStyleBackColor = true;
        // 
        // btnUpdateRestData
        // 
        btnUpdateRestData.Enabled = false;
        btnUpdateRestData.Location = new System.Drawing.Point(315, 270);
        btnUpdateRestData.Name = "btnUpdateRestData";
        btnUpdateRestData.Size = new System.Drawing.Size(173, 23);
        btnUpdateRestData.TabIndex = 5;
        btnUpdateRestData.Text = "Обновление данных";
        btnUpdateRestData.UseVisualStyleBackColor = true;
        btnUpdateRestData.Click += btnUpdateRestData_Click;
        // 
        // btnRefreshRegistrations
        // 
        btnRefreshRegistrations.Location = new System.Drawing.Point(6, 270);
        btnRefreshRegistrations.Name = "btnRefreshRegistrations";
        btnRefreshRegistrations.Size = new System.Drawing.Size(88, 23);
        btnRefreshRegistrations.TabIndex = 2;
        btnRefreshRegistrations.Text = "Обновить";
        btnRefreshRegistrations.UseVisualStyleBackColor = true;
        btnRefreshRegistrations.Click += btnRefreshRegistrations_Click;
        // 
        // btnReregister
        // 
        btnReregister.Enabled = false;
        btnReregister.Location = new System.Drawing.Point(192, 270);
        btnReregister.Name = "btnReregister";
        btnReregister.Size = new System.Drawing.Size(117, 23);
        btnReregister.TabIndex = 4;
        btnReregister.Text = "Перерегистрация";
        btnReregister.UseVisualStyleBackColor = true;
        btnReregister.Click += btnReregister_Click;
        // 
        // btnCloseFN
        // 
        btnCloseFN.Enabled = false;
        btnCloseFN.Location = new System.Drawing.Point(494, 270);
        btnCloseFN.Name = "btnCloseFN";
        btnCloseFN.Size = new System.Drawing.Size(111, 23);
        btnCloseFN.TabIndex = 6;
        btnCloseFN.Text = "Закрытие ФН";
        btnCloseFN.UseVisualStyleBackColor = true;
        btnCloseFN.Click += btnCloseFN_Click;
        // 
        // btnRegisterViaCode
        // 
        btnRegisterViaCode.Location = new System.Drawing.Point(99, 299);
        btnRegisterViaCode.Name = "btnRegisterViaCode";
        btnRegisterViaCode.Size = new System.Drawing.Size(210, 23);
        btnRegisterViaCode.TabIndex = 3;
        btnRegisterViaCode.Text = "Регистрация по коду";
        btnRegisterViaCode.UseVisualStyleBackColor = true;
        btnRegisterViaCode.Click += btnRegisterViaCode_Click;
        // 
        // btnRegister
        // 
        btnRegister.Location = new System.Drawing.Point(99, 270);
        btnRegister.Name = "btnRegister";
        btnRegister.Size = new System.Drawing.Size(88, 23);
        btnRegister.TabIndex = 3;
        btnRegister.Text = "Регистрация";
        btnRegister.UseVisualStyleBackColor = true;
        btnRegister.Click += btnRegister_Click;
        // 
        // grdRegistrations
        // 
        grdRegistrations.AllowUserToAddRows = false;
        grdRegistrations.AllowUserToDeleteRows = false;
        grdRegistrations.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        grdRegistrations.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grdRegistrations.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { registrationNumber, fmNumber, companyName, place, address });
        grdRegistrations.Location = new System.Drawing.Point(6, 11);
        grdRegistrations.MultiSelect = false;
        grdRegistrations.Name = "grdRegistrations";
        grdRegistrations.ReadOnly = true;
        grdRegistrations.RowTemplate.Height = 25;
        grdRegistrations.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        grdRegistrations.Size = new System.Drawing.Size(741, 253);
        grdRegistrations.TabIndex = 1;
        grdRegistrations.RowStateChanged += grdRegistrations_RowStateChanged;
        // 
        // registrationNumber
        // 
        registrationNumber.HeaderText = "РНМ";
        registrationNumber.Name = "registrationNumber";
        registrationNumber.ReadOnly = true;
        // 
        // fmNumber
        // 
        fmNumber.HeaderText = "ФМ";
        fmNumber.Name = "fmNumber";
        fmNumber.ReadOnly = true;
        // 
        // companyName
        // 
        companyName.HeaderText = "Компания";
        companyName.Name = "companyName";
        companyName.ReadOnly = true;
        // 
        // place
        // 
        place.HeaderText = "Место";
        place.Name = "place";
        place.ReadOnly = true;
        // 
        // address
        // 
        address.HeaderText = "Адрес";
        address.Name = "address";
        address.ReadOnly = true;
        // 
        // tabPrinterSettings
        // 
        tabPrinterSettings.Controls.Add(txtReceiptCopies);
        tabPrinterSettings.Controls.Add(label25);
        tabPrinterSettings.Controls.Add(chkUsePrintBuffer);
        tabPrinterSettings.Controls.Add(chkPrinterUseCashDrawer);
        tabPrinterSettings.Controls.Add(chkWindowsPrintToBitmap);
        tabPrinterSettings.Controls.Add(chkUsePrintQueue);
        tabPrinterSettings.Controls.Add(btnPrinterFont);
        tabPrinterSettings.Controls.Add(btnClearPrintQueue);
        tabPrinterSettings.Controls.Add(btnRestartPrintQueue);
        tabPrinterSettings.Controls.Add(btnPrinterTemplates);
        tabPrinterSettings.Controls.Add(btnEditLogo);
        tabPrinterSettings.Controls.Add(label8);
        tabPrinterSettings.Controls.Add(cmbPrinterFmNumber);
        tabPrinterSettings.Controls.Add(pnlPrinterSettings);
        tabPrinterSettings.Controls.Add(btnResetPrinter);
        tabPrinterSettings.Controls.Add(btnSetPrinter);
        tabPrinterSettings.Controls.Add(label30);
        tabPrinterSettings.Controls.Add(label1);
        tabPrinterSettings.Controls.Add(cmbBillTemplate);
        tabPrinterSettings.Controls.Add(cmbPrinterClass);
        tabPrinterSettings.Controls.Add(btnTestPrint);
        tabPrinterSettings.Location = new System.Drawing.Point(4, 30);
        tabPrinterSettings.Name = "tabPrinterSettings";
        tabPrinterSettings.Padding = new System.Windows.Forms.Padding(3);
        tabPrinterSettings.Size = new System.Drawing.Size(753, 500);
        tabPrinterSettings.TabIndex = 0;
        tabPrinterSettings.Text = "Принтер";
        tabPrinterSettings.UseVisualStyleBackColor = true;
        // 
        // txtReceiptCopies
        // 
        txtReceiptCopies.Location = new System.Drawing.Point(99, 282);
        txtReceiptCopies.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
        txtReceiptCopies.Name = "txtReceiptCopies";
        txtReceiptCopies.Size = new System.Drawing.Size(120, 23);
        txtReceiptCopies.TabIndex = 24;
        // 
        // label25
        // 
        label25.AutoSize = true;
        label25.Location = new System.Drawing.Point(23, 286);
        label25.Name = "label25";
        label25.Size = new System.Drawing.Size(70, 15);
        label25.TabIndex = 23;
        label25.Text = "Копии чека";
        // 
        // chkUsePrintBuffer
        // 
        chkUsePrintBuffer.AutoSize = true;
        chkUsePrintBuffer.Location = new System.Drawing.Point(13, 257);
        chkUsePrintBuffer.Name = "chkUsePrintBuffer";
        chkUsePrintBuffer.Size = new System.Drawing.Size(182, 19);
        chkUsePrintBuffer.TabIndex = 15;
        chkUsePrintBuffer.Text = "Использовать буфер печати";
        chkUsePrintBuffer.UseVisualStyleBackColor = true;
        // 
        // chkPrinterUseCashDrawer
        // 
        chkPrinterUseCashDrawer.AutoSize = true;
        chkPrinterUseCashDrawer.Location = new System.Drawing.Point(13, 232);
        chkPrinterUseCashDrawer.Name = "chkPrinterUseCashDrawer";
        chkPrinterUseCashDrawer.Size = new System.Drawing.Size(196, 19);
        chkPrinterUseCashDrawer.TabIndex = 14;
        chkPrinterUseCashDrawer.Text = "Использовать денежный ящик";
        chkPrinterUseCashDrawer.UseVisualStyleBackColor = true;
        // 
        // chkWindowsPrintToBitmap
        // 
        chkWindowsPrintToBitmap.AutoSize = true;
        chkWindowsPrintToBitmap.Location = new System.Drawing.Point(12, 178);
        chkWindowsPrintToBitmap.Name = "chkWindowsPrintToBitmap";
        chkWindowsPrintToBitmap.Size = new System.Drawing.Size(217, 19);
        chkWindowsPrintToBitmap.TabIndex = 12;
        chkWindowsPrintToBitmap.Text = "Вывод чека на экран при ошибках";
        chkWindowsPrintToBitmap.UseVisualStyleBackColor = true;
        // 
        // chkUsePrintQueue
        // 
        chkUsePrintQueue.AutoSize = true;
        chkUsePrintQueue.Location = new System.Drawing.Point(12, 125);
        chkUsePrintQueue.Name = "chkUsePrintQueue";
        chkUsePrintQueue.Size = new System.Drawing.Size(192, 19);
        chkUsePrintQueue.TabIndex = 9;
        chkUsePrintQueue.Text = "Использовать очередь печати";
        chkUsePrintQueue.UseVisualStyleBackColor = true;
        // 
        // btnPrinterFont
        // 
        btnPrinterFont.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic | System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point);
        btnPrinterFont.Location = new System.Drawing.Point(175, 98);
        btnPrinterFont.Name = "btnPrinterFont";
        btnPrinterFont.Size = new System.Drawing.Size(29, 23);
        btnPrinterFont.TabIndex = 7;
        btnPrinterFont.Text = "F";
        btnPrinterFont.UseVisualStyleBackColor = true;
        btnPrinterFont.Click += btnPrinterFont_Click;
        // 
        // btnClearPrintQueue
        // 
        btnClearPrintQueue.Location = new System.Drawing.Point(165, 149);
        btnClearPrintQueue.Name = "btnClearPrintQueue";
        btnClearPrintQueue.Size = new System.Drawing.Size(139, 23);
        btnClearPrintQueue.TabIndex = 11;
        btnClearPrintQueue.Text = "Очистить очередь";
        btnClearPrintQueue.UseVisualStyleBackColor = true;
        btnClearPrintQueue.Click += btnClearPrintQueue_Click;
        // 
        // btnRestartPrintQueue
        // 
        btnRestartPrintQueue.Location = new System.Drawing.Point(10, 148);
        btnRestartPrintQueue.Name = "btnRestartPrintQueue";
        btnRestartPrintQueue.Size = new System.Drawing.Size(149, 23);
        btnRestartPrintQueue.TabIndex = 10;
        btnRestartPrintQueue.Text = "Перезапуск очереди";
        btnRestartPrintQueue.UseVisualStyleBackColor = true;
        btnRestartPrintQueue.Click += btnRestartPrintQueue_Click;
        // 
        // btnPrinterTemplates
        // 
        btnPrinterTemplates.Location = new System.Drawing.Point(207, 98);
        btnPrinterTemplates.Name = "btnPrinterTemplates";
        btnPrinterTemplates.Size = new System.Drawing.Size(94, 23);
        btnPrinterTemplates.TabIndex = 8;
        btnPrinterTemplates.Text = "Шаблоны";
        btnPrinterTemplates.UseVisualStyleBackColor = true;
        btnPrinterTemplates.Click += btnPrinterTemplates_Click;
        // 
        // btnEditLogo
        // 
        btnEditLogo.Location = new System.Drawing.Point(10, 98);
        btnEditLogo.Name = "btnEditLogo";
        btnEditLogo.Size = new System.Drawing.Size(164, 23);
        btnEditLogo.TabIndex = 6;
        btnEditLogo.Text = "Редактировать логотип";
        btnEditLogo.UseVisualStyleBackColor = true;
        btnEditLogo.Click += btnEditLogo_Click;
        // 
        // label8
        // 
        label8.AutoSize = true;
        label8.Location = new System.Drawing.Point(6, 39);
        label8.Name = "label8";
        label8.Size = new System.Drawing.Size(27, 15);
        label8.TabIndex = 22;
        label8.Text = "ФМ";
        // 
        // cmbPrinterFmNumber
        // 
        cmbPrinterFmNumber.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbPrinterFmNumber.FormattingEnabled = true;
        cmbPrinterFmNumber.Location = new System.Drawing.Point(39, 36);
        cmbPrinterFmNumber.Name = "cmbPrinterFmNumber";
        cmbPrinterFmNumber.Size = new System.Drawing.Size(262, 23);
        cmbPrinterFmNumber.TabIndex = 4;
        cmbPrinterFmNumber.SelectedIndexChanged += cmbPrinterFmNumber_SelectedIndexChanged;
        // 
        // pnlPrinterSettings
        // 
        pnlPrinterSettings.Location = new System.Drawing.Point(307, 7);
        pnlPrinterSettings.Name = "pnlPrinterSettings";
        pnlPrinterSettings.Size = new System.Drawing.Size(440, 500);
        pnlPrinterSettings.TabIndex = 13;
        // 
        // btnResetPrinter
        // 
        btnResetPrinter.Location = new System.Drawing.Point(215, 7);
        btnResetPrinter.Name = "btnResetPrinter";
        btnResetPrinter.Size = new System.Drawing.Size(86, 23);
        btnResetPrinter.TabIndex = 3;
        btnResetPrinter.Text = "Обновить";
        btnResetPrinter.UseVisualStyleBackColor = true;
        btnResetPrinter.Click += btnResetPrinter_Click;
        // 
        // btnSetPrinter
        // 
        btnSetPrinter.Location = new System.Drawing.Point(130, 7);
        btnSetPrinter.Name = "btnSetPrinter";
        btnSetPrinter.Size = new System.Drawing.Size(79, 23);
        btnSetPrinter.TabIndex = 2;
        btnSetPrinter.Text = "Установить";
        btnSetPrinter.UseVisualStyleBackColor = true;
        btnSetPrinter.Click += btnSetPrinter_Click;
        // 
        // label30
        // 
        label30.AutoSize = true;
        label30.Location = new System.Drawing.Point(13, 206);
        label30.Name = "label30";
        label30.Size = new System.Drawing.Size(80, 15);
        label30.TabIndex = 4;
        label30.Text = "Шаблон чека";
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(10, 70);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(55, 15);
        label1.TabIndex = 4;
        label1.Text = "Принтер";
        // 
        // cmbBillTemplate
        // 
        cmbBillTemplate.DropDownWidth = 252;
        cmbBillTemplate.FormattingEnabled = true;
        cmbBillTemplate.Items.AddRange(new object[] { "(По умолчанию)", "default_kg", "default_kg_esep", "default_kg_client", "oneposition", "smarket" });
        cmbBillTemplate.Location = new System.Drawing.Point(99, 203);
        cmbBillTemplate.Name = "cmbBillTemplate";
        cmbBillTemplate.Size = new System.Drawing.Size(205, 23);
        cmbBillTemplate.TabIndex = 13;
        cmbBillTemplate.SelectedIndexChanged += cmbPrinterClass_SelectedIndexChanged;
        // 
        // cmbPrinterClass
        // 
        cmbPrinterClass.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbPrinterClass.DropDownWidth = 252;
        cmbPrinterClass.FormattingEnabled = true;
        cmbPrinterClass.Location = new System.Drawing.Point(72, 67);
        cmbPrinterClass.Name = "cmbPrinterClass";
        cmbPrinterClass.Size = new System.Drawing.Size(229, 23);
        cmbPrinterClass.TabIndex = 5;
        cmbPrinterClass.SelectedIndexChanged += cmbPrinterClass_SelectedIndexChanged;
        // 
        // btnTestPrint
        // 
        btnTestPrint.Location = new System.Drawing.Point(6, 7);
        btnTestPrint.Name = "btnTestPrint";
        btnTestPrint.Size = new System.Drawing.Size(118, 23);
        btnTestPrint.TabIndex = 1;
        btnTestPrint.Text = "Тестовая печать";
        btnTestPrint.UseVisualStyleBackColor = true;
        btnTestPrint.Click += btnTestPrint_Click;
        // 
        // tabSmartCard
        // 
        tabSmartCard.Controls.Add(label20);
        tabSmartCard.Controls.Add(txtExternalSmartCardReaders);
        tabSmartCard.Controls.Add(label9);
        tabSmartCard.Controls.Add(cmbSmartCardFmNumber);
        tabSmartCard.Controls.Add(btnGetExternalSmartCards);
        tabSmartCard.Controls.Add(btnSaveExternalSmartCards);
        tabSmartCard.Controls.Add(btnResetSmartCard);
        tabSmartCard.Controls.Add(btnSetSmartCard);
        tabSmartCard.Controls.Add(label2);
        tabSmartCard.Controls.Add(cmbSmartCardReader);
        tabSmartCard.Location = new System.Drawing.Point(4, 30);
        tabSmartCard.Name = "tabSmartCard";
        tabSmartCard.Padding = new System.Windows.Forms.Padding(3);
        tabSmartCard.Size = new System.Drawing.Size(753, 500);
        tabSmartCard.TabIndex = 2;
        tabSmartCard.Text = "Смарт-карта";
        tabSmartCard.UseVisualStyleBackColor = true;
        // 
        // label20
        // 
        label20.AutoSize = true;
        label20.Location = new System.Drawing.Point(9, 105);
        label20.Name = "label20";
        label20.Size = new System.Drawing.Size(135, 15);
        label20.TabIndex = 26;
        label20.Text = "Внешние смарт-карты:";
        // 
        // txtExternalSmartCardReaders
        // 
        txtExternalSmartCardReaders.Location = new System.Drawing.Point(9, 123);
        txtExternalSmartCardReaders.Multiline = true;
        txtExternalSmartCardReaders.Name = "txtExternalSmartCardReaders";
        txtExternalSmartCardReaders.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        txtExternalSmartCardReaders.Size = new System.Drawing.Size(285, 226);
        txtExternalSmartCardReaders.TabIndex = 4;
        // 
        // label9
        // 
        label9.AutoSize = true;
        label9.Location = new System.Drawing.Point(8, 39);
        label9.Name = "label9";
        label9.Size = new System.Drawing.Size(27, 15);
        label9.TabIndex = 24;
        label9.Text = "ФМ";
        // 
        // cmbSmartCardFmNumber
        // 
        cmbSmartCardFmNumber.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbSmartCardFmNumber.FormattingEnabled = true;
        cmbSmartCardFmNumber.Location = new System.Drawing.Point(39, 36);
        cmbSmartCardFmNumber.Name = "cmbSmartCardFmNumber";
        cmbSmartCardFmNumber.Size = new System.Drawing.Size(262, 23);
        cmbSmartCardFmNumber.TabIndex = 2;
        cmbSmartCardFmNumber.SelectedIndexChanged += cmbSmartCardFmNumber_SelectedIndexChanged;
        // 
        // btnGetExternalSmartCards
        // 
        btnGetExternalSmartCards.Location = new System.Drawing.Point(94, 355);
        btnGetExternalSmartCards.Name = "btnGetExternalSmartCards";
        btnGetExternalSmartCards.Size = new System.Drawing.Size(79, 23);
        btnGetExternalSmartCards.TabIndex = 6;
        btnGetExternalSmartCards.Text = "Обновить";
        btnGetExternalSmartCards.UseVisualStyleBackColor = true;
        btnGetExternalSmartCards.Click += btnGetExternalSmartCards_Click;
        // 
        // btnSaveExternalSmartCards
        // 
        btnSaveExternalSmartCards.Location = new System.Drawing.Point(9, 355);
        btnSaveExternalSmartCards.Name = "btnSaveExternalSmartCards";
        btnSaveExternalSmartCards.Size = new System.Drawing.Size(79, 23);
        btnSaveExternalSmartCards.TabIndex = 5;
        btnSaveExternalSmartCards.Text = "Установить";
        btnSaveExternalSmartCards.UseVisualStyleBackColor = true;
        btnSaveExternalSmartCards.Click += btnSaveExternalSmartCards_Click;
        // 
        // btnResetSmartCard
        // 
        btnResetSmartCard.Location = new System.Drawing.Point(94, 6);
        btnResetSmartCard.Name = "btnResetSmartCard";
        btnResetSmartCard.Size = new System.Drawing.Size(79, 23);
        btnResetSmartCard.TabIndex = 1;
        btnResetSmartCard.Text = "Обновить";
        btnResetSmartCard.UseVisualStyleBackColor = true;
        btnResetSmartCard.Click += btnResetSmartCard_Click;
        // 
        // btnSetSmartCard
        // 
        btnSetSmartCard.Location = new System.Drawing.Point(9, 6);
        btnSetSmartCard.Name = "btnSetSmartCard";
        btnSetSmartCard.Size = new System.Drawing.Size(79, 23);
        btnSetSmartCard.TabIndex = 0;
        btnSetSmartCard.Text = "Установить";
        btnSetSmartCard.UseVisualStyleBackColor = true;
        btnSetSmartCard.Click += btnSetSmartCard_Click;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new System.Drawing.Point(3, 68);
        label2.Name = "label2";
        label2.Size = new System.Drawing.Size(67, 15);
        label2.TabIndex = 8;
        label2.Text = "Ридер карт";
        // 
        // cmbSmartCardReader
        // 
        cmbSmartCardReader.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbSmartCardReader.DropDownWidth = 500;
        cmbSmartCardReader.FormattingEnabled = true;
        cmbSmartCardReader.Location = new System.Drawing.Point(72, 65);
        cmbSmartCardReader.Name = "cmbSmartCardReader";
        cmbSmartCardReader.Size = new System.Drawing.Size(229, 23);
        cmbSmartCardReader.TabIndex = 3;
        // 
        // tabReports
        // 
        tabReports.Controls.Add(grpDateReports);
        tabReports.Controls.Add(btnPrintTotalsReport);
        tabReports.Controls.Add(btnPrintLastDocument);
        tabReports.Controls.Add(btnPrintLastZReport);
        tabReports.Controls.Add(btnPrintXReport);
        tabReports.Location = new System.Drawing.Point(4, 30);
        tabReports.Name = "tabReports";
        tabReports.Padding = new System.Windows.Forms.Padding(3);
        tabReports.Size = new System.Drawing.Size(753, 500);
        tabReports.TabIndex = 12;
        tabReports.Text = "Отчёты";
        tabReports.UseVisualStyleBackColor = true;
        // 
        // grpDateReports
        // 
        grpDateReports.Controls.Add(label29);
        grpDateReports.Controls.Add(label28);
        grpDateReports.Controls.Add(dtReportsTo);
        grpDateReports.Controls.Add(dtReportsFrom);
        grpDateReports.Controls.Add(btnPrintShiftTotalsReport);
        grpDateReports.Location = new System.Drawing.Point(6, 134);
        grpDateReports.Name = "grpDateReports";
        grpDateReports.Size = new System.Drawing.Size(315, 115);
        grpDateReports.TabIndex = 6;
        grpDateReports.TabStop = false;
        grpDateReports.Text = "Отчёты по датам";
        // 
        // label29
        // 
        label29.AutoSize = true;
        label29.Location = new System.Drawing.Point(10, 48);
        label29.Name = "label29";
        label29.Size = new System.Drawing.Size(52, 15);
        label29.TabIndex = 8;
        label29.Text = "Дата по:";
        // 
        // label28
        // 
        label28.AutoSize = true;
        label28.Location = new System.Drawing.Point(18, 19);
        label28.Name = "label28";
        label28.Size = new System.Drawing.Size(44, 15);
        label28.TabIndex = 8;
        label28.Text = "Дата с:";
        // 
        // dtReportsTo
        // 
        dtReportsTo.Location = new System.Drawing.Point(68, 46);
        dtReportsTo.Name = "dtReportsTo";
        dtReportsTo.Size = new System.Drawing.Size(237, 23);
        dtReportsTo.TabIndex = 5;
        // 
        // dtReportsFrom
        // 
        dtReportsFrom.Location = new System.Drawing.Point(68, 17);
        dtReportsFrom.Name = "dtReportsFrom";
        dtReportsFrom.Size = new System.Drawing.Size(237, 23);
        dtReportsFrom.TabIndex = 4;
        // 
        // btnPrintShiftTotalsReport
        // 
        btnPrintShiftTotalsReport.Location = new System.Drawing.Point(10, 79);
        btnPrintShiftTotalsReport.Name = "btnPrintShiftTotalsReport";
        btnPrintShiftTotalsReport.Size = new System.Drawing.Size(295, 23);
        btnPrintShiftTotalsReport.TabIndex = 6;
        btnPrintShiftTotalsReport.Text = "Печать итогового отчёта по сменам";
        btnPrintShiftTotalsReport.UseVisualStyleBackColor = true;
        btnPrintShiftTotalsReport.Click += btnPrintShiftTotalsReport_Click;
        // 
        // btnPrintTotalsReport
        // 
        btnPrintTotalsReport.Location = new System.Drawing.Point(6, 98);
        btnPrintTotalsReport.Name = "btnPrintTotalsReport";
        btnPrintTotalsReport.Size = new System.Drawing.Size(295, 23);
        btnPrintTotalsReport.TabIndex = 3;
        btnPrintTotalsReport.Text = "Печать промежуточного итогового отчёта ";
        btnPrintTotalsReport.UseVisualStyleBackColor = true;
        btnPrintTotalsReport.Click += btnPrintTotalsReport_Click;
        // 
        // btnPrintLastDocument
        // 
        btnPrintLastDocument.Location = new System.Drawing.Point(6, 36);
        btnPrintLastDocument.Name = "btnPrintLastDocument";
        btnPrintLastDocument.Size = new System.Drawing.Size(295, 23);
        btnPrintLastDocument.TabIndex = 1;
        btnPrintLastDocument.Text = "Печать последнего документа";
        btnPrintLastDocument.UseVisualStyleBackColor = true;
        btnPrintLastDocument.Click += btnPrintLastDocument_Click;
        // 
        // btnPrintLastZReport
        // 
        btnPrintLastZReport.Location = new System.Drawing.Point(6, 67);
        btnPrintLastZReport.Name = "btnPrintLastZReport";
        btnPrintLastZReport.Size = new System.Drawing.Size(295, 23);
        btnPrintLastZReport.TabIndex = 2;
        btnPrintLastZReport.Text = "Печать последнего Z-отчёта ";
        btnPrintLastZReport.UseVisualStyleBackColor = true;
        btnPrintLastZReport.Click += btnPrintLastZReport_Click;
        // 
        // btnPrintXReport
        // 
        btnPrintXReport.Location = new System.Drawing.Point(6, 6);
        btnPrintXReport.Name = "btnPrintXReport";
        btnPrintXReport.Size = new System.Drawing.Size(295, 23);
        btnPrintXReport.TabIndex = 0;
        btnPrintXReport.Text = "Печать X-отчёта ";
        btnPrintXReport.UseVisualStyleBackColor = true;
        btnPrintXReport.Click += btnPrintXReport_Click;
        // 
        // tabSectionCounters
        // 
        tabSectionCounters.Controls.Add(label10);
        tabSectionCounters.Controls.Add(cmbSectionCountersFmNumber);
        tabSectionCounters.Controls.Add(btnRefreshSectionCounters);
        tabSectionCounters.Controls.Add(btnEditSectionCounter);
        tabSectionCounters.Controls.Add(btnDeleteSectionCounter);
        tabSectionCounters.Controls.Add(btnAddSectionCounter);
        tabSectionCounters.Controls.Add(grdSectionCounters);
        tabSectionCounters.Location = new System.Drawing.Point(4, 30);
        tabSectionCounters.Name = "tabSectionCounters";
        tabSectionCounters.Padding = new System.Windows.Forms.Padding(3);
        tabSectionCounters.Size = new System.Drawing.Size(753, 500);
        tabSectionCounters.TabIndex = 8;
        tabSectionCounters.Text = "Счётчики";
        tabSectionCounters.UseVisualStyleBackColor = true;
        // 
        // label10
        // 
        label10.AutoSize = true;
        label10.Location = new System.Drawing.Point(8, 12);
        label10.Name = "label10";
        label10.Size = new System.Drawing.Size(27, 15);
        label10.TabIndex = 26;
        label10.Text = "ФМ";
        // 
        // cmbSectionCountersFmNumber
        // 
        cmbSectionCountersFmNumber.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbSectionCountersFmNumber.FormattingEnabled = true;
        cmbSectionCountersFmNumber.Location = new System.Drawing.Point(39, 9);
        cmbSectionCountersFmNumber.Name = "cmbSectionCountersFmNumber";
        cmbSectionCountersFmNumber.Size = new System.Drawing.Size(262, 23);
        cmbSectionCountersFmNumber.TabIndex = 0;
        cmbSectionCountersFmNumber.SelectedIndexChanged += cmbSectionCountersFmNumber_SelectedIndexChanged;
        // 
        // btnRefreshSectionCounters
        // 
        btnRefreshSectionCounters.Location = new System.Drawing.Point(8, 299);
        btnRefreshSectionCounters.Name = "btnRefreshSectionCounters";
        btnRefreshSectionCounters.Size = new System.Drawing.Size(88, 23);
        btnRefreshSectionCounters.TabIndex = 2;
        btnRefreshSectionCounters.Text = "Обновить";
        btnRefreshSectionCounters.UseVisualStyleBackColor = true;
        btnRefreshSectionCounters.Click += btnRefreshSectionCounters_Click;
        // 
        // btnEditSectionCounter
        // 
        btnEditSectionCounter.Enabled = false;
        btnEditSectionCounter.Location = new System.Drawing.Point(194, 299);
        btnEditSectionCounter.Name = "btnEditSectionCounter";
        btnEditSectionCounter.Size = new System.Drawing.Size(117, 23);
        btnEditSectionCounter.TabIndex = 4;
        btnEditSectionCounter.Text = "Изменить";
        btnEditSectionCounter.UseVisualStyleBackColor = true;
        btnEditSectionCounter.Click += btnEditSectionCounter_Click;
        // 
        // btnDeleteSectionCounter
        // 
        btnDeleteSectionCounter.Enabled = false;
        btnDeleteSectionCounter.Location = new System.Drawing.Point(317, 299);
        btnDeleteSectionCounter.Name = "btnDeleteSectionCounter";
        btnDeleteSectionCounter.Size = new System.Drawing.Size(111, 23);
        btnDeleteSectionCounter.TabIndex = 5;
        btnDeleteSectionCounter.Text = "Удалить";
        btnDeleteSectionCounter.UseVisualStyleBackColor = true;
        btnDeleteSectionCounter.Click += btnDeleteSectionCounter_Click;
        // 
        // btnAddSectionCounter
        // 
        btnAddSectionCounter.Location = new System.Drawing.Point(101, 299);
        btnAddSectionCounter.Name = "btnAddSectionCounter";
        btnAddSectionCounter.Size = new System.Drawing.Size(88, 23);
        btnAddSectionCounter.TabIndex = 3;
        btnAddSectionCounter.Text = "Добавить";
        btnAddSectionCounter.UseVisualStyleBackColor = true;
        btnAddSectionCounter.Click += btnAddSectionCounter_Click;
        // 
        // grdSectionCounters
        // 
        grdSectionCounters.AllowUserToAddRows = false;
        grdSectionCounters.AllowUserToDeleteRows = false;
        grdSectionCounters.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        grdSectionCounters.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grdSectionCounters.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { dataGridViewTextBoxColumn1, dataGridViewTextBoxColumn2, dataGridViewTextBoxColumn3 });
        grdSectionCounters.Location = new System.Drawing.Point(6, 40);
        grdSectionCounters.MultiSelect = false;
        grdSectionCounters.Name = "grdSectionCounters";
        grdSectionCounters.ReadOnly = true;
        grdSectionCounters.RowTemplate.Height = 25;
        grdSectionCounters.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        grdSectionCounters.Size = new System.Drawing.Size(741, 253);
        grdSectionCounters.TabIndex = 1;
        grdSectionCounters.RowStateChanged += grdSectionCounters_RowStateChanged;
        // 
        // dataGridViewTextBoxColumn1
        // 
        dataGridViewTextBoxColumn1.HeaderText = "Идентификатор";
        dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
        dataGridViewTextBoxColumn1.ReadOnly = true;
        // 
        // dataGridViewTextBoxColumn2
        // 
        dataGridViewTextBoxColumn2.HeaderText = "Имя";
        dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
        dataGridViewTextBoxColumn2.ReadOnly = true;
        // 
        // dataGridViewTextBoxColumn3
        // 
        dataGridViewTextBoxColumn3.HeaderText = "Тип оплаты";
        dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
        dataGridViewTextBoxColumn3.ReadOnly = true;
        // 
        // tabQueueSettings
        // 
        tabQueueSettings.Controls.Add(btnLoadTesting);
        tabQueueSettings.Controls.Add(btnResetQueueSettings);
        tabQueueSettings.Controls.Add(btnSetQueueSettings);
        tabQueueSettings.Controls.Add(chkLocalQueue);
        tabQueueSettings.Location = new System.Drawing.Point(4, 30);
        tabQueueSettings.Name = "tabQueueSettings";
        tabQueueSettings.Padding = new System.Windows.Forms.Padding(3);
        tabQueueSettings.Size = new System.Drawing.Size(753, 500);
        tabQueueSettings.TabIndex = 3;
        tabQueueSettings.Text = "Настройки очереди";
        tabQueueSettings.UseVisualStyleBackColor = true;
        // 
        // btnLoadTesting
        // 
        btnLoadTesting.Location = new System.Drawing.Point(17, 60);
        btnLoadTesting.Name = "btnLoadTesting";
        btnLoadTesting.Size = new System.Drawing.Size(133, 23);
        btnLoadTesting.TabIndex = 13;
        btnLoadTesting.Text = "Тест на заполнение";
        btnLoadTesting.UseVisualStyleBackColor = true;
        btnLoadTesting.Click += btnLoadTesting_Click;
        // 
        // btnResetQueueSettings
        // 
        btnResetQueueSettings.Location = new System.Drawing.Point(94, 6);
        btnResetQueueSettings.Name = "btnResetQueueSettings";
        btnResetQueueSettings.Size = new System.Drawing.Size(79, 23);
        btnResetQueueSettings.TabIndex = 12;
        btnResetQueueSettings.Text = "Обновить";
        btnResetQueueSettings.UseVisualStyleBackColor = true;
        btnResetQueueSettings.Click += btnResetQueueSettings_Click;
        // 
        // btnSetQueueSettings
        // 
        btnSetQueueSettings.Location = new System.Drawing.Point(9, 6);
        btnSetQueueSettings.Name = "btnSetQueueSettings";
        btnSetQueueSettings.Size = new System.Drawing.Size(79, 23);
        btnSetQueueSettings.TabIndex = 11;
        btnSetQueueSettings.Text = "Установить";
        btnSetQueueSettings.UseVisualStyleBackColor = true;
        btnSetQueueSettings.Click += btnSetQueueSettings_Click;
        // 
        // chkLocalQueue
        // 
        chkLocalQueue.AutoSize = true;
        chkLocalQueue.Location = new System.Drawing.Point(17, 35);
        chkLocalQueue.Name = "chkLocalQueue";
        chkLocalQueue.Size = new System.Drawing.Size(133, 19);
        chkLocalQueue.TabIndex = 9;
        chkLocalQueue.Text = "Локальная очередь";
        chkLocalQueue.UseVisualStyleBackColor = true;
        // 
        // tabDocumentSettings
        // 
        tabDocumentSettings.Controls.Add(btnClearBillQueue);
        tabDocumentSettings.Controls.Add(grpWindowsDocumentSettings);
        tabDocumentSettings.Controls.Add(label17);
        tabDocumentSettings.Controls.Add(cmbGlobalBillServerUrl);
        tabDocumentSettings.Controls.Add(chkGlobalUploadBills);
        tabDocumentSettings.Controls.Add(chkLogTransportData);
        tabDocumentSettings.Controls.Add(chkLogDocumentData);
        tabDocumentSettings.Controls.Add(chkUseTotalCounters);
        tabDocumentSettings.Controls.Add(btnResetDocumentSettings);
        tabDocumentSettings.Controls.Add(btnSetDocumentSettings);
        tabDocumentSettings.Location = new System.Drawing.Point(4, 30);
        tabDocumentSettings.Name = "tabDocumentSettings";
        tabDocumentSettings.Padding = new System.Windows.Forms.Padding(3);
        tabDocumentSettings.Size = new System.Drawing.Size(753, 500);
        tabDocumentSettings.TabIndex = 4;
        tabDocumentSettings.Text = "Настройки документов";
        tabDocumentSettings.UseVisualStyleBackColor = true;
        // 
        // btnClearBillQueue
        // 
        btnClearBillQueue.Location = new System.Drawing.Point(17, 275);
        btnClearBillQueue.Name = "btnClearBillQueue";
        btnClearBillQueue.Size = new System.Drawing.Size(199, 23);
        btnClearBillQueue.TabIndex = 15;
        btnClearBillQueue.Text = "Очистить очередь чеков";
        btnClearBillQueue.UseVisualStyleBackColor = true;
        btnClearBillQueue.Click += btnClearBillQueue_Click;
        // 
        // grpWindowsDocumentSettings
        // 
        grpWindowsDocumentSettings.Controls.Add(cmbFmBillServerUrl);
        grpWindowsDocumentSettings.Controls.Add(chkFmBillQueueSettings);
        grpWindowsDocumentSettings.Controls.Add(label18);
        grpWindowsDocumentSettings.Controls.Add(chkFmUploadBills);
        grpWindowsDocumentSettings.Location = new System.Drawing.Point(17, 155);
        grpWindowsDocumentSettings.Name = "grpWindowsDocumentSettings";
        grpWindowsDocumentSettings.Size = new System.Drawing.Size(476, 109);
        grpWindowsDocumentSettings.TabIndex = 14;
        grpWindowsDocumentSettings.TabStop = false;
        // 
        // cmbFmBillServerUrl
        // 
        cmbFmBillServerUrl.DropDownWidth = 500;
        cmbFmBillServerUrl.FormattingEnabled = true;
        cmbFmBillServerUrl.Location = new System.Drawing.Point(105, 72);
        cmbFmBillServerUrl.Name = "cmbFmBillServerUrl";
        cmbFmBillServerUrl.Size = new System.Drawing.Size(346, 23);
        cmbFmBillServerUrl.TabIndex = 9;
        // 
        // chkFmBillQueueSettings
        // 
        chkFmBillQueueSettings.AutoSize = true;
        chkFmBillQueueSettings.Location = new System.Drawing.Point(17, 22);
        chkFmBillQueueSettings.Name = "chkFmBillQueueSettings";
        chkFmBillQueueSettings.Size = new System.Drawing.Size(193, 19);
        chkFmBillQueueSettings.TabIndex = 7;
        chkFmBillQueueSettings.Text = "Отдельные настройки для ФМ";
        chkFmBillQueueSettings.UseVisualStyleBackColor = true;
        chkFmBillQueueSettings.CheckedChanged += chkFmBillQueueSettings_CheckedChanged;
        // 
        // label18
        // 
        label18.AutoSize = true;
        label18.Location = new System.Drawing.Point(17, 75);
        label18.Name = "label18";
        label18.Size = new System.Drawing.Size(82, 15);
        label18.TabIndex = 18;
        label18.Text = "Сервер чеков";
        // 
        // chkFmUploadBills
        // 
        chkFmUploadBills.AutoSize = true;
        chkFmUploadBills.Location = new System.Drawing.Point(17, 47);
        chkFmUploadBills.Name = "chkFmUploadBills";
        chkFmUploadBills.Size = new System.Drawing.Size(176, 19);
        chkFmUploadBills.TabIndex = 8;
        chkFmUploadBills.Text = "Отправлять чеки на сервер";
        chkFmUploadBills.UseVisualStyleBackColor = true;
        // 
        // label17
        // 
        label17.AutoSize = true;
        label17.Location = new System.Drawing.Point(14, 129);
        label17.Name = "label17";
        label17.Size = new System.Drawing.Size(82, 15);
        label17.TabIndex = 12;
        label17.Text = "Сервер чеков";
        // 
        // cmbGlobalBillServerUrl
        // 
        cmbGlobalBillServerUrl.DropDownWidth = 500;
        cmbGlobalBillServerUrl.FormattingEnabled = true;
        cmbGlobalBillServerUrl.Location = new System.Drawing.Point(101, 126);
        cmbGlobalBillServerUrl.Name = "cmbGlobalBillServerUrl";
        cmbGlobalBillServerUrl.Size = new System.Drawing.Size(346, 23);
        cmbGlobalBillServerUrl.TabIndex = 6;
        // 
        // chkGlobalUploadBills
        // 
        chkGlobalUploadBills.AutoSize = true;
        chkGlobalUploadBills.Location = new System.Drawing.Point(17, 103);
        chkGlobalUploadBills.Name = "chkGlobalUploadBills";
        chkGlobalUploadBills.Size = new System.Drawing.Size(176, 19);
        chkGlobalUploadBills.TabIndex = 5;
        chkGlobalUploadBills.Text = "Отправлять чеки на сервер";
        chkGlobalUploadBills.UseVisualStyleBackColor = true;
        // 
        // chkLogTransportData
        // 
        chkLogTransportData.AutoSize = true;
        chkLogTransportData.Location = new System.Drawing.Point(17, 66);
        chkLogTransportData.Name = "chkLogTransportData";
        chkLogTransportData.Size = new System.Drawing.Size(231, 19);
        chkLogTransportData.TabIndex = 4;
        chkLogTransportData.Text = "Логировать документы при отправке";
        chkLogTransportData.UseVisualStyleBackColor = true;
        // 
        // chkLogDocumentData
        // 
        chkLogDocumentData.AutoSize = true;
        chkLogDocumentData.Location = new System.Drawing.Point(17, 41);
        chkLogDocumentData.Name = "chkLogDocumentData";
        chkLogDocumentData.Size = new System.Drawing.Size(167, 19);
        chkLogDocumentData.TabIndex = 3;
        chkLogDocumentData.Text = "Писать документы в логи";
        chkLogDocumentData.UseVisualStyleBackColor = true;
        // 
        // chkUseTotalCounters
        // 
        chkUseTotalCounters.AutoSize = true;
        chkUseTotalCounters.Location = new System.Drawing.Point(502, 10);
        chkUseTotalCounters.Name = "chkUseTotalCounters";
        chkUseTotalCounters.Size = new System.Drawing.Size(232, 19);
        chkUseTotalCounters.TabIndex = 2;
        chkUseTotalCounters.Text = "Использовать общий счётчик итогов";
        chkUseTotalCounters.UseVisualStyleBackColor = true;
        chkUseTotalCounters.Visible = false;
        // 
        // btnResetDocumentSettings
        // 
        btnResetDocumentSettings.Location = new System.Drawing.Point(94, 6);
        btnResetDocumentSettings.Name = "btnResetDocumentSettings";
        btnResetDocumentSettings.Size = new System.Drawing.Size(79, 23);
        btnResetDocumentSettings.TabIndex = 1;
        btnResetDocumentSettings.Text = "Обновить";
        btnResetDocumentSettings.UseVisualStyleBackColor = true;
        btnResetDocumentSettings.Click += btnResetDocumentSettings_Click;
        // 
        // btnSetDocumentSettings
        // 
        btnSetDocumentSettings.Location = new System.Drawing.Point(9, 6);
        btnSetDocumentSettings.Name = "btnSetDocumentSettings";
        btnSetDocumentSettings.Size = new System.Drawing.Size(79, 23);
        btnSetDocumentSettings.TabIndex = 0;
        btnSetDocumentSettings.Text = "Установить";
        btnSetDocumentSettings.UseVisualStyleBackColor = true;
        btnSetDocumentSettings.Click += btnSetDocumentSettings_Click;
        // 
        // tabWindowsCoreSettings
        // 
        tabWindowsCoreSettings.Controls.Add(nmbWindowsSslPort);
        tabWindowsCoreSettings.Controls.Add(btnSynchronizeNTP);
        tabWindowsCoreSettings.Controls.Add(btnResetWindowsCoreSettings);
        tabWindowsCoreSettings.Controls.Add(btnSetWindowsCoreSettings);
        tabWindowsCoreSettings.Controls.Add(label21);
        tabWindowsCoreSettings.Controls.Add(label3);
        tabWindowsCoreSettings.Controls.Add(cmbTimeServer);
        tabWindowsCoreSettings.Controls.Add(chkWindowsForceFmNumbers);
        tabWindowsCoreSettings.Controls.Add(chkWindowsUseSsl);
        tabWindowsCoreSettings.Controls.Add(chkInternetTime);
        tabWindowsCoreSettings.Location = new System.Drawing.Point(4, 30);
        tabWindowsCoreSettings.Name = "tabWindowsCoreSettings";
        tabWindowsCoreSettings.Padding = new System.Windows.Forms.Padding(3);
        tabWindowsCoreSettings.Size = new System.Drawing.Size(753, 500);
        tabWindowsCoreSettings.TabIndex = 5;
        tabWindowsCoreSettings.Text = "Настройки ядра";
        tabWindowsCoreSettings.UseVisualStyleBackColor = true;
        // 
        // nmbWindowsSslPort
        // 
        nmbWindowsSslPort.Location = new System.Drawing.Point(114, 151);
        nmbWindowsSslPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
        nmbWindowsSslPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        nmbWindowsSslPort.Name = "nmbWindowsSslPort";
        nmbWindowsSslPort.Size = new System.Drawing.Size(96, 23);
        nmbWindowsSslPort.TabIndex = 6;
        nmbWindowsSslPort.Value = new decimal(new int[] { 443, 0, 0, 0 });
        // 
        // btnSynchronizeNTP
        // 
        btnSynchronizeNTP.Location = new System.Drawing.Point(10, 88);
        btnSynchronizeNTP.Name = "btnSynchronizeNTP";
        btnSynchronizeNTP.Size = new System.Drawing.Size(291, 23);
        btnSynchronizeNTP.TabIndex = 4;
        btnSynchronizeNTP.Text = "Синхронизировать время";
        btnSynchronizeNTP.UseVisualStyleBackColor = true;
        btnSynchronizeNTP.Click += btnSynchronizeNTP_Click;
        // 
        // btnResetWindowsCoreSettings
        // 
        btnResetWindowsCoreSettings.Location = new System.Drawing.Point(94, 6);
        btnResetWindowsCoreSettings.Name = "btnResetWindowsCoreSettings";
        btnResetWindowsCoreSettings.Size = new System.Drawing.Size(79, 23);
        btnResetWindowsCoreSettings.TabIndex = 1;
        btnResetWindowsCoreSettings.Text = "Обновить";
        btnResetWindowsCoreSettings.UseVisualStyleBackColor = true;
        btnResetWindowsCoreSettings.Click += btnResetWindowsCoreSettings_Click;
        // 
        // btnSetWindowsCoreSettings
        // 
        btnSetWindowsCoreSettings.Location = new System.Drawing.Point(9, 6);
        btnSetWindowsCoreSettings.Name = "btnSetWindowsCoreSettings";
        btnSetWindowsCoreSettings.Size = new System.Drawing.Size(79, 23);
        btnSetWindowsCoreSettings.TabIndex = 0;
        btnSetWindowsCoreSettings.Text = "Установить";
        btnSetWindowsCoreSettings.UseVisualStyleBackColor = true;
        btnSetWindowsCoreSettings.Click += btnSetWindowsCoreSettings_Click;
        // 
        // label21
        // 
        label21.AutoSize = true;
        label21.Location = new System.Drawing.Point(54, 155);
        label21.Name = "label21";
        label21.Size = new System.Drawing.Size(54, 15);
        label21.TabIndex = 10;
        label21.Text = "SSL порт";
        // 
        // label3
        // 
        label3.AutoSize = true;
        label3.Location = new System.Drawing.Point(10, 62);
        label3.Name = "label3";
        label3.Size = new System.Drawing.Size(98, 15);
        label3.TabIndex = 10;
        label3.Text = "Сервер времени";
        // 
        // cmbTimeServer
        // 
        cmbTimeServer.FormattingEnabled = true;
        cmbTimeServer.Items.AddRange(new object[] { "pool.ntp.org", "time.nist.gov", "time.google.com", "time.windows.com" });
        cmbTimeServer.Location = new System.Drawing.Point(109, 59);
        cmbTimeServer.Name = "cmbTimeServer";
        cmbTimeServer.Size = new System.Drawing.Size(192, 23);
        cmbTimeServer.TabIndex = 3;
        // 
        // chkWindowsForceFmNumbers
        // 
        chkWindowsForceFmNumbers.AutoSize = true;
        chkWindowsForceFmNumbers.Location = new System.Drawing.Point(17, 189);
        chkWindowsForceFmNumbers.Name = "chkWindowsForceFmNumbers";
        chkWindowsForceFmNumbers.Size = new System.Drawing.Size(317, 19);
        chkWindowsForceFmNumbers.TabIndex = 7;
        chkWindowsForceFmNumbers.Text = "Обязательное указание номера ФМ/РНМ в запросах";
        chkWindowsForceFmNumbers.UseVisualStyleBackColor = true;
        // 
        // chkWindowsUseSsl
        // 
        chkWindowsUseSsl.AutoSize = true;
        chkWindowsUseSsl.Location = new System.Drawing.Point(17, 126);
        chkWindowsUseSsl.Name = "chkWindowsUseSsl";
        chkWindowsUseSsl.Size = new System.Drawing.Size(153, 19);
        chkWindowsUseSsl.TabIndex = 5;
        chkWindowsUseSsl.Text = "Использовать SSL порт";
        chkWindowsUseSsl.UseVisualStyleBackColor = true;
        // 
        // chkInternetTime
        // 
        chkInternetTime.AutoSize = true;
        chkInternetTime.Location = new System.Drawing.Point(17, 34);
        chkInternetTime.Name = "chkInternetTime";
        chkInternetTime.Size = new System.Drawing.Size(251, 19);
        chkInternetTime.TabIndex = 2;
        chkInternetTime.Text = "Синхронизация времени через интернет";
        chkInternetTime.UseVisualStyleBackColor = true;
        // 
        // tabWindowsModuleSettings
        // 
        tabWindowsModuleSettings.Controls.Add(label31);
        tabWindowsModuleSettings.Controls.Add(cmbWindowsDefaultCalcType);
        tabWindowsModuleSettings.Controls.Add(label24);
        tabWindowsModuleSettings.Controls.Add(dtWindowsAutoCloseTime);
        tabWindowsModuleSettings.Controls.Add(btnIntegrationsConfig);
        tabWindowsModuleSettings.Controls.Add(btnResetWindowsModuleSettings);
        tabWindowsModuleSettings.Controls.Add(btnSetWindowsModuleSettings);
        tabWindowsModuleSettings.Controls.Add(chkWindowsAutoSelectTaxMode);
        tabWindowsModuleSettings.Controls.Add(chkEsepDisableRestart);
        tabWindowsModuleSettings.Controls.Add(chkWindowsDisallowZeroReceipts);
        tabWindowsModuleSettings.Controls.Add(chkWindowsAutoClose);
        tabWindowsModuleSettings.Controls.Add(chkWindowsUseTotalsInZX);
        tabWindowsModuleSettings.Controls.Add(chkWindowsAutoWithdrawal);
        tabWindowsModuleSettings.Location = new System.Drawing.Point(4, 30);
        tabWindowsModuleSettings.Name = "tabWindowsModuleSettings";
        tabWindowsModuleSettings.Padding = new System.Windows.Forms.Padding(3);
        tabWindowsModuleSettings.Size = new System.Drawing.Size(753, 500);
        tabWindowsModuleSettings.TabIndex = 14;
        tabWindowsModuleSettings.Text = "Настройки модуля";
        tabWindowsModuleSettings.UseVisualStyleBackColor = true;
        // 
        // label31
        // 
        label31.AutoSize = true;
        label31.Location = new System.Drawing.Point(17, 188);
        label31.Name = "label31";
        label31.Size = new System.Drawing.Size(186, 15);
        label31.TabIndex = 12;
        label31.Text = "Признак расчёта по умолчанию";
        // 
        // cmbWindowsDefaultCalcType
        // 
        cmbWindowsDefaultCalcType.DisplayMember = "Value";
        cmbWindowsDefaultCalcType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbWindowsDefaultCalcType.FormattingEnabled = true;
        cmbWindowsDefaultCalcType.Location = new System.Drawing.Point(206, 184);
        cmbWindowsDefaultCalcType.Name = "cmbWindowsDefaultCalcType";
        cmbWindowsDefaultCalcType.Size = new System.Drawing.Size(185, 23);
        cmbWindowsDefaultCalcType.TabIndex = 10;
        cmbWindowsDefaultCalcType.ValueMember = "Key";
        // 
        // label24
        // 
        label24.AutoSize = true;
        label24.Location = new System.Drawing.Point(36, 113);
        label24.Name = "label24";
        label24.Size = new System.Drawing.Size(99, 15);
        label24.TabIndex = 8;
        label24.Text = "Время закрытия:";
        // 
        // dtWindowsAutoCloseTime
        // 
        dtWindowsAutoCloseTime.CustomFormat = "HH:mm";
        dtWindowsAutoCloseTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        dtWindowsAutoCloseTime.Location = new System.Drawing.Point(137, 109);
        dtWindowsAutoCloseTime.Name = "dtWindowsAutoCloseTime";
        dtWindowsAutoCloseTime.ShowUpDown = true;
        dtWindowsAutoCloseTime.Size = new System.Drawing.Size(66, 23);
        dtWindowsAutoCloseTime.TabIndex = 7;
        dtWindowsAutoCloseTime.Value = new System.DateTime(2025, 6, 2, 0, 0, 0, 0);
        // 
        // btnIntegrationsConfig
        // 
        btnIntegrationsConfig.Location = new System.Drawing.Point(9, 213);
        btnIntegrationsConfig.Name = "btnIntegrationsConfig";
        btnIntegrationsConfig.Size = new System.Drawing.Size(291, 23);
        btnIntegrationsConfig.TabIndex = 11;
        btnIntegrationsConfig.Text = "Настройка интеграций";
        btnIntegrationsConfig.UseVisualStyleBackColor = true;
        btnIntegrationsConfig.Click += btnIntegrationsConfig_Click;
        // 
        // btnResetWindowsModuleSettings
        // 
        btnResetWindowsModuleSettings.Location = new System.Drawing.Point(94, 6);
        btnResetWindowsModuleSettings.Name = "btnResetWindowsModuleSettings";
        btnResetWindowsModuleSettings.Size = new System.Drawing.Size(79, 23);
        btnResetWindowsModuleSettings.TabIndex = 3;
        btnResetWindowsModuleSettings.Text = "Обновить";
        btnResetWindowsModuleSettings.UseVisualStyleBackColor = true;
        btnResetWindowsModuleSettings.Click += btnResetWindowsModuleSettings_Click;
        // 
        // btnSetWindowsModuleSettings
        // 
        btnSetWindowsModuleSettings.Location = new System.Drawing.Point(9, 6);
        btnSetWindowsModuleSettings.Name = "btnSetWindowsModuleSettings";
        btnSetWindowsModuleSettings.Size = new System.Drawing.Size(79, 23);
        btnSetWindowsModuleSettings.TabIndex = 2;
        btnSetWindowsModuleSettings.Text = "Установить";
        btnSetWindowsModuleSettings.UseVisualStyleBackColor = true;
        btnSetWindowsModuleSettings.Click += btnSetWindowsModuleSettings_Click;
        // 
        // chkWindowsAutoSelectTaxMode
        // 
        chkWindowsAutoSelectTaxMode.AutoSize = true;
        chkWindowsAutoSelectTaxMode.Location = new System.Drawing.Point(17, 163);
        chkWindowsAutoSelectTaxMode.Name = "chkWindowsAutoSelectTaxMode";
        chkWindowsAutoSelectTaxMode.Size = new System.Drawing.Size(312, 19);
        chkWindowsAutoSelectTaxMode.TabIndex = 9;
        chkWindowsAutoSelectTaxMode.Text = "Выбор налоговых параметров по признаку расчёта";
        chkWindowsAutoSelectTaxMode.UseVisualStyleBackColor = true;
        // 
        // chkEsepDisableRestart
        // 
        chkEsepDisableRestart.AutoSize = true;
        chkEsepDisableRestart.Location = new System.Drawing.Point(17, 242);
        chkEsepDisableRestart.Name = "chkEsepDisableRestart";
        chkEsepDisableRestart.Size = new System.Drawing.Size(164, 19);
        chkEsepDisableRestart.TabIndex = 12;
        chkEsepDisableRestart.Text = "Не перезапускать сервис";
        chkEsepDisableRestart.UseVisualStyleBackColor = true;
        // 
        // chkWindowsDisallowZeroReceipts
        // 
        chkWindowsDisallowZeroReceipts.AutoSize = true;
        chkWindowsDisallowZeroReceipts.Location = new System.Drawing.Point(17, 138);
        chkWindowsDisallowZeroReceipts.Name = "chkWindowsDisallowZeroReceipts";
        chkWindowsDisallowZeroReceipts.Size = new System.Drawing.Size(149, 19);
        chkWindowsDisallowZeroReceipts.TabIndex = 8;
        chkWindowsDisallowZeroReceipts.Text = "Запрет нулевых чеков";
        chkWindowsDisallowZeroReceipts.UseVisualStyleBackColor = true;
        // 
        // chkWindowsAutoClose
        // 
        chkWindowsAutoClose.AutoSize = true;
        chkWindowsAutoClose.Location = new System.Drawing.Point(17, 84);
        chkWindowsAutoClose.Name = "chkWindowsAutoClose";
        chkWindowsAutoClose.Size = new System.Drawing.Size(143, 19);
        chkWindowsAutoClose.TabIndex = 6;
        chkWindowsAutoClose.Text = "Автозакрытие смены";
        chkWindowsAutoClose.UseVisualStyleBackColor = true;
        // 
        // chkWindowsUseTotalsInZX
        // 
        chkWindowsUseTotalsInZX.AutoSize = true;
        chkWindowsUseTotalsInZX.Location = new System.Drawing.Point(17, 59);
        chkWindowsUseTotalsInZX.Name = "chkWindowsUseTotalsInZX";
        chkWindowsUseTotalsInZX.Size = new System.Drawing.Size(283, 19);
        chkWindowsUseTotalsInZX.TabIndex = 5;
        chkWindowsUseTotalsInZX.Text = "Выводить необнуляемые суммы в Z/X отчётах";
        chkWindowsUseTotalsInZX.UseVisualStyleBackColor = true;
        // 
        // chkWindowsAutoWithdrawal
        // 
        chkWindowsAutoWithdrawal.AutoSize = true;
        chkWindowsAutoWithdrawal.Location = new System.Drawing.Point(17, 34);
        chkWindowsAutoWithdrawal.Name = "chkWindowsAutoWithdrawal";
        chkWindowsAutoWithdrawal.Size = new System.Drawing.Size(235, 19);
        chkWindowsAutoWithdrawal.TabIndex = 4;
        chkWindowsAutoWithdrawal.Text = "Автоинкассация при закрытии смены";
        chkWindowsAutoWithdrawal.UseVisualStyleBackColor = true;
        // 
        // tabAndroidModuleSettings
        // 
        tabAndroidModuleSettings.Controls.Add(label32);
        tabAndroidModuleSettings.Controls.Add(dtAndroidAutoCloseTime);
        tabAndroidModuleSettings.Controls.Add(chkAndroidAutoClose);
        tabAndroidModuleSettings.Controls.Add(btnAndroidIntegrationsConfig);
        tabAndroidModuleSettings.Controls.Add(label23);
        tabAndroidModuleSettings.Controls.Add(nmbAndroidArchiveDocumentsDays);
        tabAndroidModuleSettings.Controls.Add(btnResetAndroidModuleSettings);
        tabAndroidModuleSettings.Controls.Add(btnSetAndroidModuleSettings);
        tabAndroidModuleSettings.Controls.Add(chkAndroidUseTotalsInZX);
        tabAndroidModuleSettings.Controls.Add(chkAndroidAutoWithdrawal);
        tabAndroidModuleSettings.Location = new System.Drawing.Point(4, 30);
        tabAndroidModuleSettings.Name = "tabAndroidModuleSettings";
        tabAndroidModuleSettings.Size = new System.Drawing.Size(753, 500);
        tabAndroidModuleSettings.TabIndex = 15;
        tabAndroidModuleSettings.Text = "Настройки модуля";
        tabAndroidModuleSettings.UseVisualStyleBackColor = true;
        // 
        // label32
        // 
        label32.AutoSize = true;
        label32.Location = new System.Drawing.Point(36, 140);
        label32.Name = "label32";
        label32.Size = new System.Drawing.Size(99, 15);
        label32.TabIndex = 14;
        label32.Text = "Время закрытия:";
        // 
        // dtAndroidAutoCloseTime
        // 
        dtAndroidAutoCloseTime.CustomFormat = "HH:mm";
        dtAndroidAutoCloseTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        dtAndroidAutoCloseTime.Location = new System.Drawing.Point(137, 136);
        dtAndroidAutoCloseTime.Name = "dtAndroidAutoCloseTime";
        dtAndroidAutoCloseTime.ShowUpDown = true;
        dtAndroidAutoCloseTime.Size = new System.Drawing.Size(66, 23);
        dtAndroidAutoCloseTime.TabIndex = 12;
        dtAndroidAutoCloseTime.Value = new System.DateTime(2025, 6, 2, 0, 0, 0, 0);
        // 
        // chkAndroidAutoClose
        // 
        chkAndroidAutoClose.AutoSize = true;
        chkAndroidAutoClose.Location = new System.Drawing.Point(17, 111);
        chkAndroidAutoClose.Name = "chkAndroidAutoClose";
        chkAndroidAutoClose.Size = new System.Drawing.Size(143, 19);
        chkAndroidAutoClose.TabIndex = 11;
        chkAndroidAutoClose.Text = "Автозакрытие смены";
        chkAndroidAutoClose.UseVisualStyleBackColor = true;
        // 
        // btnAndroidIntegrationsConfig
        // 
        btnAndroidIntegrationsConfig.Location = new System.Drawing.Point(17, 168);
        btnAndroidIntegrationsConfig.Name = "btnAndroidIntegrationsConfig";
        btnAndroidIntegrationsConfig.Size = new System.Drawing.Size(291, 23);
        btnAndroidIntegrationsConfig.TabIndex = 13;
        btnAndroidIntegrationsConfig.Text = "Настройка интеграций";
        btnAndroidIntegrationsConfig.UseVisualStyleBackColor = true;
        btnAndroidIntegrationsConfig.Click += btnAndroidIntegrationsConfig_Click;
        // 
        // label23
        // 
        label23.AutoSize = true;
        label23.Location = new System.Drawing.Point(17, 88);
        label23.Name = "label23";
        label23.Size = new System.Drawing.Size(161, 15);
        label23.TabIndex = 11;
        label23.Text = "Срок хранения архива (дн.):";
        // 
        // nmbAndroidArchiveDocumentsDays
        // 
        nmbAndroidArchiveDocumentsDays.Location = new System.Drawing.Point(184, 84);
        nmbAndroidArchiveDocumentsDays.Maximum = new decimal(new int[] { 90, 0, 0, 0 });
        nmbAndroidArchiveDocumentsDays.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        nmbAndroidArchiveDocumentsDays.Name = "nmbAndroidArchiveDocumentsDays";
        nmbAndroidArchiveDocumentsDays.Size = new System.Drawing.Size(68, 23);
        nmbAndroidArchiveDocumentsDays.TabIndex = 10;
        nmbAndroidArchiveDocumentsDays.Value = new decimal(new int[] { 30, 0, 0, 0 });
        // 
        // btnResetAndroidModuleSettings
        // 
        btnResetAndroidModuleSettings.Location = new System.Drawing.Point(94, 6);
        btnResetAndroidModuleSettings.Name = "btnResetAndroidModuleSettings";
        btnResetAndroidModuleSettings.Size = new System.Drawing.Size(79, 23);
        btnResetAndroidModuleSettings.TabIndex = 7;
        btnResetAndroidModuleSettings.Text = "Обновить";
        btnResetAndroidModuleSettings.UseVisualStyleBackColor = true;
        btnResetAndroidModuleSettings.Click += btnResetAndroidModuleSettings_Click;
        // 
        // btnSetAndroidModuleSettings
        // 
        btnSetAndroidModuleSettings.Location = new System.Drawing.Point(9, 6);
        btnSetAndroidModuleSettings.Name = "btnSetAndroidModuleSettings";
        btnSetAndroidModuleSettings.Size = new System.Drawing.Size(79, 23);
        btnSetAndroidModuleSettings.TabIndex = 6;
        btnSetAndroidModuleSettings.Text = "Установить";
        btnSetAndroidModuleSettings.UseVisualStyleBackColor = true;
        btnSetAndroidModuleSettings.Click += btnSetAndroidModuleSettings_Click;
        // 
        // chkAndroidUseTotalsInZX
        // 
        chkAndroidUseTotalsInZX.AutoSize = true;
        chkAndroidUseTotalsInZX.Location = new System.Drawing.Point(17, 59);
        chkAndroidUseTotalsInZX.Name = "chkAndroidUseTotalsInZX";
        chkAndroidUseTotalsInZX.Size = new System.Drawing.Size(283, 19);
        chkAndroidUseTotalsInZX.TabIndex = 9;
        chkAndroidUseTotalsInZX.Text = "Выводить необнуляемые суммы в Z/X отчётах";
        chkAndroidUseTotalsInZX.UseVisualStyleBackColor = true;
        // 
        // chkAndroidAutoWithdrawal
        // 
        chkAndroidAutoWithdrawal.AutoSize = true;
        chkAndroidAutoWithdrawal.Location = new System.Drawing.Point(17, 34);
        chkAndroidAutoWithdrawal.Name = "chkAndroidAutoWithdrawal";
        chkAndroidAutoWithdrawal.Size = new System.Drawing.Size(235, 19);
        chkAndroidAutoWithdrawal.TabIndex = 8;
        chkAndroidAutoWithdrawal.Text = "Автоинкассация при закрытии смены";
        chkAndroidAutoWithdrawal.UseVisualStyleBackColor = true;
        // 
        // tabPaymentSystems
        // 
        tabPaymentSystems.Controls.Add(pnlPaymentSystem);
        tabPaymentSystems.Controls.Add(btnLoadPaymentSystems);
        tabPaymentSystems.Controls.Add(btnSetPaymentSystems);
        tabPaymentSystems.Controls.Add(btnExportPaymentSystems);
        tabPaymentSystems.Controls.Add(btnDeletePaymentSystem);
        tabPaymentSystems.Controls.Add(btnAddPaymentSystem);
        tabPaymentSystems.Controls.Add(lstPaymentSystems);
        tabPaymentSystems.Location = new System.Drawing.Point(4, 30);
        tabPaymentSystems.Name = "tabPaymentSystems";
        tabPaymentSystems.Padding = new System.Windows.Forms.Padding(3);
        tabPaymentSystems.Size = new System.Drawing.Size(753, 500);
        tabPaymentSystems.TabIndex = 13;
        tabPaymentSystems.Text = "Платёжные системы";
        tabPaymentSystems.UseVisualStyleBackColor = true;
        // 
        // pnlPaymentSystem
        // 
        pnlPaymentSystem.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        pnlPaymentSystem.Controls.Add(chkUseIconInQr);
        pnlPaymentSystem.Controls.Add(txtPaymentTimeoutInSeconds);
        pnlPaymentSystem.Controls.Add(label27);
        pnlPaymentSystem.Controls.Add(btnClearPaymentSystemTransactions);
        pnlPaymentSystem.Controls.Add(pnlPaymentControl);
        pnlPaymentSystem.Controls.Add(chkPaymentRefundsDisabled);
        pnlPaymentSystem.Controls.Add(chkPaymentSystemEnabled);
        pnlPaymentSystem.Controls.Add(txtPaymentSystemTitle);
        pnlPaymentSystem.Controls.Add(label22);
        pnlPaymentSystem.Controls.Add(txtPaymentNames);
        pnlPaymentSystem.Controls.Add(label26);
        pnlPaymentSystem.Location = new System.Drawing.Point(231, 36);
        pnlPaymentSystem.Name = "pnlPaymentSystem";
        pnlPaymentSystem.Size = new System.Drawing.Size(515, 454);
        pnlPaymentSystem.TabIndex = 35;
        // 
        // chkUseIconInQr
        // 
        chkUseIconInQr.AutoSize = true;
        chkUseIconInQr.Location = new System.Drawing.Point(163, 132);
        chkUseIconInQr.Name = "chkUseIconInQr";
        chkUseIconInQr.Size = new System.Drawing.Size(95, 19);
        chkUseIconInQr.TabIndex = 5;
        chkUseIconInQr.Text = "Иконка в QR";
        chkUseIconInQr.UseVisualStyleBackColor = true;
        // 
        // txtPaymentTimeoutInSeconds
        // 
        txtPaymentTimeoutInSeconds.Location = new System.Drawing.Point(132, 70);
        txtPaymentTimeoutInSeconds.Maximum = new decimal(new int[] { 600, 0, 0, 0 });
        txtPaymentTimeoutInSeconds.Name = "txtPaymentTimeoutInSeconds";
        txtPaymentTimeoutInSeconds.Size = new System.Drawing.Size(120, 23);
        txtPaymentTimeoutInSeconds.TabIndex = 2;
        txtPaymentTimeoutInSeconds.Value = new decimal(new int[] { 120, 0, 0, 0 });
        // 
        // label27
        // 
        label27.AutoSize = true;
        label27.Location = new System.Drawing.Point(15, 73);
        label27.Name = "label27";
        label27.Size = new System.Drawing.Size(111, 15);
        label27.TabIndex = 46;
        label27.Text = "Таймаут оплаты, с.";
        // 
        // btnClearPaymentSystemTransactions
        // 
        btnClearPaymentSystemTransactions.Location = new System.Drawing.Point(377, 3);
        btnClearPaymentSystemTransactions.Name = "btnClearPaymentSystemTransactions";
        btnClearPaymentSystemTransactions.Size = new System.Drawing.Size(133, 23);
        btnClearPaymentSystemTransactions.TabIndex = 6;
        btnClearPaymentSystemTransactions.Text = "Очистить очередь транзакций";
        btnClearPaymentSystemTransactions.UseVisualStyleBackColor = true;
        btnClearPaymentSystemTransactions.Click += btnClearPaymentSystemTransactions_Click;
        // 
        // pnlPaymentControl
        // 
        pnlPaymentControl.Location = new System.Drawing.Point(0, 157);
        pnlPaymentControl.Name = "pnlPaymentControl";
        pnlPaymentControl.Size = new System.Drawing.Size(515, 296);
        pnlPaymentControl.TabIndex = 5;
        // 
        // chkPaymentRefundsDisabled
        // 
        chkPaymentRefundsDisabled.AutoSize = true;
        chkPaymentRefundsDisabled.Location = new System.Drawing.Point(15, 132);
        chkPaymentRefundsDisabled.Name = "chkPaymentRefundsDisabled";
        chkPaymentRefundsDisabled.Size = new System.Drawing.Size(142, 19);
        chkPaymentRefundsDisabled.TabIndex = 4;
        chkPaymentRefundsDisabled.Text = "Отключить возвраты";
        chkPaymentRefundsDisabled.UseVisualStyleBackColor = true;
        // 
        // chkPaymentSystemEnabled
        // 
        chkPaymentSystemEnabled.AutoSize = true;
        chkPaymentSystemEnabled.Location = new System.Drawing.Point(15, 15);
        chkPaymentSystemEnabled.Name = "chkPaymentSystemEnabled";
        chkPaymentSystemEnabled.Size = new System.Drawing.Size(83, 19);
        chkPaymentSystemEnabled.TabIndex = 0;
        chkPaymentSystemEnabled.Text = "Включено";
        chkPaymentSystemEnabled.UseVisualStyleBackColor = true;
        // 
        // txtPaymentSystemTitle
        // 
        txtPaymentSystemTitle.Location = new System.Drawing.Point(132, 99);
        txtPaymentSystemTitle.Name = "txtPaymentSystemTitle";
        txtPaymentSystemTitle.Size = new System.Drawing.Size(236, 23);
        txtPaymentSystemTitle.TabIndex = 3;
        // 
        // label22
        // 
        label22.AutoSize = true;
        label22.Location = new System.Drawing.Point(36, 103);
        label22.Name = "label22";
        label22.Size = new System.Drawing.Size(90, 15);
        label22.TabIndex = 38;
        label22.Text = "Наименование";
        // 
        // txtPaymentNames
        // 
        txtPaymentNames.Location = new System.Drawing.Point(132, 41);
        txtPaymentNames.Name = "txtPaymentNames";
        txtPaymentNames.Size = new System.Drawing.Size(236, 23);
        txtPaymentNames.TabIndex = 1;
        // 
        // label26
        // 
        label26.AutoSize = true;
        label26.Location = new System.Drawing.Point(55, 44);
        label26.Name = "label26";
        label26.Size = new System.Drawing.Size(71, 15);
        label26.TabIndex = 38;
        label26.Text = "Типы оплат";
        // 
        // btnLoadPaymentSystems
        // 
        btnLoadPaymentSystems.Location = new System.Drawing.Point(667, 6);
        btnLoadPaymentSystems.Name = "btnLoadPaymentSystems";
        btnLoadPaymentSystems.Size = new System.Drawing.Size(79, 23);
        btnLoadPaymentSystems.TabIndex = 34;
        btnLoadPaymentSystems.Text = "Обновить";
        btnLoadPaymentSystems.UseVisualStyleBackColor = true;
        btnLoadPaymentSystems.Click += btnLoadPaymentSystems_Click;
        // 
        // btnSetPaymentSystems
        // 
        btnSetPaymentSystems.Location = new System.Drawing.Point(582, 6);
        btnSetPaymentSystems.Name = "btnSetPaymentSystems";
        btnSetPaymentSystems.Size = new System.Drawing.Size(79, 23);
        btnSetPaymentSystems.TabIndex = 33;
        btnSetPaymentSystems.Text = "Установить";
        btnSetPaymentSystems.UseVisualStyleBackColor = true;
        btnSetPaymentSystems.Click += btnSetPaymentSystems_Click;
        // 
        // btnExportPaymentSystems
        // 
        btnExportPaymentSystems.Location = new System.Drawing.Point(168, 6);
        btnExportPaymentSystems.Name = "btnExportPaymentSystems";
        btnExportPaymentSystems.Size = new System.Drawing.Size(75, 23);
        btnExportPaymentSystems.TabIndex = 32;
        btnExportPaymentSystems.Text = "Экспорт";
        btnExportPaymentSystems.UseVisualStyleBackColor = true;
        btnExportPaymentSystems.Click += btnExportPaymentSystems_Click;
        // 
        // btnDeletePaymentSystem
        // 
        btnDeletePaymentSystem.Location = new System.Drawing.Point(87, 6);
        btnDeletePaymentSystem.Name = "btnDeletePaymentSystem";
        btnDeletePaymentSystem.Size = new System.Drawing.Size(75, 23);
        btnDeletePaymentSystem.TabIndex = 32;
        btnDeletePaymentSystem.Text = "Удалить";
        btnDeletePaymentSystem.UseVisualStyleBackColor = true;
        btnDeletePaymentSystem.Click += btnDeletePaymentSystem_Click;
        // 
        // btnAddPaymentSystem
        // 
        btnAddPaymentSystem.Location = new System.Drawing.Point(6, 6);
        btnAddPaymentSystem.Name = "btnAddPaymentSystem";
        btnAddPaymentSystem.Size = new System.Drawing.Size(75, 23);
        btnAddPaymentSystem.TabIndex = 32;
        btnAddPaymentSystem.Text = "Добавить";
        btnAddPaymentSystem.UseVisualStyleBackColor = true;
        btnAddPaymentSystem.Click += btnAddPaymentSystem_Click;
        // 
        // lstPaymentSystems
        // 
        lstPaymentSystems.DisplayMember = "DisplayId";
        lstPaymentSystems.FormattingEnabled = true;
        lstPaymentSystems.ItemHeight = 15;
        lstPaymentSystems.Location = new System.Drawing.Point(6, 36);
        lstPaymentSystems.Name = "lstPaymentSystems";
        lstPaymentSystems.Size = new System.Drawing.Size(219, 454);
        lstPaymentSystems.TabIndex = 31;
        lstPaymentSystems.ValueMember = "Id";
        lstPaymentSystems.SelectedIndexChanged += lstPaymentSystems_SelectedIndexChanged;
        // 
        // tabAndroidCoreSettings
        // 
        tabAndroidCoreSettings.Controls.Add(label19);
        tabAndroidCoreSettings.Controls.Add(cmbPayMobServerId);
        tabAndroidCoreSettings.Controls.Add(label12);
        tabAndroidCoreSettings.Controls.Add(cmbPayMobService);
        tabAndroidCoreSettings.Controls.Add(txtPayMobPassword);
        tabAndroidCoreSettings.Controls.Add(label11);
        tabAndroidCoreSettings.Controls.Add(btnResetAndroidCoreSettings);
        tabAndroidCoreSettings.Controls.Add(btnSetAndroidCoreSettings);
        tabAndroidCoreSettings.Controls.Add(chkPayMobFullRefunds);
        tabAndroidCoreSettings.Controls.Add(chkEnablePayMob);
        tabAndroidCoreSettings.Location = new System.Drawing.Point(4, 30);
        tabAndroidCoreSettings.Name = "tabAndroidCoreSettings";
        tabAndroidCoreSettings.Padding = new System.Windows.Forms.Padding(3);
        tabAndroidCoreSettings.Size = new System.Drawing.Size(753, 500);
        tabAndroidCoreSettings.TabIndex = 9;
        tabAndroidCoreSettings.Text = "Настройки ядра";
        tabAndroidCoreSettings.UseVisualStyleBackColor = true;
        // 
        // label19
        // 
        label19.AutoSize = true;
        label19.Location = new System.Drawing.Point(20, 121);
        label19.Name = "label19";
        label19.Size = new System.Drawing.Size(141, 15);
        label19.TabIndex = 23;
        label19.Text = "Идентификатор сервера";
        // 
        // cmbPayMobServerId
        // 
        cmbPayMobServerId.FormattingEnabled = true;
        cmbPayMobServerId.Items.AddRange(new object[] { "(по умолчанию)", "ru.m4bank.cct.cbt", "ru.m4bank.cct.dos" });
        cmbPayMobServerId.Location = new System.Drawing.Point(164, 118);
        cmbPayMobServerId.Name = "cmbPayMobServerId";
        cmbPayMobServerId.Size = new System.Drawing.Size(182, 23);
        cmbPayMobServerId.TabIndex = 5;
        // 
        // label12
        // 
        label12.AutoSize = true;
        label12.Location = new System.Drawing.Point(66, 93);
        label12.Name = "label12";
        label12.Size = new System.Drawing.Size(94, 15);
        label12.TabIndex = 21;
        label12.Text = "Сервис PayMob";
        // 
        // cmbPayMobService
        // 
        cmbPayMobService.FormattingEnabled = true;
        cmbPayMobService.Items.AddRange(new object[] { "ru.m4bank.cct", "ru.m4bank.kg", "ru.m4bank.softpos.dos" });
        cmbPayMobService.Location = new System.Drawing.Point(164, 89);
        cmbPayMobService.Name = "cmbPayMobService";
        cmbPayMobService.Size = new System.Drawing.Size(182, 23);
        cmbPayMobService.TabIndex = 4;
        // 
        // txtPayMobPassword
        // 
        txtPayMobPassword.Location = new System.Drawing.Point(164, 60);
        txtPayMobPassword.Name = "txtPayMobPassword";
        txtPayMobPassword.PasswordChar = '*';
        txtPayMobPassword.Size = new System.Drawing.Size(182, 23);
        txtPayMobPassword.TabIndex = 3;
        // 
        // label11
        // 
        label11.AutoSize = true;
        label11.Location = new System.Drawing.Point(65, 63);
        label11.Name = "label11";
        label11.Size = new System.Drawing.Size(96, 15);
        label11.TabIndex = 18;
        label11.Text = "Пароль PayMob";
        // 
        // btnResetAndroidCoreSettings
        // 
        btnResetAndroidCoreSettings.Location = new System.Drawing.Point(94, 6);
        btnResetAndroidCoreSettings.Name = "btnResetAndroidCoreSettings";
        btnResetAndroidCoreSettings.Size = new System.Drawing.Size(79, 23);
        btnResetAndroidCoreSettings.TabIndex = 1;
        btnResetAndroidCoreSettings.Text = "Обновить";
        btnResetAndroidCoreSettings.UseVisualStyleBackColor = true;
        btnResetAndroidCoreSettings.Click += btnResetAndroidCoreSettings_Click;
        // 
        // btnSetAndroidCoreSettings
        // 
        btnSetAndroidCoreSettings.Location = new System.Drawing.Point(9, 6);
        btnSetAndroidCoreSettings.Name = "btnSetAndroidCoreSettings";
        btnSetAndroidCoreSettings.Size = new System.Drawing.Size(79, 23);
        btnSetAndroidCoreSettings.TabIndex = 0;
        btnSetAndroidCoreSettings.Text = "Установить";
        btnSetAndroidCoreSettings.UseVisualStyleBackColor = true;
        btnSetAndroidCoreSettings.Click += btnSetAndroidCoreSettings_Click;
        // 
        // chkPayMobFullRefunds
        // 
        chkPayMobFullRefunds.AutoSize = true;
        chkPayMobFullRefunds.Location = new System.Drawing.Point(164, 147);
        chkPayMobFullRefunds.Name = "chkPayMobFullRefunds";
        chkPayMobFullRefunds.Size = new System.Drawing.Size(165, 19);
        chkPayMobFullRefunds.TabIndex = 2;
        chkPayMobFullRefunds.Text = "Только полные возвраты";
        chkPayMobFullRefunds.UseVisualStyleBackColor = true;
        // 
        // chkEnablePayMob
        // 
        chkEnablePayMob.AutoSize = true;
        chkEnablePayMob.Location = new System.Drawing.Point(17, 37);
        chkEnablePayMob.Name = "chkEnablePayMob";
        chkEnablePayMob.Size = new System.Drawing.Size(203, 19);
        chkEnablePayMob.TabIndex = 2;
        chkEnablePayMob.Text = "Включить оплату через PayMob";
        chkEnablePayMob.UseVisualStyleBackColor = true;
        // 
        // tabUsers
        // 
        tabUsers.Controls.Add(btnDeleteUser);
        tabUsers.Controls.Add(btnRefreshUsers);
        tabUsers.Controls.Add(btnEditUser);
        tabUsers.Controls.Add(btnAddUser);
        tabUsers.Controls.Add(grdUsers);
        tabUsers.Location = new System.Drawing.Point(4, 30);
        tabUsers.Name = "tabUsers";
        tabUsers.Padding = new System.Windows.Forms.Padding(3);
        tabUsers.Size = new System.Drawing.Size(753, 500);
        tabUsers.TabIndex = 16;
        tabUsers.Text = "Пользователи";
        tabUsers.UseVisualStyleBackColor = true;
        // 
        // btnDeleteUser
        // 
        btnDeleteUser.Enabled = false;
        btnDeleteUser.Location = new System.Drawing.Point(347, 265);
        btnDeleteUser.Name = "btnDeleteUser";
        btnDeleteUser.Size = new System.Drawing.Size(111, 23);
        btnDeleteUser.TabIndex = 10;
        btnDeleteUser.Text = "Удалить";
        btnDeleteUser.UseVisualStyleBackColor = true;
        btnDeleteUser.Click += btnDeleteUser_Click;
        // 
        // btnRefreshUsers
        // 
        btnRefreshUsers.Location = new System.Drawing.Point(6, 265);
        btnRefreshUsers.Name = "btnRefreshUsers";
        btnRefreshUsers.Size = new System.Drawing.Size(88, 23);
        btnRefreshUsers.TabIndex = 7;
        btnRefreshUsers.Text = "Обновить";
        btnRefreshUsers.UseVisualStyleBackColor = true;
        btnRefreshUsers.Click += btnRefreshUsers_Click;
        // 
        // btnEditUser
        // 
        btnEditUser.Enabled = false;
        btnEditUser.Location = new System.Drawing.Point(224, 265);
        btnEditUser.Name = "btnEditUser";
        btnEditUser.Size = new System.Drawing.Size(117, 23);
        btnEditUser.TabIndex = 9;
        btnEditUser.Text = "Изменить";
        btnEditUser.UseVisualStyleBackColor = true;
        btnEditUser.Click += btnEditUser_Click;
        // 
        // btnAddUser
        // 
        btnAddUser.Location = new System.Drawing.Point(100, 265);
        btnAddUser.Name = "btnAddUser";
        btnAddUser.Size = new System.Drawing.Size(117, 23);
        btnAddUser.TabIndex = 8;
        btnAddUser.Text = "Добавить";
        btnAddUser.UseVisualStyleBackColor = true;
        btnAddUser.Click += btnAddUser_Click;
        // 
        // grdUsers
        // 
        grdUsers.AllowUserToAddRows = false;
        grdUsers.AllowUserToDeleteRows = false;
        grdUsers.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        grdUsers.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grdUsers.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { dataGridViewTextBoxColumn4, dataGridViewTextBoxColumn5, dataGridViewTextBoxColumn6 });
        grdUsers.Location = new System.Drawing.Point(6, 6);
        grdUsers.MultiSelect = false;
        grdUsers.Name = "grdUsers";
        grdUsers.ReadOnly = true;
        grdUsers.RowTemplate.Height = 25;
        grdUsers.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        grdUsers.Size = new System.Drawing.Size(741, 253);
        grdUsers.TabIndex = 6;
        grdUsers.RowStateChanged += grdUsers_RowStateChanged;
        // 
        // dataGridViewTextBoxColumn4
        // 
        dataGridViewTextBoxColumn4.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
        dataGridViewTextBoxColumn4.FillWeight = 100.1F;
        dataGridViewTextBoxColumn4.HeaderText = "ID";
        dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
        dataGridViewTextBoxColumn4.ReadOnly = true;
        // 
        // dataGridViewTextBoxColumn5
        // 
        dataGridViewTextBoxColumn5.FillWeight = 111.92893F;
        dataGridViewTextBoxColumn5.HeaderText = "Имя";
        dataGridViewTextBoxColumn5.Name = "dataGridViewTextBoxColumn5";
        dataGridViewTextBoxColumn5.ReadOnly = true;
        // 
        // dataGridViewTextBoxColumn6
        // 
        dataGridViewTextBoxColumn6.FillWeight = 111.92893F;
        dataGridViewTextBoxColumn6.HeaderText = "Тип";
        dataGridViewTextBoxColumn6.Name = "dataGridViewTextBoxColumn6";
        dataGridViewTextBoxColumn6.ReadOnly = true;
        // 
        // tabWindowsServiceSettings
        // 
        tabWindowsServiceSettings.Controls.Add(btnCreateBackup);
        tabWindowsServiceSettings.Controls.Add(chkDisableRequestQueue);
        tabWindowsServiceSettings.Controls.Add(chkEnableEsepCore);
        tabWindowsServiceSettings.Controls.Add(chkEnableBlankCore);
        tabWindowsServiceSettings.Controls.Add(chkUseBackups);
        tabWindowsServiceSettings.Controls.Add(txt1CAdapterPort);
        tabWindowsServiceSettings.Controls.Add(label6);
        tabWindowsServiceSettings.Controls.Add(label5);
        tabWindowsServiceSettings.Controls.Add(cmb1CAdapterCore);
        tabWindowsServiceSettings.Controls.Add(chkEnable1CAdapter);
        tabWindowsServiceSettings.Controls.Add(btnCheckWindowsForUpdates);
        tabWindowsServiceSettings.Controls.Add(btnResetWindowsServiceSettings);
        tabWindowsServiceSettings.Controls.Add(btnSetWindowsServiceSettings);
        tabWindowsServiceSettings.Controls.Add(chkAutomaticWindowsServiceUpdates);
        tabWindowsServiceSettings.Location = new System.Drawing.Point(4, 30);
        tabWindowsServiceSettings.Name = "tabWindowsServiceSettings";
        tabWindowsServiceSettings.Padding = new System.Windows.Forms.Padding(3);
        tabWindowsServiceSettings.Size = new System.Drawing.Size(753, 500);
        tabWindowsServiceSettings.TabIndex = 6;
        tabWindowsServiceSettings.Text = "Настройки сервиса";
        tabWindowsServiceSettings.UseVisualStyleBackColor = true;
        // 
        // btnCreateBackup
        // 
        btnCreateBackup.Location = new System.Drawing.Point(17, 204);
        btnCreateBackup.Name = "btnCreateBackup";
        btnCreateBackup.Size = new System.Drawing.Size(284, 23);
        btnCreateBackup.TabIndex = 8;
        btnCreateBackup.Text = "Создать бэкап";
        btnCreateBackup.UseVisualStyleBackColor = true;
        btnCreateBackup.Click += btnCreateBackup_Click;
        // 
        // chkDisableRequestQueue
        // 
        chkDisableRequestQueue.AutoSize = true;
        chkDisableRequestQueue.Location = new System.Drawing.Point(17, 283);
        chkDisableRequestQueue.Name = "chkDisableRequestQueue";
        chkDisableRequestQueue.Size = new System.Drawing.Size(191, 19);
        chkDisableRequestQueue.TabIndex = 11;
        chkDisableRequestQueue.Text = "Отключить очереди запросов";
        chkDisableRequestQueue.UseVisualStyleBackColor = true;
        // 
        // chkEnableEsepCore
        // 
        chkEnableEsepCore.AutoSize = true;
        chkEnableEsepCore.Location = new System.Drawing.Point(17, 258);
        chkEnableEsepCore.Name = "chkEnableEsepCore";
        chkEnableEsepCore.Size = new System.Drawing.Size(165, 19);
        chkEnableEsepCore.TabIndex = 10;
        chkEnableEsepCore.Text = "Использовать ядро ЭСЕП";
        chkEnableEsepCore.UseVisualStyleBackColor = true;
        // 
        // chkEnableBlankCore
        // 
        chkEnableBlankCore.AutoSize = true;
        chkEnableBlankCore.Location = new System.Drawing.Point(18, 233);
        chkEnableBlankCore.Name = "chkEnableBlankCore";
        chkEnableBlankCore.Size = new System.Drawing.Size(170, 19);
        chkEnableBlankCore.TabIndex = 9;
        chkEnableBlankCore.Text = "Использовать бланк-ядро";
        chkEnableBlankCore.UseVisualStyleBackColor = true;
        // 
        // chkUseBackups
        // 
        chkUseBackups.AutoSize = true;
        chkUseBackups.Location = new System.Drawing.Point(17, 179);
        chkUseBackups.Name = "chkUseBackups";
        chkUseBackups.Size = new System.Drawing.Size(161, 19);
        chkUseBackups.TabIndex = 7;
        chkUseBackups.Text = "Автоматические бэкапы";
        chkUseBackups.UseVisualStyleBackColor = true;
        // 
        // txt1CAdapterPort
        // 
        txt1CAdapterPort.Location = new System.Drawing.Point(109, 144);
        txt1CAdapterPort.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
        txt1CAdapterPort.Minimum = new decimal(new int[] { 1000, 0, 0, 0 });
        txt1CAdapterPort.Name = "txt1CAdapterPort";
        txt1CAdapterPort.Size = new System.Drawing.Size(64, 23);
        txt1CAdapterPort.TabIndex = 6;
        txt1CAdapterPort.Value = new decimal(new int[] { 4448, 0, 0, 0 });
        // 
        // label6
        // 
        label6.AutoSize = true;
        label6.Location = new System.Drawing.Point(71, 117);
        label6.Name = "label6";
        label6.Size = new System.Drawing.Size(34, 15);
        label6.TabIndex = 18;
        label6.Text = "Ядро";
        // 
        // label5
        // 
        label5.AutoSize = true;
        label5.Location = new System.Drawing.Point(18, 147);
        label5.Name = "label5";
        label5.Size = new System.Drawing.Size(87, 15);
        label5.TabIndex = 19;
        label5.Text = "Порт адаптера";
        // 
        // cmb1CAdapterCore
        // 
        cmb1CAdapterCore.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmb1CAdapterCore.FormattingEnabled = true;
        cmb1CAdapterCore.Items.AddRange(new object[] { "Облачное", "Смарт-карта", "Программное", "Бланк", "Эсеп" });
        cmb1CAdapterCore.Location = new System.Drawing.Point(109, 114);
        cmb1CAdapterCore.Name = "cmb1CAdapterCore";
        cmb1CAdapterCore.Size = new System.Drawing.Size(192, 23);
        cmb1CAdapterCore.TabIndex = 5;
        // 
        // chkEnable1CAdapter
        // 
        chkEnable1CAdapter.AutoSize = true;
        chkEnable1CAdapter.Location = new System.Drawing.Point(17, 89);
        chkEnable1CAdapter.Name = "chkEnable1CAdapter";
        chkEnable1CAdapter.Size = new System.Drawing.Size(144, 19);
        chkEnable1CAdapter.TabIndex = 4;
        chkEnable1CAdapter.Text = "Включить адаптер 1C";
        chkEnable1CAdapter.UseVisualStyleBackColor = true;
        // 
        // btnCheckWindowsForUpdates
        // 
        btnCheckWindowsForUpdates.Location = new System.Drawing.Point(17, 58);
        btnCheckWindowsForUpdates.Name = "btnCheckWindowsForUpdates";
        btnCheckWindowsForUpdates.Size = new System.Drawing.Size(284, 23);
        btnCheckWindowsForUpdates.TabIndex = 3;
        btnCheckWindowsForUpdates.Text = "Проверить обновления сервиса";
        btnCheckWindowsForUpdates.UseVisualStyleBackColor = true;
        btnCheckWindowsForUpdates.Click += btnCheckWindowsForUpdates_Click;
        // 
        // btnResetWindowsServiceSettings
        // 
        btnResetWindowsServiceSettings.Location = new System.Drawing.Point(94, 6);
        btnResetWindowsServiceSettings.Name = "btnResetWindowsServiceSettings";
        btnResetWindowsServiceSettings.Size = new System.Drawing.Size(79, 23);
        btnResetWindowsServiceSettings.TabIndex = 1;
        btnResetWindowsServiceSettings.Text = "Обновить";
        btnResetWindowsServiceSettings.UseVisualStyleBackColor = true;
        btnResetWindowsServiceSettings.Click += btnResetWindowsServiceSettings_Click;
        // 
        // btnSetWindowsServiceSettings
        // 
        btnSetWindowsServiceSettings.Location = new System.Drawing.Point(9, 6);
        btnSetWindowsServiceSettings.Name = "btnSetWindowsServiceSettings";
        btnSetWindowsServiceSettings.Size = new System.Drawing.Size(79, 23);
        btnSetWindowsServiceSettings.TabIndex = 0;
        btnSetWindowsServiceSettings.Text = "Установить";
        btnSetWindowsServiceSettings.UseVisualStyleBackColor = true;
        btnSetWindowsServiceSettings.Click += btnSetWindowsServiceSettings_Click;
        // 
        // chkAutomaticWindowsServiceUpdates
        // 
        chkAutomaticWindowsServiceUpdates.AutoSize = true;
        chkAutomaticWindowsServiceUpdates.Location = new System.Drawing.Point(17, 34);
        chkAutomaticWindowsServiceUpdates.Name = "chkAutomaticWindowsServiceUpdates";
        chkAutomaticWindowsServiceUpdates.Size = new System.Drawing.Size(234, 19);
        chkAutomaticWindowsServiceUpdates.TabIndex = 2;
        chkAutomaticWindowsServiceUpdates.Text = "Автоматические обновления сервиса";
        chkAutomaticWindowsServiceUpdates.UseVisualStyleBackColor = true;
        // 
        // tabAndroidServiceSettings
        // 
        tabAndroidServiceSettings.Controls.Add(chkAndroidEnableBlankCore);
        tabAndroidServiceSettings.Controls.Add(btnResetAndroidServiceSettings);
        tabAndroidServiceSettings.Controls.Add(btnSetAndroidServiceSettings);
        tabAndroidServiceSettings.Controls.Add(btnAndroidCreateBackup);
        tabAndroidServiceSettings.Controls.Add(chkAndroidUseBackups);
        tabAndroidServiceSettings.Location = new System.Drawing.Point(4, 30);
        tabAndroidServiceSettings.Name = "tabAndroidServiceSettings";
        tabAndroidServiceSettings.Padding = new System.Windows.Forms.Padding(3);
        tabAndroidServiceSettings.Size = new System.Drawing.Size(753, 500);
        tabAndroidServiceSettings.TabIndex = 11;
        tabAndroidServiceSettings.Text = "Настройки сервиса";
        tabAndroidServiceSettings.UseVisualStyleBackColor = true;
        // 
        // chkAndroidEnableBlankCore
        // 
        chkAndroidEnableBlankCore.AutoSize = true;
        chkAndroidEnableBlankCore.Location = new System.Drawing.Point(17, 93);
        chkAndroidEnableBlankCore.Name = "chkAndroidEnableBlankCore";
        chkAndroidEnableBlankCore.Size = new System.Drawing.Size(170, 19);
        chkAndroidEnableBlankCore.TabIndex = 4;
        chkAndroidEnableBlankCore.Text = "Использовать бланк-ядро";
        chkAndroidEnableBlankCore.UseVisualStyleBackColor = true;
        // 
        // btnResetAndroidServiceSettings
        // 
        btnResetAndroidServiceSettings.Location = new System.Drawing.Point(94, 6);
        btnResetAndroidServiceSettings.Name = "btnResetAndroidServiceSettings";
        btnResetAndroidServiceSettings.Size = new System.Drawing.Size(79, 23);
        btnResetAndroidServiceSettings.TabIndex = 1;
        btnResetAndroidServiceSettings.Text = "Обновить";
        btnResetAndroidServiceSettings.UseVisualStyleBackColor = true;
        btnResetAndroidServiceSettings.Click += btnResetAndroidServiceSettings_Click;
        // 
        // btnSetAndroidServiceSettings
        // 
        btnSetAndroidServiceSettings.Location = new System.Drawing.Point(9, 6);
        btnSetAndroidServiceSettings.Name = "btnSetAndroidServiceSettings";
        btnSetAndroidServiceSettings.Size = new System.Drawing.Size(79, 23);
        btnSetAndroidServiceSettings.TabIndex = 0;
        btnSetAndroidServiceSettings.Text = "Установить";
        btnSetAndroidServiceSettings.UseVisualStyleBackColor = true;
        btnSetAndroidServiceSettings.Click += btnSetAndroidServiceSettings_Click;
        // 
        // btnAndroidCreateBackup
        // 
        btnAndroidCreateBackup.Location = new System.Drawing.Point(17, 64);
        btnAndroidCreateBackup.Name = "btnAndroidCreateBackup";
        btnAndroidCreateBackup.Size = new System.Drawing.Size(284, 23);
        btnAndroidCreateBackup.TabIndex = 3;
        btnAndroidCreateBackup.Text = "Создать бэкап";
        btnAndroidCreateBackup.UseVisualStyleBackColor = true;
        btnAndroidCreateBackup.Click += btnAndroidCreateBackup_Click;
        // 
        // chkAndroidUseBackups
        // 
        chkAndroidUseBackups.AutoSize = true;
        chkAndroidUseBackups.Location = new System.Drawing.Point(17, 39);
        chkAndroidUseBackups.Name = "chkAndroidUseBackups";
        chkAndroidUseBackups.Size = new System.Drawing.Size(161, 19);
        chkAndroidUseBackups.TabIndex = 2;
        chkAndroidUseBackups.Text = "Автоматические бэкапы";
        chkAndroidUseBackups.UseVisualStyleBackColor = true;
        // 
        // tabOPOSSettings
        // 
        tabOPOSSettings.Controls.Add(label16);
        tabOPOSSettings.Controls.Add(cmbOPOSCharset);
        tabOPOSSettings.Controls.Add(btnOPOSSetCurrentFmNumber);
        tabOPOSSettings.Controls.Add(btnOPOSSetCurrentURL);
        tabOPOSSettings.Controls.Add(label14);
        tabOPOSSettings.Controls.Add(cmbOPOSStRate);
        tabOPOSSettings.Controls.Add(txtOPOSFmNumber);
        tabOPOSSettings.Controls.Add(label15);
        tabOPOSSettings.Controls.Add(txtOPOSServiceURL);
        tabOPOSSettings.Controls.Add(label13);
        tabOPOSSettings.Controls.Add(btnRefreshOPOSDriver);
        tabOPOSSettings.Controls.Add(btnSetupOPOSDriver);
        tabOPOSSettings.Controls.Add(chkUseOPOSDriver);
        tabOPOSSettings.Location = new System.Drawing.Point(4, 30);
        tabOPOSSettings.Name = "tabOPOSSettings";
        tabOPOSSettings.Padding = new System.Windows.Forms.Padding(3);
        tabOPOSSettings.Size = new System.Drawing.Size(753, 500);
        tabOPOSSettings.TabIndex = 10;
        tabOPOSSettings.Text = "Настройки OPOS";
        tabOPOSSettings.UseVisualStyleBackColor = true;
        // 
        // label16
        // 
        label16.AutoSize = true;
        label16.Location = new System.Drawing.Point(17, 152);
        label16.Name = "label16";
        label16.Size = new System.Drawing.Size(66, 15);
        label16.TabIndex = 24;
        label16.Text = "Кодировка";
        // 
        // cmbOPOSCharset
        // 
        cmbOPOSCharset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbOPOSCharset.FormattingEnabled = true;
        cmbOPOSCharset.Items.AddRange(new object[] { "(по умолчанию)", "windows-1251", "cp-866" });
        cmbOPOSCharset.Location = new System.Drawing.Point(92, 149);
        cmbOPOSCharset.Name = "cmbOPOSCharset";
        cmbOPOSCharset.Size = new System.Drawing.Size(203, 23);
        cmbOPOSCharset.TabIndex = 23;
        // 
        // btnOPOSSetCurrentFmNumber
        // 
        btnOPOSSetCurrentFmNumber.Location = new System.Drawing.Point(301, 89);
        btnOPOSSetCurrentFmNumber.Name = "btnOPOSSetCurrentFmNumber";
        btnOPOSSetCurrentFmNumber.Size = new System.Drawing.Size(152, 23);
        btnOPOSSetCurrentFmNumber.TabIndex = 6;
        btnOPOSSetCurrentFmNumber.Text = "Установить текущий";
        btnOPOSSetCurrentFmNumber.UseVisualStyleBackColor = true;
        btnOPOSSetCurrentFmNumber.Click += btnOPOSSetCurrentFmNumber_Click;
        // 
        // btnOPOSSetCurrentURL
        // 
        btnOPOSSetCurrentURL.Location = new System.Drawing.Point(301, 60);
        btnOPOSSetCurrentURL.Name = "btnOPOSSetCurrentURL";
        btnOPOSSetCurrentURL.Size = new System.Drawing.Size(152, 23);
        btnOPOSSetCurrentURL.TabIndex = 4;
        btnOPOSSetCurrentURL.Text = "Установить текущий";
        btnOPOSSetCurrentURL.UseVisualStyleBackColor = true;
        btnOPOSSetCurrentURL.Click += btnOPOSSetCurrentURL_Click;
        // 
        // label14
        // 
        label14.AutoSize = true;
        label14.Location = new System.Drawing.Point(13, 124);
        label14.Name = "label14";
        label14.Size = new System.Drawing.Size(73, 15);
        label14.TabIndex = 22;
        label14.Text = "Ставка НСП";
        // 
        // cmbOPOSStRate
        // 
        cmbOPOSStRate.DisplayMember = "Value";
        cmbOPOSStRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cmbOPOSStRate.FormattingEnabled = true;
        cmbOPOSStRate.Location = new System.Drawing.Point(92, 120);
        cmbOPOSStRate.Name = "cmbOPOSStRate";
        cmbOPOSStRate.Size = new System.Drawing.Size(203, 23);
        cmbOPOSStRate.TabIndex = 7;
        cmbOPOSStRate.ValueMember = "Key";
        // 
        // txtOPOSFmNumber
        // 
        txtOPOSFmNumber.Location = new System.Drawing.Point(92, 89);
        txtOPOSFmNumber.MaxLength = 16;
        txtOPOSFmNumber.Name = "txtOPOSFmNumber";
        txtOPOSFmNumber.Size = new System.Drawing.Size(203, 23);
        txtOPOSFmNumber.TabIndex = 5;
        // 
        // label15
        // 
        label15.AutoSize = true;
        label15.Location = new System.Drawing.Point(11, 92);
        label15.Name = "label15";
        label15.Size = new System.Drawing.Size(68, 15);
        label15.TabIndex = 20;
        label15.Text = "Номер ФМ";
        // 
        // txtOPOSServiceURL
        // 
        txtOPOSServiceURL.Location = new System.Drawing.Point(92, 60);
        txtOPOSServiceURL.Name = "txtOPOSServiceURL";
        txtOPOSServiceURL.Size = new System.Drawing.Size(203, 23);
        txtOPOSServiceURL.TabIndex = 3;
        // 
        // label13
        // 
        label13.AutoSize = true;
        label13.Location = new System.Drawing.Point(11, 63);
        label13.Name = "label13";
        label13.Size = new System.Drawing.Size(75, 15);
        label13.TabIndex = 20;
        label13.Text = "URL сервиса";
        // 
        // btnRefreshOPOSDriver
        // 
        btnRefreshOPOSDriver.Location = new System.Drawing.Point(94, 6);
        btnRefreshOPOSDriver.Name = "btnRefreshOPOSDriver";
        btnRefreshOPOSDriver.Size = new System.Drawing.Size(79, 23);
        btnRefreshOPOSDriver.TabIndex = 1;
        btnRefreshOPOSDriver.Text = "Обновить";
        btnRefreshOPOSDriver.UseVisualStyleBackColor = true;
        btnRefreshOPOSDriver.Click += btnRefreshOPOSDriver_Click;
        // 
        // btnSetupOPOSDriver
        // 
        btnSetupOPOSDriver.Location = new System.Drawing.Point(9, 6);
        btnSetupOPOSDriver.Name = "btnSetupOPOSDriver";
        btnSetupOPOSDriver.Size = new System.Drawing.Size(79, 23);
        btnSetupOPOSDriver.TabIndex = 0;
        btnSetupOPOSDriver.Text = "Установить";
        btnSetupOPOSDriver.UseVisualStyleBackColor = true;
        btnSetupOPOSDriver.Click += btnSetupOPOSDriver_Click;
        // 
        // chkUseOPOSDriver
        // 
        chkUseOPOSDriver.AutoSize = true;
        chkUseOPOSDriver.Location = new System.Drawing.Point(10, 35);
        chkUseOPOSDriver.Name = "chkUseOPOSDriver";
        chkUseOPOSDriver.Size = new System.Drawing.Size(163, 19);
        chkUseOPOSDriver.TabIndex = 2;
        chkUseOPOSDriver.Text = "Включить драйвер OPOS";
        chkUseOPOSDriver.UseVisualStyleBackColor = true;
        // 
        // lblStatus
        // 
        lblStatus.AutoSize = true;
        lblStatus.Location = new System.Drawing.Point(14, 9);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new System.Drawing.Size(22, 15);
        lblStatus.TabIndex = 4;
        lblStatus.Text = "---";
        // 
        // btnChangeCore
        // 
        btnChangeCore.Location = new System.Drawing.Point(868, 10);
        btnChangeCore.Name = "btnChangeCore";
        btnChangeCore.Size = new System.Drawing.Size(90, 23);
        btnChangeCore.TabIndex = 2;
        btnChangeCore.Text = "Сменить";
        btnChangeCore.UseVisualStyleBackColor = true;
        btnChangeCore.Click += btnChangeCore_Click;
        // 
        // lstTabs
        // 
        lstTabs.FormattingEnabled = true;
        lstTabs.ItemHeight = 15;
        lstTabs.Location = new System.Drawing.Point(14, 40);
        lstTabs.Name = "lstTabs";
        lstTabs.Size = new System.Drawing.Size(181, 529);
        lstTabs.TabIndex = 0;
        lstTabs.SelectedIndexChanged += lstTabs_SelectedIndexChanged;
        // 
        // MainForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(964, 575);
        Controls.Add(lstTabs);
        Controls.Add(btnChangeCore);
        Controls.Add(lblStatus);
        Controls.Add(tabMain);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        Icon = ((System.Drawing.Icon)resources.GetObject("$this.Icon"));
        MaximizeBox = false;
        Name = "MainForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Конфигуратор фискального сервиса";
        FormClosed += MainForm_FormClosed;
        Load += MainForm_Load;
        tabMain.ResumeLayout(false);
        tabService.ResumeLayout(false);
        tabService.PerformLayout();
        mnuRestartOptions.ResumeLayout(false);
        tabRegistrations.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)grdRegistrations).EndInit();
        tabPrinterSettings.ResumeLayout(false);
        tabPrinterSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtReceiptCopies).EndInit();
        tabSmartCard.ResumeLayout(false);
        tabSmartCard.PerformLayout();
        tabReports.ResumeLayout(false);
        grpDateReports.ResumeLayout(false);
        grpDateReports.PerformLayout();
        tabSectionCounters.ResumeLayout(false);
        tabSectionCounters.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)grdSectionCounters).EndInit();
        tabQueueSettings.ResumeLayout(false);
        tabQueueSettings.PerformLayout();
        tabDocumentSettings.ResumeLayout(false);
        tabDocumentSettings.PerformLayout();
        grpWindowsDocumentSettings.ResumeLayout(false);
        grpWindowsDocumentSettings.PerformLayout();
        tabWindowsCoreSettings.ResumeLayout(false);
        tabWindowsCoreSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)nmbWindowsSslPort).EndInit();
        tabWindowsModuleSettings.ResumeLayout(false);
        tabWindowsModuleSettings.PerformLayout();
        tabAndroidModuleSettings.ResumeLayout(false);
        tabAndroidModuleSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)nmbAndroidArchiveDocumentsDays).EndInit();
        tabPaymentSystems.ResumeLayout(false);
        pnlPaymentSystem.ResumeLayout(false);
        pnlPaymentSystem.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtPaymentTimeoutInSeconds).EndInit();
        tabAndroidCoreSettings.ResumeLayout(false);
        tabAndroidCoreSettings.PerformLayout();
        tabUsers.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)grdUsers).EndInit();
        tabWindowsServiceSettings.ResumeLayout(false);
        tabWindowsServiceSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txt1CAdapterPort).EndInit();
        tabAndroidServiceSettings.ResumeLayout(false);
        tabAndroidServiceSettings.PerformLayout();
        tabOPOSSettings.ResumeLayout(false);
        tabOPOSSettings.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TabControl tabMain;
    private System.Windows.Forms.TabPage tabService;
    private System.Windows.Forms.Button btnGetShiftState;
    private System.Windows.Forms.Button btnCloseShift;
    private System.Windows.Forms.Button btnRefreshFM;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.ComboBox cmbFmNumber;
    private System.Windows.Forms.Button btnSetOFDServer;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.ComboBox cmbOFDServer;
    private System.Windows.Forms.Button btnGetNetworkInfo;
    private System.Windows.Forms.Button btnCheckLicense;
    private System.Windows.Forms.Button btnReceiveRegistrationStatus;
    private System.Windows.Forms.TextBox txtStatus;
    private System.Windows.Forms.Button btnGetServiceInfo;
    private System.Windows.Forms.Button btnRestartService;
    private System.Windows.Forms.ContextMenuStrip mnuRestartOptions;
    private System.Windows.Forms.ToolStripMenuItem mnuRestartHard;
    private System.Windows.Forms.TabPage tabRegistrations;
    private System.Windows.Forms.Button btnUpdateRestData;
    private System.Windows.Forms.Button btnRefreshRegistrations;
    private System.Windows.Forms.Button btnReregister;
    private System.Windows.Forms.Button btnCloseFN;
    private System.Windows.Forms.Button btnRegisterViaCode;
    private System.Windows.Forms.Button btnRegister;
    private System.Windows.Forms.DataGridView grdRegistrations;
    private System.Windows.Forms.DataGridViewTextBoxColumn registrationNumber;
    private System.Windows.Forms.DataGridViewTextBoxColumn fmNumber;
    private System.Windows.Forms.DataGridViewTextBoxColumn companyName;
    private System.Windows.Forms.DataGridViewTextBoxColumn place;
    private System.Windows.Forms.DataGridViewTextBoxColumn address;
    private System.Windows.Forms.TabPage tabPrinterSettings;
    private System.Windows.Forms.NumericUpDown txtReceiptCopies;
    private System.Windows.Forms.Label label25;
    private System.Windows.Forms.CheckBox chkUsePrintBuffer;
    private System.Windows.Forms.CheckBox chkPrinterUseCashDrawer;
    private System.Windows.Forms.CheckBox chkWindowsPrintToBitmap;
    private System.Windows.Forms.CheckBox chkUsePrintQueue;
    private System.Windows.Forms.Button btnPrinterFont;
    private System.Windows.Forms.Button btnClearPrintQueue;
    private System.Windows.Forms.Button btnRestartPrintQueue;
    private System.Windows.Forms.Button btnPrinterTemplates;
    private System.Windows.Forms.Button btnEditLogo;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.ComboBox cmbPrinterFmNumber;
    private System.Windows.Forms.Panel pnlPrinterSettings;
    private System.Windows.Forms.Button btnResetPrinter;
    private System.Windows.Forms.Button btnSetPrinter;
    private System.Windows.Forms.Label label30;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.ComboBox cmbBillTemplate;
    private System.Windows.Forms.ComboBox cmbPrinterClass;
    private System.Windows.Forms.Button btnTestPrint;
    private System.Windows.Forms.TabPage tabSmartCard;
    private System.Windows.Forms.Label label20;
    private System.Windows.Forms.TextBox txtExternalSmartCardReaders;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.ComboBox cmbSmartCardFmNumber;
    private System.Windows.Forms.Button btnGetExternalSmartCards;
    private System.Windows.Forms.Button btnSaveExternalSmartCards;
    private System.Windows.Forms.Button btnResetSmartCard;
    private System.Windows.Forms.Button btnSetSmartCard;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.ComboBox cmbSmartCardReader;
    private System.Windows.Forms.TabPage tabReports;
    private System.Windows.Forms.GroupBox grpDateReports;
    private System.Windows.Forms.Label label29;
    private System.Windows.Forms.Label label28;
    private System.Windows.Forms.DateTimePicker dtReportsTo;
    private System.Windows.Forms.DateTimePicker dtReportsFrom;
    private System.Windows.Forms.Button btnPrintShiftTotalsReport;
    private System.Windows.Forms.Button btnPrintTotalsReport;
    private System.Windows.Forms.Button btnPrintLastDocument;
    private System.Windows.Forms.Button btnPrintLastZReport;
    private System.Windows.Forms.Button btnPrintXReport;
    private System.Windows.Forms.TabPage tabSectionCounters;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.ComboBox cmbSectionCountersFmNumber;
    private System.Windows.Forms.Button btnRefreshSectionCounters;
    private System.Windows.Forms.Button btnEditSectionCounter;
    private System.Windows.Forms.Button btnDeleteSectionCounter;
    private System.Windows.Forms.Button btnAddSectionCounter;
    private System.Windows.Forms.DataGridView grdSectionCounters;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
    private System.Windows.Forms.TabPage tabQueueSettings;
    private System.Windows.Forms.Button btnLoadTesting;
    private System.Windows.Forms.Button btnResetQueueSettings;
    private System.Windows.Forms.Button btnSetQueueSettings;
    private System.Windows.Forms.CheckBox chkLocalQueue;
    private System.Windows.Forms.TabPage tabDocumentSettings;
    private System.Windows.Forms.Button btnClearBillQueue;
    private System.Windows.Forms.GroupBox grpWindowsDocumentSettings;
    private System.Windows.Forms.ComboBox cmbFmBillServerUrl;
    private System.Windows.Forms.CheckBox chkFmBillQueueSettings;
    private System.Windows.Forms.Label label18;
    private System.Windows.Forms.CheckBox chkFmUploadBills;
    private System.Windows.Forms.Label label17;
    private System.Windows.Forms.ComboBox cmbGlobalBillServerUrl;
    private System.Windows.Forms.CheckBox chkGlobalUploadBills;
    private System.Windows.Forms.CheckBox chkLogTransportData;
    private System.Windows.Forms.CheckBox chkLogDocumentData;
    private System.Windows.Forms.CheckBox chkUseTotalCounters;
    private System.Windows.Forms.Button btnResetDocumentSettings;
    private System.Windows.Forms.Button btnSetDocumentSettings;
    private System.Windows.Forms.TabPage tabWindowsCoreSettings;
    private System.Windows.Forms.NumericUpDown nmbWindowsSslPort;
    private System.Windows.Forms.Button btnSynchronizeNTP;
    private System.Windows.Forms.Button btnResetWindowsCoreSettings;
    private System.Windows.Forms.Button btnSetWindowsCoreSettings;
    private System.Windows.Forms.Label label21;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.ComboBox cmbTimeServer;
    private System.Windows.Forms.CheckBox chkWindowsForceFmNumbers;
    private System.Windows.Forms.CheckBox chkWindowsUseSsl;
    private System.Windows.Forms.CheckBox chkInternetTime;
    private System.Windows.Forms.TabPage tabWindowsModuleSettings;
    private System.Windows.Forms.Label label31;
    private System.Windows.Forms.ComboBox cmbWindowsDefaultCalcType;
    private System.Windows.Forms.Label label24;
    private System.Windows.Forms.DateTimePicker dtWindowsAutoCloseTime;
    private System.Windows.Forms.Button btnIntegrationsConfig;
    private System.Windows.Forms.Button btnResetWindowsModuleSettings;
    private System.Windows.Forms.Button btnSetWindowsModuleSettings;
    private System.Windows.Forms.CheckBox chkWindowsAutoSelectTaxMode;
    private System.Windows.Forms.CheckBox chkEsepDisableRestart;
    private System.Windows.Forms.CheckBox chkWindowsDisallowZeroReceipts;
    private System.Windows.Forms.CheckBox chkWindowsAutoClose;
    private System.Windows.Forms.CheckBox chkWindowsUseTotalsInZX;
    private System.Windows.Forms.CheckBox chkWindowsAutoWithdrawal;
    private System.Windows.Forms.TabPage tabAndroidModuleSettings;
    private System.Windows.Forms.Label label32;
    private System.Windows.Forms.DateTimePicker dtAndroidAutoCloseTime;
    private System.Windows.Forms.CheckBox chkAndroidAutoClose;
    private System.Windows.Forms.Button btnAndroidIntegrationsConfig;
    private System.Windows.Forms.Label label23;
    private System.Windows.Forms.NumericUpDown nmbAndroidArchiveDocumentsDays;
    private System.Windows.Forms.Button btnResetAndroidModuleSettings;
    private System.Windows.Forms.Button btnSetAndroidModuleSettings;
    private System.Windows.Forms.CheckBox chkAndroidUseTotalsInZX;
    private System.Windows.Forms.CheckBox chkAndroidAutoWithdrawal;
    private System.Windows.Forms.TabPage tabPaymentSystems;
    private System.Windows.Forms.Panel pnlPaymentSystem;
    private System.Windows.Forms.CheckBox chkUseIconInQr;
    private System.Windows.Forms.NumericUpDown txtPaymentTimeoutInSeconds;
    private System.Windows.Forms.Label label27;
    private System.Windows.Forms.Button btnClearPaymentSystemTransactions;
    private System.Windows.Forms.Panel pnlPaymentControl;
    private System.Windows.Forms.CheckBox chkPaymentRefundsDisabled;
    private System.Windows.Forms.CheckBox chkPaymentSystemEnabled;
    private System.Windows.Forms.TextBox txtPaymentSystemTitle;
    private System.Windows.Forms.Label label22;
    private System.Windows.Forms.TextBox txtPaymentNames;
    private System.Windows.Forms.Label label26;
    private System.Windows.Forms.Button btnLoadPaymentSystems;
    private System.Windows.Forms.Button btnSetPaymentSystems;
    private System.Windows.Forms.Button btnExportPaymentSystems;
    private System.Windows.Forms.Button btnDeletePaymentSystem;
    private System.Windows.Forms.Button btnAddPaymentSystem;
    private System.Windows.Forms.ListBox lstPaymentSystems;
    private System.Windows.Forms.TabPage tabAndroidCoreSettings;
    private System.Windows.Forms.Label label19;
    private System.Windows.Forms.ComboBox cmbPayMobServerId;
    private System.Windows.Forms.Label label12;
    private System.Windows.Forms.ComboBox cmbPayMobService;
    private System.Windows.Forms.TextBox txtPayMobPassword;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.Button btnResetAndroidCoreSettings;
    private System.Windows.Forms.Button btnSetAndroidCoreSettings;
    private System.Windows.Forms.CheckBox chkPayMobFullRefunds;
    private System.Windows.Forms.CheckBox chkEnablePayMob;
    private System.Windows.Forms.TabPage tabUsers;
    private System.Windows.Forms.Button btnDeleteUser;
    private System.Windows.Forms.Button btnRefreshUsers;
    private System.Windows.Forms.Button btnEditUser;
    private System.Windows.Forms.Button btnAddUser;
    private System.Windows.Forms.DataGridView grdUsers;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn5;
    private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn6;
    private System.Windows.Forms.TabPage tabWindowsServiceSettings;
    private System.Windows.Forms.Button btnCreateBackup;
    private System.Windows.Forms.CheckBox chkDisableRequestQueue;
    private System.Windows.Forms.CheckBox chkEnableEsepCore;
    private System.Windows.Forms.CheckBox chkEnableBlankCore;
    private System.Windows.Forms.CheckBox chkUseBackups;
    private System.Windows.Forms.NumericUpDown txt1CAdapterPort;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.ComboBox cmb1CAdapterCore;
    private System.Windows.Forms.CheckBox chkEnable1CAdapter;
    private System.Windows.Forms.Button btnCheckWindowsForUpdates;
    private System.Windows.Forms.Button btnResetWindowsServiceSettings;
    private System.Windows.Forms.Button btnSetWindowsServiceSettings;
    private System.Windows.Forms.CheckBox chkAutomaticWindowsServiceUpdates;
    private System.Windows.Forms.TabPage tabAndroidServiceSettings;
    private System.Windows.Forms.CheckBox chkAndroidEnableBlankCore;
    private System.Windows.Forms.Button btnResetAndroidServiceSettings;
    private System.Windows.Forms.Button btnSetAndroidServiceSettings;
    private System.Windows.Forms.Button btnAndroidCreateBackup;
    private System.Windows.Forms.CheckBox chkAndroidUseBackups;
    private System.Windows.Forms.TabPage tabOPOSSettings;
    private System.Windows.Forms.Label label16;
    private System.Windows.Forms.ComboBox cmbOPOSCharset;
    private System.Windows.Forms.Button btnOPOSSetCurrentFmNumber;
    private System.Windows.Forms.Button btnOPOSSetCurrentURL;
    private System.Windows.Forms.Label label14;
    private System.Windows.Forms.ComboBox cmbOPOSStRate;
    private System.Windows.Forms.TextBox txtOPOSFmNumber;
    private System.Windows.Forms.Label label15;
    private System.Windows.Forms.TextBox txtOPOSServiceURL;
    private System.Windows.Forms.Label label13;
    private System.Windows.Forms.Button btnRefreshOPOSDriver;
    private System.Windows.Forms.Button btnSetupOPOSDriver;
    private System.Windows.Forms.CheckBox chkUseOPOSDriver;
    private System.Windows.Forms.Label lblStatus;
    private System.Windows.Forms.Button btnChangeCore;
    private System.Windows.Forms.ListBox lstTabs;
}
