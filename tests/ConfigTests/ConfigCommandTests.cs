using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static ConfigTests.ConfigService;

namespace ConfigTests
{
    /// <summary>
    /// The config/* commands of the configuration app, each group written with config/… and shown
    /// to change what the service does, and the refusals the service's code implies.
    /// </summary>
    [Collection("config")]
    public class ConfigCommandTests
    {
        // A 1×1 PNG.
        private const string Logo = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        private readonly ConfigService s;

        public ConfigCommandTests(ConfigService service)
        {
            s = service;
        }

        [Fact]
        public void PrinterClassChosenIsTheOneThatPrints()
        {
            var fm = s.Register();
            Assert.Contains("Неизвестный класс принтера", s.Refused("config/setPrinterSettings", Fm(fm, new JObject { ["printerClass"] = "laser" })));

            s.Restarting(() => s.Ok("config/setPrinterSettings", Fm(fm, new JObject
            {
                ["printerClass"] = "log", ["printerConfig"] = new JObject(), ["printerBillTemplate"] = "",
                ["receiptCopies"] = 1, ["usePrintQueue"] = false, ["usePrintBuffer"] = false, ["useCashDrawer"] = false, ["printToBitmaps"] = false,
            })));
            var settings = s.Ok("config/getPrinterSettings", Fm(fm));
            Assert.Equal("log", (string)settings["printerClass"]);
            Assert.Equal(1, (int)settings["receiptCopies"]);
            Assert.False((bool)settings["usePrintQueue"]);
            Assert.Contains(settings["printers"], p => (string)p["class"] == "log" && p["config"] is JObject);

            // The log printer writes the receipt's lines into the log (the request's own entry has
            // the text only inside its JSON).
            var printed = new Regex("^\\s*В (лог|картинку) " + fm, RegexOptions.Multiline);
            s.Ok("commons/printInternal", Fm(fm, new JObject { ["content"] = "В лог " + fm }));
            Assert.Matches(printed, s.Log);

            s.Restarting(() => s.Ok("config/setPrinterSettings", Fm(fm, new JObject { ["printerClass"] = "bitmap", ["printerConfig"] = new JObject() })));
            var receipts = Path.Combine(s.Base, "receipts");
            int before = Directory.Exists(receipts) ? Directory.GetFiles(receipts).Length : 0;
            s.Ok("commons/printInternal", Fm(fm, new JObject { ["content"] = "В картинку " + fm }));
            Assert.Equal(before + 1, Directory.GetFiles(receipts, "*.jpg").Length);
            Assert.Single(printed.Matches(s.Log));
        }

        [Fact]
        public void PrintQueueKeepsJobsThePrinterCannotTakeUntilCleared()
        {
            // A new module prints on the Linux default, ESC/POS on /dev/ttyS1, which can't be opened
            // here, so its registration report already waits in the queue.
            var fm = s.Register();
            int queued = (int)s.Ok("config/getPrinterData", Fm(fm, new JObject { ["request"] = "printQueue" }))["queueLength"];
            s.Ok("commons/printInternal", Fm(fm, new JObject { ["content"] = "В очередь" }));
            Assert.Equal(queued + 1, (int)s.Ok("config/getPrinterData", Fm(fm, new JObject { ["request"] = "printQueue" }))["queueLength"]);
            s.Ok("config/clearPrintQueue", Fm(fm));
            Assert.Equal(0, (int)s.Ok("config/getPrinterData", Fm(fm, new JObject { ["request"] = "printQueue" }))["queueLength"]);

            s.Ok("config/uploadPrinterLogo", Fm(fm, new JObject { ["logo"] = Logo }));
            var logo = s.Ok("config/getPrinterData", Fm(fm, new JObject { ["request"] = "logo" }));
            Assert.False(string.IsNullOrEmpty((string)logo["logo"]));
            Assert.True((int)logo["logoWidth"] > 0 && (int)logo["logoHeight"] > 0);
        }

        [Fact]
        public void SavedTemplateReplacesTheBuiltInOneUntilEmptied()
        {
            var text = "<document><text>Свой шаблон</text></document>";
            var id = new JObject { ["category"] = "receipts", ["id"] = "default" };
            s.Ok("config/setPrinterTemplate", new JObject { ["template"] = new JObject { ["category"] = "receipts", ["id"] = "default", ["text"] = text } });
            var saved = s.Ok("config/getPrinterTemplate", (JObject)id.DeepClone())["template"];
            Assert.Equal(text, (string)saved["text"]);
            Assert.False((bool)saved["isReadonly"]);
            Assert.Contains(s.Ok("config/getPrinterTemplates")["templates"], t => (string)t["id"] == "default" && !(bool)t["isReadonly"]);

            s.Ok("config/setPrinterTemplate", new JObject { ["template"] = new JObject { ["category"] = "receipts", ["id"] = "default", ["text"] = "" } });
            var builtIn = s.Ok("config/getPrinterTemplate", (JObject)id.DeepClone())["template"];
            Assert.True((bool)builtIn["isReadonly"]);
            Assert.NotEqual(text, (string)builtIn["text"]);

            Assert.Contains("Недопустимое имя", s.Refused("config/setPrinterTemplate", new JObject { ["template"] = new JObject { ["category"] = "../..", ["id"] = "evil", ["text"] = text } }));
            Assert.Contains("не найден", s.Refused("config/getPrinterTemplate", new JObject { ["category"] = "receipts", ["id"] = "missing" }));
        }

        [Fact]
        public void ExternalReadersJoinTheReaderListAndTheModuleKeepsItsReader()
        {
            var fm = s.Register();
            const string reader = "http://127.0.0.1:9";
            s.Ok("config/setExternalSmartCardReaders", new JObject { ["externalSmartCardReaders"] = new JArray(new JObject { ["name"] = reader }) });
            Assert.Contains(reader, s.Ok("config/getSmartCardSettings", Fm(fm))["readers"].Values<string>());
            Assert.Equal(reader, (string)s.Ok("config/getExternalSmartCardReaders")["externalSmartCardReaders"][0]["name"]);

            s.Restarting(() => s.Ok("config/setSmartCardSettings", Fm(fm, new JObject { ["smartCardReaderName"] = reader })));
            Assert.Equal(reader, (string)s.Ok("config/getSmartCardSettings", Fm(fm))["smartCardReaderName"]);

            s.Ok("config/setExternalSmartCardReaders", new JObject { ["externalSmartCardReaders"] = new JArray() });
            Assert.DoesNotContain(reader, s.Ok("config/getSmartCardSettings", Fm(fm))["readers"].Values<string>());
        }

        [Fact]
        public void SectionCounterAddedIsListedUntilDeleted()
        {
            var fm = s.Register();
            s.Ok("config/addOrEditSectionCounter", Fm(fm, new JObject { ["id"] = 7, ["name"] = "Бар", ["paymentType"] = 1, ["cashSectionMap"] = -1, ["cashlessSectionMap"] = 2 }));
            var reply = s.Ok("config/getSectionCounters", Fm(fm));
            var counter = (JObject)reply["sectionCounters"].Single();
            Assert.Equal(("Бар", 1, -1, 2), ((string)counter["name"], (int)counter["paymentType"], (int)counter["cashSectionMap"], (int)counter["cashlessSectionMap"]));
            Assert.Equal(new[] { 0, 1, 2, 3 }, reply["paymentTypes"].Select(t => (int)t["id"]));

            s.Ok("config/deleteSectionCounter", Fm(fm, new JObject { ["id"] = 7 }));
            Assert.Empty(s.Ok("config/getSectionCounters", Fm(fm))["sectionCounters"]);
            Assert.Contains("не найден", s.Refused("config/deleteSectionCounter", Fm(fm, new JObject { ["id"] = 7 })));
        }

        [Fact]
        public void UsersAreListedWithTheirPinsAndANewUserCanLogIn()
        {
            var fm = s.Register();
            s.Ok("config/addUser", Fm(fm, new JObject { ["user"] = new JObject { ["name"] = "Новый кассир", ["pin"] = "4321", ["roles"] = new JArray(new JObject { ["type"] = "Cashier" }) } }));

            var users = s.Ok("config/getUsers", Fm(fm))["users"];
            Assert.Contains(users, u => (string)u["name"] == "Админ" && (string)u["pin"] == "1397");
            Assert.Contains(users, u => (string)u["name"] == "Новый кассир" && (string)u["pin"] == "4321" && (string)u["roles"][0]["type"] == "Cashier");
            Assert.Equal("Новый кассир", (string)s.Ok("commons/auth", Fm(fm, new JObject { ["pin"] = "4321" }))["user"]["name"]);
        }

        [Fact]
        public void ModuleSettingsAreKeptAndTheDefaultCalcTypeMustBeRegistered()
        {
            var fm = s.Register();
            Assert.Contains("не разрешён", s.Refused("config/setModuleSettings", Fm(fm, new JObject { ["defaultCalcType"] = 3 })));

            s.Ok("config/setModuleSettings", Fm(fm, new JObject
            {
                ["autoWithdrawal"] = true, ["useTotalsInZX"] = true, ["autoCloseShift"] = true, ["autoCloseShiftTime"] = "22:30",
                ["disallowZeroReceipts"] = true, ["autoSelectTaxMode"] = false, ["defaultCalcType"] = 7,
            }));
            var settings = s.Ok("config/getModuleSettings", Fm(fm));
            Assert.True((bool)settings["autoWithdrawal"] && (bool)settings["disallowZeroReceipts"] && (bool)settings["autoCloseShift"]);
            Assert.Equal("22:30", (string)settings["autoCloseShiftTime"]);
            Assert.Equal(7, (int)settings["defaultCalcType"]);
            Assert.Equal(new[] { 1, 2, 7 }, settings["calcItems"].Select(t => (int)t["bitNumber"]));

            // Not set: the registration's first calculation type applies again.
            s.Ok("config/setModuleSettings", Fm(fm, new JObject { ["defaultCalcType"] = -1 }));
            Assert.Equal(1, (int)s.Ok("config/getModuleSettings", Fm(fm))["defaultCalcType"]);

            // The archive's retention is read when the engine starts.
            s.Restarting(() => s.Ok("config/setModuleSettings", Fm(fm, new JObject { ["archiveDocumentsDays"] = 5 })));
            Assert.Equal(5, (int)s.Ok("config/getModuleSettings", Fm(fm))["archiveDocumentsDays"]);
        }

        [Fact]
        public void OverrideRatesMustNameARateTheModuleHas()
        {
            var fm = s.Register();
            var overrides = new JArray(new JObject { ["type"] = "VAT", ["code"] = 0, ["calcType"] = 2 });
            s.Ok("config/setOverrideSettings", Fm(fm, new JObject { ["overrideTaxRates"] = overrides }));
            Assert.True(JToken.DeepEquals(overrides, s.Ok("config/getOverrideSettings", Fm(fm))["overrideTaxRates"]));

            Assert.Contains("Не найдена ставка НДС с кодом 3", s.Refused("config/setOverrideSettings", Fm(fm, new JObject
            {
                ["overrideTaxRates"] = new JArray(new JObject { ["type"] = "VAT", ["code"] = 3, ["calcType"] = 2 })
            })));
            Assert.Contains("Неверная замена", s.Refused("config/setOverrideSettings", Fm(fm, new JObject
            {
                ["overrideTaxRates"] = new JArray(new JObject { ["type"] = "GST", ["code"] = 0, ["calcType"] = 2 })
            })));
            Assert.True(JToken.DeepEquals(overrides, s.Ok("config/getOverrideSettings", Fm(fm))["overrideTaxRates"]));
        }

        [Fact]
        public void PaymentSystemSetIsTheOneTheModulePaysWithAndABadOneIsRolledBack()
        {
            var fm = s.Register();
            var pay = Fm(fm, new JObject { ["type"] = "finik1", ["amount"] = 1 });
            Assert.Contains("не найдена", s.Refused("payments/executePayment", (JObject)pay.DeepClone()));

            s.Ok("config/setPaymentSystems", Fm(fm, new JObject
            {
                ["paymentSystems"] = new JArray(new JObject
                {
                    ["id"] = "finik1", ["type"] = "finik", ["title"] = "Finik", ["enabled"] = true, ["paymentNames"] = new JArray("QR"),
                    ["paymentTimeoutInSeconds"] = 60, ["config"] = new JObject { ["externalPaymentsUrl"] = "http://127.0.0.1:9/" },
                })
            }));
            Assert.Equal("finik1", (string)s.Ok("config/getPaymentSystems", Fm(fm))["paymentSystems"].Single()["id"]);
            // The module's payment services now hold it: the payment gets past the choice and stops
            // at the licence, which the unreachable licence server never confirms.
            var refusal = s.Refused("payments/executePayment", (JObject)pay.DeepClone());
            Assert.DoesNotContain("не найдена", refusal);
            Assert.Contains("Лицензия", refusal);

            // mkassa_qr refuses a config without its branch; the module keeps the list it had.
            Assert.Contains("branch", s.Refused("config/setPaymentSystems", Fm(fm, new JObject
            {
                ["paymentSystems"] = new JArray(new JObject { ["id"] = "mq", ["type"] = "mkassa_qr", ["enabled"] = true, ["config"] = new JObject() })
            })));
            Assert.Equal("finik1", (string)s.Ok("config/getPaymentSystems", Fm(fm))["paymentSystems"].Single()["id"]);
            Assert.Contains("Лицензия", s.Refused("payments/executePayment", (JObject)pay.DeepClone()));
            s.Ok("config/clearPaymentSystemTransactions", Fm(fm, new JObject { ["id"] = "finik1" }));
        }

        [Fact]
        public void ReceiptQueuesAreBuiltAgainFromTheModuleOrCoreSettings()
        {
            var fm = s.Register();
            JObject Documents(JToken fmSettings) => Fm(fm, new JObject
            {
                ["logDocumentData"] = true, ["logTransportData"] = false, ["useTotalCounters"] = false,
                ["receiptUploadEnabled"] = false, ["receiptUploadServer"] = "http://127.0.0.1:9/core", ["fmSettings"] = fmSettings,
            });

            s.Ok("config/setDocumentSettings", Documents(new JObject { ["receiptUploadEnabled"] = true, ["receiptUploadServer"] = "http://127.0.0.1:9/fm" }));
            WaitUntil(() => s.Output.Contains(fm + " Receipt Queue: isEnabled = True, http://127.0.0.1:9/fm"), "the module's receipt queue");
            var settings = s.Ok("config/getDocumentSettings", Fm(fm));
            Assert.Equal("http://127.0.0.1:9/fm", (string)settings["fmSettings"]["receiptUploadServer"]);
            Assert.Equal("http://127.0.0.1:9/core", (string)settings["receiptUploadServer"]);

            // Null drops the module's own settings: the queue follows the core's ones.
            s.Ok("config/setDocumentSettings", Documents(JValue.CreateNull()));
            WaitUntil(() => s.Output.Contains(fm + " Receipt Queue: isEnabled = False, http://127.0.0.1:9/core"), "the core's receipt settings");
            Assert.Equal(JTokenType.Null, s.Ok("config/getDocumentSettings", Fm(fm))["fmSettings"].Type);

            s.Ok("config/setInternalQueueSettings", Fm(fm, new JObject { ["internalReceiptUploadEnabled"] = false, ["internalReceiptUploadServer"] = "http://127.0.0.1:9/internal" }));
            var internalQueue = s.Ok("config/getInternalQueueSettings", Fm(fm));
            Assert.Equal((false, "http://127.0.0.1:9/internal"), ((bool)internalQueue["internalReceiptUploadEnabled"], (string)internalQueue["internalReceiptUploadServer"]));
            // An empty server drops the module's own one instead of switching the upload off.
            s.Ok("config/setInternalQueueSettings", Fm(fm, new JObject { ["internalReceiptUploadEnabled"] = true, ["internalReceiptUploadServer"] = "" }));
            Assert.False(s.Ok("config/getInternalQueueSettings", Fm(fm)).ContainsKey("internalReceiptUploadServer"));

            var queueFolder = Path.Combine(s.Base, "data", "BLANK", fm, "receiptQueue");
            Directory.CreateDirectory(queueFolder);
            File.WriteAllText(Path.Combine(queueFolder, "1"), "{}");
            s.Ok("config/clearBillQueue", Fm(fm));
            Assert.False(Directory.Exists(queueFolder));

            s.Ok("config/setQueueSettings", Fm(fm, new JObject { ["useLocalQueue"] = true }));
            Assert.True((bool)s.Ok("config/getQueueSettings", Fm(fm))["useLocalQueue"]);
            Assert.Contains("не поддерживается", s.Refused("config/runQueueLoadTest", Fm(fm)));
        }

        [Fact]
        public void InternetTimeSetInCoreSettingsDrivesTheEngineClock()
        {
            Assert.Contains("SSL", s.Refused("config/setCoreSettings", new JObject { ["coreSettings"] = new JObject { ["sslEnabled"] = true, ["sslPort"] = 0 } }));

            s.Restarting(() => s.Ok("config/setCoreSettings", new JObject
            {
                ["coreSettings"] = new JObject { ["useInternetTime"] = true, ["internetTimeServer"] = "127.0.0.1", ["sslEnabled"] = false, ["forceFmNumbers"] = false }
            }));
            try
            {
                Assert.Equal("127.0.0.1", (string)s.Ok("config/getCoreSettings")["coreSettings"]["internetTimeServer"]);
                // The stand-in's clock runs two hours ahead of this machine's.
                var expected = DateTime.Now.AddHours(NtpOffsetHours);
                Assert.InRange(Date(s.Ok("config/synchronizeTime", new JObject { ["internetTimeServer"] = "127.0.0.1" })["dateTime"]), expected.AddMinutes(-1), expected.AddMinutes(1));
                Assert.InRange(Date(s.Ok("commons/getDateTime")["dateTime"]), expected.AddMinutes(-1), expected.AddMinutes(1));
            }
            finally
            {
                s.Restarting(() => s.Ok("config/setCoreSettings", new JObject { ["coreSettings"] = new JObject { ["useInternetTime"] = false } }));
            }
            Assert.Contains("выключена", s.Refused("config/synchronizeTime", new JObject { ["internetTimeServer"] = "127.0.0.1" }));
        }

        [Fact]
        public void ServiceSettingsStartTheOneCAdapterOnItsPort()
        {
            Assert.Contains("ядро", s.Refused("config/setServiceSettings", new JObject { ["1cAdapterSettings"] = new JObject { ["enabled"] = true, ["core"] = null, ["port"] = 4448 } }));

            s.Restarting(() => s.Ok("config/setServiceSettings", new JObject
            {
                ["automaticUpdates"] = false, ["1cAdapterSettings"] = new JObject { ["enabled"] = true, ["core"] = "BLANK", ["port"] = 4448 },
                ["useAutomaticBackups"] = true, ["enableBlankCore"] = true, ["enableEsepCore"] = false, ["disableRequestQueue"] = true,
            }));
            Assert.Equal("BLANK", (string)s.Call("config/getCoreInfo", null, 4448)["coreMode"]);
            var settings = s.Ok("config/getServiceSettings");
            Assert.True((bool)settings["disableRequestQueue"]);
            Assert.Equal(4448, (int)settings["1cAdapterSettings"]["port"]);

            // The OPOS driver's fmNumber names its module, not the request's context.
            s.Ok("config/setOPOSSettings", new JObject { ["enabled"] = true, ["serviceUrl"] = "http://127.0.0.1:4449", ["fmNumber"] = "0000000000000001", ["stRate"] = -1, ["charset"] = "" });
            var opos = s.Ok("config/getOPOSSettings");
            Assert.Equal(("0000000000000001", -1), ((string)opos["fmNumber"], (int)opos["stRate"]));
        }

        [Fact]
        public void BackupIsRestoredOnlyWithItsPasswordAndTheServiceRestarts()
        {
            var fm = s.Register();
            // Blank modules are never backed up.
            Assert.Contains("зарегистрированных", s.Refused("config/createBackup", Fm(fm)));

            // A backup of another machine's module on the backup server: one settings file.
            var upload = new JObject
            {
                ["parentTin"] = "02345678901234", ["fmNumber"] = "9999000000000001",
                ["data"] = new JArray(new JObject
                {
                    ["type"] = "folder", ["name"] = "settings",
                    ["data"] = new JArray(new JObject { ["type"] = "file", ["name"] = "restored.json", ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"restored\":true}")) })
                })
            };
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{s.BackupPort}/backup/upload/") { Content = new StringContent(upload.ToString(), Encoding.UTF8, "application/json") })
            {
                // The service restores with the backup login and the password typed in.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("backup@backup.example:backup-pw")));
                Assert.True(client.Send(request).IsSuccessStatusCode);
            }

            JObject Restore(string password) => new JObject { ["parentTin"] = "02345678901234", ["fmNumber"] = "9999000000000001", ["registrationNumber"] = "", ["password"] = password };
            Assert.Contains("пароль", s.Refused("config/restoreBackup", Restore("wrong")));
            s.Restarting(() => s.Ok("config/restoreBackup", Restore("backup-pw")));
            Assert.Equal("{\"restored\":true}", File.ReadAllText(Path.Combine(s.Base, "data", "settings", "restored.json")));
        }

        [Fact]
        public void OnlyAPackageNewerThanTheServicesVersionIsOffered()
        {
            var version = Version.Parse((string)s.Ok("commons/getVersion")["serviceVersion"]);
            string folder = Path.Combine(s.Updates, "FiscalService");
            foreach (string package in Directory.GetFiles(folder))
                File.Delete(package);
            File.WriteAllBytes(Path.Combine(folder, "0.9.zip"), Zip(("marker.txt", Encoding.UTF8.GetBytes("x"))));
            Assert.False((bool)s.Ok("config/checkForUpdates")["hasUpdate"]);
            string newer = new Version(version.Major, version.Minor, version.Build + 1).ToString();
            File.WriteAllBytes(Path.Combine(folder, newer + ".zip"), Zip(("marker.txt", Encoding.UTF8.GetBytes("x"))));
            var check = s.Ok("config/checkForUpdates");
            Assert.Equal((true, newer), ((bool)check["hasUpdate"], (string)check["version"]));
        }

        [Fact]
        public void UpdateIsFoundOnTheUpdateServerAndAnUploadedPackageIsCopiedIn()
        {
            File.WriteAllBytes(Path.Combine(s.Updates, "FiscalService", "99.1.zip"), Zip(("marker.txt", Encoding.UTF8.GetBytes("x"))));
            var check = s.Ok("config/checkForUpdates");
            Assert.Equal((true, "99.1"), ((bool)check["hasUpdate"], (string)check["version"]));

            Assert.Contains("zip", s.Refused("config/uploadUpdate", Update(Encoding.UTF8.GetBytes("not a package"))));
            Assert.Contains("ExecuteUpdate.exe", s.Refused("config/uploadUpdate", Update(Zip(("marker.txt", Encoding.UTF8.GetBytes("x"))))));

            var built = Path.Combine(Root, "002_ExecuteUpdateexe", "bin", "Debug", "net48");
            var files = Directory.GetFiles(built).Select(f => ("updater/" + Path.GetFileName(f), File.ReadAllBytes(f)))
                .Append(("update-marker.txt", Encoding.UTF8.GetBytes("new version"))).ToArray();
            s.Restarting(() => s.Ok("config/uploadUpdate", Update(Zip(files))));
            Assert.Equal("new version", File.ReadAllText(Path.Combine(s.Base, "update-marker.txt")));
            Assert.Contains("Copying files...", File.ReadAllText(Path.Combine(s.Base, "log", "update_log.txt")));
        }

        [Fact]
        public void LogsComeOldestFirstWithTagsAndWholeExceptions()
        {
            s.Refused("config/getPrinterTemplate", new JObject { ["category"] = "receipts", ["id"] = "logged-miss" });
            var logs = s.Ok("config/getLogs")["logs"].ToArray();
            var dates = logs.Select(l => Date(l["date"])).ToArray();
            Assert.Equal(dates.OrderBy(d => d), dates);
            Assert.Contains(logs, l => (string)l["logTag"] == "WebServer_4449" && ((string)l["message"]).Contains("config/getPrinterTemplate"));
            // The exception's stack lines belong to its entry.
            Assert.Contains(logs, l => (string)l["type"] == "Error" && ((string)l["message"]).Contains("receipts/logged-miss") && ((string)l["message"]).Contains("\n   at "));
        }

        [Fact]
        public void ForcedCloseArchivesItsDocumentWhichTheEditorCorrects()
        {
            var fm = s.Register();
            s.Ok("config/forceCloseFN", Fm(fm, new JObject { ["cashierName"] = "Кассир", ["username"] = "", ["password"] = "" }));
            Assert.Equal(JTokenType.Object, s.Ok("config/getDocument", Fm(fm, new JObject { ["id"] = 1 }))["document"]["printDocument"].Type);

            var document = new JObject { ["printDocument"] = new JObject { ["fontSize"] = 0, ["text"] = "Исправленный документ" }, ["bill"] = new JObject { ["note"] = "исправлено" } };
            s.Ok("config/setDocument", Fm(fm, new JObject { ["id"] = 1, ["document"] = document }));
            var archived = s.Ok("reports/getDocument", Fm(fm, new JObject { ["id"] = 1 }));
            Assert.Equal("исправлено", (string)archived["bill"]["note"]);
            Assert.NotEmpty(archived["receiptBitmaps"]);

            Assert.Contains("не найден", s.Refused("config/setDocument", Fm(fm, new JObject { ["id"] = 2, ["document"] = document })));
            Assert.Contains("печатная форма", s.Refused("config/setDocument", Fm(fm, new JObject { ["id"] = 1, ["document"] = new JObject { ["printDocument"] = new JObject { ["text"] = "" } } })));
            // The memory takes no more documents.
            Assert.Contains("закрыт", s.Refused("config/forceCloseFN", Fm(fm, new JObject { ["cashierName"] = "Кассир" })));
        }

        [Fact]
        public void ChangesWaitForTheShiftToCloseButReadsDoNot()
        {
            var fm = s.Register();
            // Shifts open only behind the licence check, which refuses here, so the module's shift
            // is marked open in its storage as shifts/openDay leaves it.
            var file = Path.Combine(s.Base, "data", "settings", "FiscalCorePreferences_BLANK_" + fm, "blankCounters.json");
            var counters = JObject.Parse(File.ReadAllText(file));
            counters["shiftOpened"] = true;
            File.WriteAllText(file, counters.ToString());

            Assert.Contains("закройте смену", s.Refused("config/setModuleSettings", Fm(fm, new JObject { ["autoWithdrawal"] = true })));
            Assert.False((bool)s.Ok("config/getModuleSettings", Fm(fm))["autoWithdrawal"]);

            counters["shiftOpened"] = false;
            File.WriteAllText(file, counters.ToString());
            s.Ok("config/setModuleSettings", Fm(fm, new JObject { ["autoWithdrawal"] = true }));
        }

        private static DateTime Date(JToken value) => DateTime.ParseExact((string)value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        private static JObject Update(byte[] data) => new JObject { ["fileName"] = "package.zip", ["data"] = Convert.ToBase64String(data) };

        private static byte[] Zip(params (string Name, byte[] Data)[] files)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in files)
                {
                    using var entry = zip.CreateEntry(name).Open();
                    entry.Write(data, 0, data.Length);
                }
            }
            return stream.ToArray();
        }
    }
}
