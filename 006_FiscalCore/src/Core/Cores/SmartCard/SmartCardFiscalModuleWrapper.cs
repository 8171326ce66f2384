/*
 * Runs a fiscal module kept on a smart card reached through PC/SC readers. It finds the card by
 * its fiscal memory number, selects the applet, sends the PIN, and then runs card commands that
 * build, sign and read back fiscal documents and report state and counters. Registration,
 * re-registration, setup and closing go to a REST service over HTTP. Finished documents go to a
 * FiscalQueue, which sends them back through SendToServer, where they are framed with two CRC16
 * checksums and sent over TCP. Card work runs under fmLock through ExecuteCard, which gets a card
 * from GetCard and retries once after a reset or a PC/SC error. The flags hasToSelectApplet and
 * hasToSetPinCode tell the next card use whether it must redo the applet select or send the PIN
 * again.
 */
using Commons.DTO;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.DTO;
using FiscalCore.Core.FN;
using FiscalCore.Core.Commons;
using FiscalCore.RPC;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;
using PCSC.Exceptions;
using System.Net;

namespace FiscalCore.Core.Cores.SmartCard
{
    /// <summary>
    /// Acts as an offline module: documents are signed and fiscalised on the card first and reach
    /// the server later through the queue. Card access is serialised on fmLock, and network sends
    /// are serialised on networkLock.
    /// </summary>
    public class SmartCardFiscalModuleWrapper : BaseFiscalModuleWrapper, IOfflineFiscalModuleWrapper
    {
        /// <summary>
        /// Serves both as the Mode value and as a folder name under FiscalCore.DATA_FOLDER, so
        /// baseFolder depends on it.
        /// </summary>
        public const string FM_MODE = "SMART_CARD";
        public static readonly DateTime expirationDate = new DateTime(2026, 1, 1);

        /// <summary>
        /// These four constants only feed GetDefaultNetworkConfig; the rest of the class reads
        /// fiscalCore.NetworkConfig, so changing them changes only the defaults.
        /// </summary>
        public const string OFD_ADDRESS = "kkmsrv.salyk.kg";

        public const string OFD_PORT = "30040";

        public const string REST_API_URL = "https://lk.salyk.kg/web-control";

        public const string QR_URL = "https://tax.salyk.kg/tax-web-control/client/api/v1/ticket";

        /// <summary>
        /// Written little-endian as the first four bytes of every packet in SendToServer; a reply
        /// whose first four bytes differ makes the send fail with an IOException.
        /// </summary>
        public const uint PACKET_SIGNATURE = 2274752112u;

        /// <summary>
        /// Set once in the constructor and never reassigned; InitQueueIfNeeded creates the
        /// directory on demand.
        /// </summary>
        private readonly string baseFolder;

        /// <summary>
        /// Returns one entry per reader from GetSmartCardReaders, sorted by reader name. A reader
        /// whose card cannot be opened or read still yields an entry, with a null fiscal memory
        /// number, and the exception is only written to the console.
        /// </summary>
        static public SmartCardInfoDTO[] GetSmartCardInfo(FiscalCore fiscalCore)
        {
            string[] cardReaders = SmartCardFacade.GetSmartCardReaders(fiscalCore);

            List<SmartCardInfoDTO> results = new();

            // Each reader is probed in parallel, and List<T> is not thread-safe, so Add calls are
            // made under a lock. The final sort gives a stable order whatever order the probes finish
            // in.
            Parallel.ForEach(cardReaders, (s) =>
            {
                string? fiscalMemoryNumber = null;
                try
                {
                    using SmartCardFacade card = SmartCardFacade.GetCardFacade(s);
                    // A card in shared use is read without a select command; any other card first
                    // gets SendSelectApplet.
                    if (!card.InSharedUse)
                    {
                        SendSelectApplet(card);
                    }

                    // This static overload sends the number command straight to the card with no
                    // lock and with throwaway flags, so it never touches an instance's
                    // hasToSelectApplet or hasToSetPinCode.
                    fiscalMemoryNumber = GetFmNumber(card);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                lock (results)
                {
                    results.Add(new SmartCardInfoDTO(s, fiscalMemoryNumber));
                }
            });

            return results.OrderBy(t => t.ReaderName).ToArray();
        }

        /// <summary>
        /// A null core gives an empty array, which keeps callers free of null checks; readers with
        /// no readable number are filtered out.
        /// </summary>
        static public string[] GetAllFiscalMemoryNumbers(FiscalCore? fiscalCore)
        {
            if (fiscalCore == null) return Array.Empty<string>();

            return GetSmartCardInfo(fiscalCore).Select(f => f.FmNumber).Where(n => !string.IsNullOrEmpty(n)).ToArray()!;
        }

        /// <summary>
        /// Null until InitQueueIfNeeded runs while FiscalMemoryNumber is known, and set back to
        /// null by StopInternal; several queue methods below dereference it and need a started
        /// queue.
        /// </summary>
        private FiscalQueue? queue;
        /// <summary>
        /// Created once in InitQueueIfNeeded from the configured OFD address and port, and disposed
        /// and nulled under networkLock in StopInternal; SendToServer gives up while it is null.
        /// </summary>
        private TcpClientWrapper? tcpClient;
        /// <summary>
        /// Guards only tcpClient and the body of SendToServer, so card operations under fmLock do
        /// not wait for a network round trip.
        /// </summary>
        private readonly object networkLock = new();
        /// <summary>
        /// Timestamp of the last successful CheckCard; DateTime.MinValue makes the first check
        /// always read the card.
        /// </summary>
        private DateTime lastCardCheckDate = DateTime.MinValue;
        /// <summary>
        /// Cached copy of the "smartCardReaderName" preference, refreshed each time
        /// InitCardInternal or GetCard reads the preference.
        /// </summary>
        private string? smartCardReaderName;
        /// <summary>
        /// Static, so it is shared by every instance. ProcessAfterInit sets it for the length of
        /// one RegisterInBackground call, and while it is set ProcessRegistrationRequest stores it
        /// as the reader preference.
        /// </summary>
        private static string? currentReaderName;
        /// <summary>
        /// Zero means no PIN is known; SendPinCode sends nothing for zero. Init loads it from
        /// preferences, and SetPinCodeAndCVC replaces it.
        /// </summary>
        private int pinCode = 0;
        /// <summary>
        /// Set by ProcessRegistrationRequest and later placed in the Setup URL, so Setup sends 0
        /// when no registration request ran in this instance.
        /// </summary>
        private int cardCVC = 0;

        /// <summary>
        /// Used by ProcessDocumentInternal to keep consecutive documents about a second apart.
        /// </summary>
        private DateTime lastDocumentTime = DateTime.MinValue;
        /// <summary>
        /// Both flags start true so that the first card use after construction selects the applet
        /// and sends the PIN. Failures and status codes set them back to true.
        /// </summary>
        private bool hasToSetPinCode = true;
        private bool hasToSelectApplet = true;
        /// <summary>
        /// When Init fails, hasToInit is set and GetCard repeats Init with the same fullInit value
        /// on the next card access.
        /// </summary>
        private bool lastFullInit = false;
        private bool hasToInit = false;
        /// <summary>
        /// Guarded by fmLock; it keeps InitQueueIfNeeded from building a second FiscalQueue and
        /// tells StopInternal whether there is a queue to dispose.
        /// </summary>
        private bool queueStarted = false;
        /// <summary>
        /// Once StopQueue sets this, every later SendToServer call returns false without sending;
        /// no code in this class clears it.
        /// </summary>
        private bool hasStoppedSending = false;

        /// <summary>
        /// Builds baseFolder as DATA_FOLDER/SMART_CARD/fiscalMemory. fiscalCore stays unset here
        /// and is filled by the other constructor.
        /// </summary>
        public SmartCardFiscalModuleWrapper()
        {
            this.baseFolder = Path.Combine(FiscalCore.DATA_FOLDER, FM_MODE, "fiscalMemory");
            logTag = "SmartCard Module";
        }

        public SmartCardFiscalModuleWrapper(FiscalCore fiscalCore) : this()
        {
            this.fiscalCore = fiscalCore;
        }

        /// <summary>
        /// Factory used by the base class to create a new module bound to the given core.
        /// </summary>
        protected override BaseFiscalModuleWrapper CreateFiscalModuleInternal(FiscalCore fiscalCore)
        {
            return new SmartCardFiscalModuleWrapper(fiscalCore);
        }

        public override string Mode
        {
            get
            {
                return FM_MODE;
            }
        }

        /// <summary>
        /// Reports the same value as ModelVersion.
        /// </summary>
        public override string Version
        {
            get
            {
                return MODEL_VERSION;
            }
        }

        public const string MODEL_NAME = "RenvoNex-F";

        public const string MODEL_VERSION = "1.0";

        public override string ModelName
        {
            get
            {
                return MODEL_NAME;
            }
        }

        public override string ModelVersion
        {
            get
            {
                return MODEL_VERSION;
            }
        }

        /// <summary>
        /// Read from the network config on every access, so ProcessDocumentInternal and
        /// SendToServer follow config changes without a restart.
        /// </summary>
        public override int FFDVersion
        {
            get { return fiscalCore.NetworkConfig.FFDVersion; }
        }

        /// <summary>
        /// True only when the configured OFD address equals this literal exactly; ProcessAfterInit
        /// skips automatic registration in that case.
        /// </summary>
        public override bool IsTestNetwork => fiscalCore.NetworkConfig.OfdAddress.Equals("92.62.72.170");

        public string BaseFolder => baseFolder;

        public override NetworkConfig GetDefaultNetworkConfig()
        {
            return new NetworkConfig(OFD_ADDRESS, OFD_PORT, REST_API_URL, QR_URL, "tax.salyk.kg", 100);
        }

        /// <summary>
        /// Starts background registration for every card that has a readable fiscal memory number
        /// and is not already held by a registered module. Each card is tried separately, so an
        /// exception for one card is swallowed and the loop goes on to the next.
        /// </summary>
        public override void ProcessAfterInit(List<BaseFiscalModuleWrapper> fiscalModules)
        {
            // The message is logged only when there are no modules and no readers at all; the
            // method goes on either way.
            if (fiscalModules.Count == 0 && SmartCardFacade.GetSmartCardReaders(fiscalCore).Length == 0)
                Log("Считыватели смарт-карт не найдены, ядро работает без фискальных модулей");
            if (IsTestNetwork) return;

            // A card is kept when its number is non-empty and no existing module both has the same
            // FiscalMemoryNumber and holds RegistrationData; a module that matches the number but
            // is unregistered does not exclude the card.
            var readers = GetSmartCardInfo(fiscalCore).Where(n => !string.IsNullOrEmpty(n.FmNumber) && !fiscalModules.Any(f => f.FiscalMemoryNumber.Equals(n.FmNumber) && f.RegistrationData != null)).ToArray();
            foreach (var info in readers)
            {
                try
                {
                    // The finally block clears the static reader name even when registration
                    // throws, so a later manual ProcessRegistrationRequest falls back to the
                    // request or the reader scan.
                    currentReaderName = info.ReaderName;

                    RegisterInBackground(info.FmNumber!);
                }
                catch
                {
                    // do nothing
                }
                finally
                {
                    currentReaderName = null;
                }
            }
        }

        /// <summary>
        /// Errors are only logged, so a failed queue start does not stop background initialisation;
        /// GetCard will retry through hasToInit only if Init itself failed.
        /// </summary>
        public override void InitBackgroundInternal()
        {
            try
            {
                InitQueueIfNeeded();
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// Only a full init reloads the PIN from preferences and starts the queue. A failure sets
        /// hasToInit, so GetCard repeats Init on the next card access. A FiscalCoreException is
        /// rethrown unchanged; any other exception is wrapped by ProcessException with the "init"
        /// tag.
        /// </summary>
        public override void Init(bool fullInit)
        {
            lastFullInit = fullInit;
            try
            {
                // Cleared before the work so that a successful run leaves it false; the catch
                // blocks set it again on failure.
                hasToInit = false;

                if (fullInit)
                {
                    pinCode = preferences.GetInt("pinCode");

                    InitQueueIfNeeded();
                }
            }
            catch (FiscalCoreException)
            {
                hasToInit = true;
                throw;
            }
            catch (Exception e)
            {
                hasToInit = true;
                throw ProcessException(e, "init");
            }
        }

        /// <summary>
        /// Scans every reader for a card whose Options carry an fmNumber equal to
        /// FiscalMemoryNumber. It returns false when no number is configured or no card matches.
        /// When the match is in another reader, the preference is switched and the cached facade
        /// for that reader is disposed, so that the next GetCardFacade opens it fresh.
        /// </summary>
        private bool FindCard()
        {
            if (!string.IsNullOrEmpty(FiscalMemoryNumber))
            {
                SmartCardInfoDTO[] smartCardInfo = GetSmartCardInfo(fiscalCore);

                foreach (SmartCardInfoDTO n in smartCardInfo)
                {
                    if (n.Options != null && n.Options.ContainsKey("fmNumber"))
                    {
                        string fmNumber = Helper.getString(n.Options, "fmNumber");
                        if (FiscalMemoryNumber.Equals(fmNumber))
                        {
                            if (!n.ReaderName.Equals(smartCardReaderName))
                            {
                                Log("Switching card reader from " + smartCardReaderName + " to " + n.ReaderName);

                                lock (fmLock)
                                {
                                    preferences.Set("smartCardReaderName", n.ReaderName);
                                    SmartCardFacade.DisposeReader(n.ReaderName);
                                }
                            }

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Idempotent under fmLock. The TCP client is created even when no fiscal memory number is
        /// known yet. The queue starts only once a number exists, so a later call, as from Setup,
        /// can start it after an earlier call skipped it.
        /// </summary>
        private void InitQueueIfNeeded()
        {
            lock (fmLock)
            {
                if (!queueStarted)
                {
                    if (tcpClient == null)
                    {
                        tcpClient = new TcpClientWrapper(fiscalCore.NetworkConfig.OfdAddress, Helper.parseInt(fiscalCore.NetworkConfig.OfdPort));
                    }

                    try
                    {
                        if (!Directory.Exists(baseFolder))
                        {
                            Directory.CreateDirectory(baseFolder);
                        }
                    }
                    catch (Exception)
                    {
                        // Any directory error becomes an internal FiscalCoreException; Init sets
                        // hasToInit when that reaches it.
                        throw new FiscalCoreException(FiscalErrorEnum.FISCAL_INTERNAL_ERROR, "Невозможно создать папку для смарт-карт");
                    }
                    _ = Directory.GetDirectories(baseFolder);

                    if (!string.IsNullOrEmpty(FiscalMemoryNumber))
                    {
                        queue = new FiscalQueue(this, FiscalMemoryNumber);
                        queueStarted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an open card that the caller must dispose. It first repeats a failed Init, then
        /// tries the reader stored in preferences and keeps any error instead of throwing it. When
        /// a fiscal memory number is configured, a missing card or a failed CheckCard leads to a
        /// search of all readers through FindCard and a reopen; with no number configured, the
        /// first error is rethrown. Any failure resets both flags and disposes the card.
        /// </summary>
        private SmartCardFacade? GetCard(bool checkCard, bool sendPinCode)
        {
            SmartCardFacade? smartCard = null;

            lock (fmLock)
            {
                if (hasToInit)
                {
                    Init(lastFullInit);
                }

                Exception? globalException = null;

                try
                {
                    smartCard = InitCardInternal();
                }
                catch (Exception e)
                {
                    smartCard?.Dispose();
                    globalException = e;
                    Log(e);
                }

                try
                {
                    if (!string.IsNullOrEmpty(FiscalMemoryNumber))
                    {
                        // Example: the stored reader now holds another card, so CheckCard returns
                        // false and the card is closed. FindCard locates the expected number in a
                        // second reader and updates the preference, and the card is reopened there
                        // with the applet select forced.
                        if (smartCard == null || (checkCard && !CheckCard(smartCard)))
                        { // проверка по номеру ФН
                            hasToSetPinCode = true;
                            hasToSelectApplet = true;

                            smartCard?.Dispose();
                            smartCard = null;

                            bool hasCard = FindCard();

                            if (hasCard)
                            {
                                smartCardReaderName = preferences.GetString("smartCardReaderName");

                                // Disposing the cached facade makes InitCardInternal open a new
                                // connection to the reader that FindCard just chose.
                                SmartCardFacade.DisposeReader(smartCardReaderName);

                                smartCard = InitCardInternal();
                            }
                            else
                            {
                                // The original open error wins if there was one; otherwise a
                                // PCSCException is thrown so that ExecuteCard's PC/SC handler
                                // makes one more attempt.
                                throw globalException ?? new PCSCException(PCSC.SCardError.CommunicationError, "Смарт-карта не найдена");
                            }
                        }
                    }
                    else
                    {
                        if (globalException != null)
                        {
                            throw globalException;
                        }
                    }

                    // The PIN is sent only when the caller asked for it and it is still pending; a
                    // successful SendPinCode clears hasToSetPinCode.
                    if (sendPinCode && hasToSetPinCode)
                    {
                        SendPinCode(smartCard!, pinCode);
                    }
                }
                catch (Exception)
                {
                    // Any failure, including a wrong card or a rejected PIN, forces both the
                    // select and the PIN on the next access.
                    hasToSetPinCode = true;
                    hasToSelectApplet = true;

                    smartCard?.Dispose();
                    throw;
                }
            }

            return smartCard;
        }

        /// <summary>
        /// Always opens the reader named in preferences rather than the cached field, and refuses a
        /// card already in shared use. The applet is selected only while hasToSelectApplet is set,
        /// and the flag is cleared after the select command is sent. The facade is disposed before
        /// any exception leaves the method.
        /// </summary>
        private SmartCardFacade? InitCardInternal()
        {
            SmartCardFacade? smartCard = null;
            try
            {
                smartCardReaderName = preferences.GetString("smartCardReaderName");
                smartCard = SmartCardFacade.GetCardFacade(smartCardReaderName);

                if (smartCard.InSharedUse)
                {
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_INTERNAL_ERROR, "Смарт-карта в " + smartCardReaderName + " уже используется");
                }

                if (hasToSelectApplet)
                {
                    SendSelectApplet(smartCard);

                    hasToSelectApplet = false;
                }

                return smartCard;
            }
            catch (Exception)
            {
                smartCard?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The FN number is re-read from the card at most every 30 seconds; calls within the
        /// window skip the check, while a failed check leaves the date alone so the next call
        /// checks again.
        /// </summary>
        private bool CheckCard(SmartCardFacade smartCard)
        {
            DateTime now = fiscalCore.NowUnsafe;
            if (lastCardCheckDate < now.AddSeconds(-30))
            {
                bool correctCard = GetFmNumber(smartCard).Equals(FiscalMemoryNumber);

                if (correctCard)
                    lastCardCheckDate = now;

                if (!correctCard)
                    Log("Can't find matching smart-card.");

                return correctCard;
            }

            return true;
        }

        /// <summary>
        /// Runs func on a fresh card under fmLock and disposes the card after each attempt. After a
        /// PCSCException, or a FiscalCoreException with a positive ExtCode2, it tries exactly once
        /// more with the PIN forced, and errors from that second attempt propagate. func may
        /// therefore run twice, so a multi-step card sequence restarts from its first command.
        /// fmLock is a Monitor lock and can be re-entered, so callers that already hold it can use
        /// this method.
        /// </summary>
        private T ExecuteCard<T>(bool checkCard, bool sendPinCode, Func<SmartCardFacade, T> func)
        {
            lock (fmLock)
            {
                try
                {
                    using SmartCardFacade smartCard = GetCard(checkCard, sendPinCode)!;
                    return func.Invoke(smartCard);
                }
                catch (PCSCException)
                {
                    using SmartCardFacade smartCard = GetCard(checkCard, true)!;
                    return func.Invoke(smartCard);
                }
                catch (FiscalCoreException e)
                {
                    // Other FiscalCoreExceptions, such as a wrong-card error from SendPinCode, go
                    // to the caller without a retry.
                    if (e.ExtCode2 > 0)
                    { // сброс карты
                        using SmartCardFacade smartCard = GetCard(checkCard, true)!;
                        return func.Invoke(smartCard);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Same single-retry rules as the generic overload, for actions that return nothing.
        /// </summary>
        private void ExecuteCard(bool checkCard, bool sendPinCode, Action<SmartCardFacade> action)
        {
            lock (fmLock)
            {
                try
                {
                    using SmartCardFacade smartCard = GetCard(checkCard, sendPinCode)!;
                    action.Invoke(smartCard);
                }
                catch (PCSCException)
                {
                    using SmartCardFacade smartCard = GetCard(checkCard, true)!;
                    action.Invoke(smartCard);
                }
                catch (FiscalCoreException e)
                {
                    if (e.ExtCode2 > 0)
                    { // сброс карты
                        using SmartCardFacade smartCard = GetCard(checkCard, true)!;
                        action.Invoke(smartCard);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sends a fixed select APDU and ignores the reply, so a failed select only shows up as a
        /// status error on the next command.
        /// </summary>
        private static void SendSelectApplet(SmartCardFacade smartCard)
        {
            smartCard.SendPacket(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x05, 0x01, 0x02, 0x03, 0x04, 0x05 }, true);
        }

        /// <summary>
        /// Passes fmLock and this instance's flags by reference, so status codes seen by the static
        /// sender update hasToSelectApplet and hasToSetPinCode.
        /// </summary>
        private byte[] SendCardCommand(SmartCardFacade card, int command, int p1, int p2, byte[]? data)
        {
            return SendCardCommand(fmLock, card, command, p1, p2, data, ref hasToSelectApplet, ref hasToSetPinCode);
        }

        /// <summary>
        /// Builds a command APDU with CLA 0x80: four header bytes, then, when data is present, a
        /// one-byte Lc and the data. Example: INS 0x16 with four data bytes gives nine bytes, 80 16
        /// 00 00 04 d0 d1 d2 d3. Lc holds only (byte)data.Length, so callers must keep data within
        /// 255 bytes, as SignDocument and ProcessDocumentOnCard do with MaxBuffer.
        /// </summary>
        private static byte[] SendCardCommandWithoutLock(SmartCardFacade card, int command, int p1, int p2, byte[]? data, ref bool toSelectApplet, ref bool toSetPinCode)
        {
            byte[] apdu = new byte[4 + (data == null ? 0 : data.Length + 1)];
            apdu[0] = 0x80;
            apdu[1] = (byte)command;//INS
            apdu[2] = (byte)p1; //P1
            apdu[3] = (byte)p2; //P2

            if (data != null)
            {
                apdu[4] = (byte)data.Length;
                Buffer.BlockCopy(data, 0, apdu, 5, data.Length);
            }

            byte[] result = card.SendPacket(apdu, false);
            // The last two bytes of every reply are the status word; they are read big-endian,
            // so the checks against 0x9000 and the other codes depend on that byte order.
            byte[] sw = Helper.subArray(result, result.Length - 2, 2);
            ushort ushort_sw = Helper.bytesToUShort(sw, 0);

            // Any status other than 0x9000 throws. 0x6D00 raises a PCSCException, so ExecuteCard
            // retries with the select and the PIN redone. The known error codes get readable
            // messages, and only the PIN codes force the PIN. Unknown codes force both. Example: a
            // reply ending 6A 84 gives 0x6A84, the card-full message, and unchanged flags.
            if (ushort_sw != 0x9000)
            {
                string errMessage = "ФН вернул код " + Helper.byteArrayToHexString(sw, true);
                switch (ushort_sw)
                {
                    case 0x6D00:
                        toSelectApplet = true;
                        toSetPinCode = true;
                        throw new PCSCException(PCSC.SCardError.CommunicationError, "Карта была сброшена");
                    case 0x6A84:
                        errMessage = "Смарт-карта переполнена";
                        break;
                    case 0x1000:
                        errMessage = "Некорректный пин-код карты";
                        toSetPinCode = true;
                        break;
                    case 0x1001:
                        errMessage = "Нужен пин-код карты";
                        toSetPinCode = true;
                        break;
                    default:
                        toSelectApplet = true;
                        toSetPinCode = true;
                        break;
                }

                // The raw status word goes into the exception as its last argument.
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, errMessage, 0, ushort_sw);
            }

            // Removes the two status bytes, so callers see only the data.
            result = Helper.subArray(result, 0, result.Length - 2);

            bool readNextIteration = false;
            // Replies to commands 0x13 and 0x15 start with a two-byte total length. When that
            // total is larger than the bytes received, READ_NEXT is repeated until it returns an
            // empty reply, and the parts are joined. Example: a reply of 00 0A plus six data bytes
            // gives a total of 10, which is more than 6, so more parts are read.
            if (command == 0x13 || command == 0x15)
            {
                readNextIteration = result.Length >= 2;
            }
            if (readNextIteration)
            {
                ushort nextLength = Helper.bytesToUShort(result, 0);

                result = Helper.subArray(result, 2, result.Length - 2);

                if (nextLength > result.Length)
                {
                    using MemoryStream ms = new();
                    ms.Write(result);

                    // The recursive call uses command 0x17, which is not 0x13 or 0x15, so a
                    // continuation reply is never itself treated as a length-prefixed first part.
                    byte[] next = SendCardCommandWithoutLock(card, 0x17, 0x00, 0x00, null, ref toSelectApplet, ref toSetPinCode); //READ_NEXT
                    while (next.Length > 0)
                    {
                        ms.Write(next);
                        next = SendCardCommandWithoutLock(card, 0x17, 0x00, 0x00, null, ref toSelectApplet, ref toSetPinCode); //READ_NEXT
                    }

                    result = ms.ToArray();
                }
            }

            return result;
        }

        /// <summary>
        /// C# does not let a lambda capture ref parameters, so the flags are copied to locals for
        /// the call under ExecuteWithLock and copied back in finally. This way flag changes made by
        /// a status code that throws still reach the caller.
        /// </summary>
        private static byte[] SendCardCommand(object cardLock, SmartCardFacade card, int command, int p1, int p2, byte[]? data, ref bool hasToSelectApplet, ref bool hasToSetPinCode)
        {
            bool lHasToSelectApplet = hasToSelectApplet;
            bool lHasToSetPinCode = hasToSetPinCode;

            try
            {
                return card.ExecuteWithLock(cardLock, () => SendCardCommandWithoutLock(card, command, p1, p2, data, ref lHasToSelectApplet, ref lHasToSetPinCode));
            }
            finally
            {
                hasToSelectApplet = lHasToSelectApplet;
                hasToSetPinCode = lHasToSetPinCode;
            }
        }

        /// <summary>
        /// Does nothing for code 0, so hasToSetPinCode stays set. Otherwise it first reads the
        /// card's number and refuses a card that does not match a configured FiscalMemoryNumber,
        /// then sends the PIN as four bytes with command 0x16. hasToSetPinCode is cleared only
        /// after the card accepts it.
        /// </summary>
        public void SendPinCode(SmartCardFacade smartCard, int code)
        {
            if (code != 0x00)
            {
                string? fiscalMemoryNumber = GetFmNumber(smartCard);
                if (!string.IsNullOrEmpty(FiscalMemoryNumber) && !FiscalMemoryNumber.Equals(fiscalMemoryNumber))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_INTERNAL_ERROR, $"Номер ФМ ({FiscalMemoryNumber}) не соответствует выбранной смарт-карте ({fiscalMemoryNumber})");
                }

                Log("Setting pin-code to smart-card");
                Console.WriteLine($"Setting pin-code to {fiscalMemoryNumber}");
                SendCardCommand(smartCard, 0x16, 0x00, 0x00, Helper.uintToBytes((uint)code));

                hasToSetPinCode = false;

                Console.WriteLine("Pin-code sent");
            }
        }

        /// <summary>
        /// The payload is a count byte followed by the rates in ascending order. SALE_TAX maps to
        /// P2 1 and every other tax type to 0. Example: rates {12, 0, 2} give 03 00 02 0C.
        /// </summary>
        public override void SetTaxRates(TaxType taxType, byte[] rates)
        {
            int taxTypeByte = 0;
            if (taxType == TaxType.SALE_TAX) taxTypeByte = 1;

            List<byte> taxRateList = new() { (byte)rates.Length };
            taxRateList.AddRange(rates.OrderBy(t => t));

            ExecuteCard(true, true, (c) =>
            {
                SendCardCommand(c, 0x14, 0x04, taxTypeByte, taxRateList.ToArray());
            });
        }

        /// <summary>
        /// Uses two requests. The login POST returns an access token, with 401 turned into a
        /// wrong-credentials error. The "/me" GET with that token returns the legal person's name
        /// and tax id. Both calls block on the response and read the body with .Result.
        /// </summary>
        protected override AuthDataDTO DoUserLoginInternal(string username, string password)
        {
            string accessToken;

            using (HttpRequestMessage requestMessage = new(HttpMethod.Post, fiscalCore.NetworkConfig.RestUrl + "/login"))
            {
                JObject request = new()
                {
                    ["login"] = username,
                    ["password"] = password
                };
                requestMessage.Content = new StringContent(request.ToString(), System.Text.Encoding.UTF8, "application/json");

                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);

                switch (httpResponse.StatusCode)
                {
                    case HttpStatusCode.OK:
                        accessToken = Helper.getString(Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result), "accessToken")!;
                        break;
                    case HttpStatusCode.Unauthorized:
                        throw new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, "Некорректный логин или пароль");
                    default:
                        throw ProcessException(httpResponse, true);
                }
            }

            using HttpRequestMessage requestMessage2 = new(HttpMethod.Get, fiscalCore.NetworkConfig.RestUrl + "/me");
            requestMessage2.Headers.Add("access-token", accessToken);

            using HttpResponseMessage httpResponse2 = httpClient.Send(requestMessage2);

            JObject legalPerson;
            if (httpResponse2.StatusCode == HttpStatusCode.OK)
            {
                legalPerson = Helper.getObject(Helper.parseJson(httpResponse2.Content.ReadAsStringAsync().Result), "legalPerson")!;
            }
            else
            {
                throw ProcessException(httpResponse2, true);
            }

            return new AuthDataDTO(username, password, accessToken, null, Helper.getString(legalPerson, "name"), Helper.getString(legalPerson, "tin"));
        }

        /// <summary>
        /// Any exception raised while reading FiscalMemoryNumber counts as "not set up" instead of
        /// reaching the caller.
        /// </summary>
        public override bool HasSetup
        {
            get
            {
                try
                {
                    return FiscalMemoryNumber != null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the number from the card, binds it on the server with the CVC from the last
        /// registration request, and starts the queue once the server answers 200. Every failure,
        /// including the non-200 exception thrown inside, is passed through ProcessException again
        /// with the endpoint path as its tag.
        /// </summary>
        public override string Setup(AuthDataDTO authData, RPCRequest rpcRequest)
        {
            string fmNumber = GetFmNumber()!;

            try
            {
                using HttpRequestMessage requestMessage = new(HttpMethod.Put, fiscalCore.NetworkConfig.RestUrl + "/api/lk/fiscalmemory/" + fmNumber + "/cvv/" + cardCVC.ToString());
                requestMessage.Headers.Add("access-token", authData.AccessToken);
                requestMessage.Content = new ByteArrayContent(Array.Empty<byte>());

                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);

                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    InitQueueIfNeeded();
                }
                else
                {
                    throw ProcessException(httpResponse, true);
                }
            }
            catch (Exception e)
            {
                throw ProcessException(e, "/api/lk/fiscalmemory/");
            }

            return fmNumber;
        }

        /// <summary>
        /// Chooses the reader in this order: the static reader set by ProcessAfterInit, then the
        /// request's reader, then the first reader whose card yields a number. If no reader
        /// qualifies, null is stored. The card is then opened without the automatic PIN, because
        /// SetPinCodeAndCVC sends the new PIN itself.
        /// </summary>
        public override void ProcessRegistrationRequest(RPCRequest request)
        {
            int regPinCode = Helper.parseInt(request.GetString("cardPinCode"));
            cardCVC = Helper.parseInt(request.GetString("cardCVC"));

            lock (fmLock)
            {
                if (!string.IsNullOrEmpty(currentReaderName))
                {
                    preferences.Set("smartCardReaderName", currentReaderName);
                }
                else
                {
                    preferences.Set("smartCardReaderName", request.IsProvided("smartCardReaderName") ? request.GetString("smartCardReaderName") : SmartCardFacade.GetSmartCardReaders(fiscalCore).FirstOrDefault(g => !string.IsNullOrEmpty(GetFmNumber(g))));
                }

                ExecuteCard(true, false, c =>
                {
                    SetPinCodeAndCVC(c, regPinCode, cardCVC);
                });
            }
        }

        /// <summary>
        /// The PIN is sent before the field and the preference change. A PIN the card rejects
        /// throws from SendPinCode and leaves the stored PIN unchanged, while the CVC is already
        /// updated.
        /// </summary>
        private void SetPinCodeAndCVC(SmartCardFacade smartCard, int pin, int cvc)
        {
            cardCVC = cvc;

            SendPinCode(smartCard, pin);

            pinCode = pin;

            preferences.Set("pinCode", pinCode);
        }

        /// <summary>
        /// Command 0x18 returns bytes that are sent as a hex string: the "hash" field in
        /// registration and a path segment in StartCloseFN.
        /// </summary>
        public string MakeRegistrationToken()
        {
            return ExecuteCard(true, true, c =>
            {
                byte[] bytes = SendCardCommand(c, 0x18, 0x00, 0x00, null);
                return Helper.byteArrayToHexString(bytes, true);
            });
        }

        /// <summary>
        /// Builds one JSON payload for both cases. A FISCAL_UPDATE sends a PUT with regNumber and
        /// update reasons, expects 204, and stamps the current FiscalMemoryExpirationDate into the
        /// record. A new registration sends a POST, expects 200, and takes regNumber and
        /// fnExpirationDate from the reply. Errors are wrapped with the last endpoint reached as
        /// their tag.
        /// </summary>
        public override void ProcessRegistrationInternal(AuthDataDTO authData, FnRecord fnRecord, RegistrationData registrationData, AddressDTO addressData, RPCRequest request, byte[] taxSystems, byte[] calcTypes, int[] updateReasons)
        {
            string action = "ProcessRegistration";
            try
            {
                // REST data is refreshed with the caller's credentials before the payload is
                // built.
                UpdateRESTData(authData);

                JObject jo = new();
                Helper.put(jo, "fiscalMemoryNumber", FiscalMemoryNumber);

                if (fnRecord.Type == FnRecordType.FISCAL_UPDATE)
                {
                    jo["regNumber"] = registrationData.RegistrationNumber;
                    jo["updateReasons"] = Helper.toJArray(updateReasons);
                }

                JObject address = new();
                Helper.put(address, "streetNumber", addressData.StreetNumber);
                Helper.put(address, "route", addressData.Route);
                Helper.put(address, "postalCode", addressData.PostalCode);
                Helper.put(address, "locality", addressData.Locality);
                Helper.put(address, "administrativeArea1", addressData.AdministrativeArea1);
                Helper.put(address, "administrativeArea2", addressData.AdministrativeArea2);
                Helper.put(address, "location", addressData.Location);
                Helper.put(address, "country", addressData.CountryName);
                Helper.put(jo, "address", address);

                Helper.put(jo, "storeName", registrationData.Place);
                jo["taxSystems"] = Helper.toJArray(taxSystems);
                Helper.put(jo, "vatPayer", registrationData.VatFlag);
                Helper.put(jo, "entrepreneurshipObject", registrationData.BusinessType);
                Helper.put(jo, "businessActivity", registrationData.ServiceType);
                Helper.put(jo, "taxAuthorityDepartment", registrationData.TaxDepartment);
                jo["calcItemAttributes"] = Helper.toJArray(calcTypes);
                Helper.put(jo, "model", fiscalCore.ModelName);
                Helper.put(jo, "version", fiscalCore.ModelVersion);
                Helper.put(jo, "sn", registrationData.SerialNumber);
                Helper.put(jo, "internalNumber", "1");

                // Reading the token needs card access through ExecuteCard, so registration fails
                // here if the card is missing or rejects the PIN.
                Helper.put(jo, "hash", MakeRegistrationToken());

                if (fnRecord.Type == FnRecordType.FISCAL_UPDATE)
                { // REREGISTRATION
                    action = "/service-api/update/cash-register";
                    using (HttpRequestMessage requestMessage = new(HttpMethod.Put, fiscalCore.NetworkConfig.RestUrl + action))
                    {
                        requestMessage.Headers.Add("access-token", authData.AccessToken);
                        requestMessage.Content = new StringContent(jo.ToString(), System.Text.Encoding.UTF8, "application/json");

                        using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);
                        if (httpResponse.StatusCode != HttpStatusCode.NoContent)
                        {
                            throw ProcessException(httpResponse, true);
                        }
                    }

                    fnRecord.Add(TLVField.Make(FnTag.FN_EXPIRATION_DATE, FiscalMemoryExpirationDate));
                }
                else
                {
                    // REGISTRATION
                    action = "/service-api/register/cash-register";
                    using (HttpRequestMessage requestMessage = new(HttpMethod.Post, fiscalCore.NetworkConfig.RestUrl + action))
                    {
                        requestMessage.Headers.Add("access-token", authData.AccessToken);
                        requestMessage.Content = new StringContent(jo.ToString(), System.Text.Encoding.UTF8, "application/json");

                        using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            throw ProcessException(httpResponse, true);
                        }

                        JObject respJo = Helper.parseJson(httpResponse.Content.ReadAsStringAsync().Result)!;

                        registrationData.RegistrationNumber = Helper.getString(respJo, "regNumber");

                        // The date string is read as local time before it goes into the record and
                        // FiscalMemoryExpirationDate.
                        DateTime expirationDate = Helper.parseDate(Helper.getString(respJo, "fnExpirationDate")!, System.Globalization.DateTimeStyles.AssumeLocal);
                        this.FiscalMemoryExpirationDate = expirationDate;
                        fnRecord.Add(TLVField.Make(FnTag.FN_EXPIRATION_DATE, expirationDate));
                    }
                }
            }
            catch (Exception e)
            {
                throw ProcessException(e, action);
            }
        }

        /// <summary>
        /// Sends command 0x13 with P1 1, and the state flag is true when the first reply byte is
        /// 0x01. Success clears the module's monitoring events. Failure records an error event with
        /// the processed message and throws that processed exception.
        /// </summary>
        public override FiscalModuleStateDTO GetState()
        {
            try
            {
                byte[] data = ExecuteCard(true, false, c =>
                {
                    return SendCardCommand(c, 0x13, 0x01, 0x00, null);
                });

                MonitoringFacade?.ClearEvents("Fiscal Core", logTag);

                return new FiscalModuleStateDTO(this, data[0] == 0x01, FiscalMemoryExpirationDate);
            }
            catch (Exception e)
            {
                FiscalCoreException fe = ProcessException(e, "GetState");
                MonitoringFacade?.AddErrorEvent("Fiscal Core", logTag, fe.Message);
                throw fe;
            }
        }

        /// <summary>
        /// P1 0 of command 0x13 returns the base counters as TLV fields, which are wrapped in an
        /// STLV container with tag 1157 so that other counter sets can be added to it.
        /// </summary>
        private STLVField GetBaseCounters()
        {
            byte[] bytes = ExecuteCard(true, false, c =>
            {
                return SendCardCommand(c, 0x13, 0x00, 0x00, null);
            });

            STLVField baseCounters = new((FnTag)1157);
            baseCounters.SetFields(FnRecord.ParseFields(bytes, 0));

            return baseCounters;
        }

        /// <summary>
        /// Opens its own connection, locks on SmartCardFacade.GlobalLock instead of an instance
        /// lock, and uses throwaway flags. Any failure returns null, which lets
        /// ProcessRegistrationRequest skip readers without a usable card.
        /// </summary>
        private static string? GetFmNumber(string cardReaderName)
        {
            try
            {
                using SmartCardFacade card = SmartCardFacade.GetCardFacade(cardReaderName);
                if (!card.InSharedUse)
                {
                    SendSelectApplet(card);
                }

                bool hasToSelectApplet = false, hasToSetPinCode = false;
                byte[] bytes = SendCardCommand(SmartCardFacade.GlobalLock, card, 0x11, 0x00, 0x00, null, ref hasToSelectApplet, ref hasToSetPinCode);
                // The reply starts with one TLV field whose length is the fixed length defined for
                // FN_NUMBER; its value, as a string, is the card's number.
                return TLVField.MakeFromBuffer(bytes, 0, (ushort)FnTagDataAttribute.GetFieldLength(FnTag.FN_NUMBER)).Value!.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends without a lock and without catching errors. GetSmartCardInfo catches errors
        /// itself; CheckCard and SendPinCode run inside GetCard's handling.
        /// </summary>
        private static string? GetFmNumber(SmartCardFacade card)
        {
            bool hasToSelectApplet = false, hasToSetPinCode = false;
            byte[] bytes = SendCardCommandWithoutLock(card, 0x11, 0x00, 0x00, null, ref hasToSelectApplet, ref hasToSetPinCode);
            return TLVField.MakeFromBuffer(bytes, 0, (ushort)FnTagDataAttribute.GetFieldLength(FnTag.FN_NUMBER)).Value!.ToString();
        }

        public string? GetDefaultFmNumber()
        {
            return GetFmNumber();
        }

        /// <summary>
        /// Goes through ExecuteCard, so the card check, reconnection and retry rules apply; the
        /// reply is parsed like the static overloads.
        /// </summary>
        protected override string? GetFmNumber()
        {
            byte[] bytes = ExecuteCard(true, false, c =>
            {
                return SendCardCommand(c, 0x11, 0x00, 0x00, null);
            });
            return TLVField.MakeFromBuffer(bytes, 0, (ushort)FnTagDataAttribute.GetFieldLength(FnTag.FN_NUMBER)).Value!.ToString();
        }

        /// <summary>
        /// Any failure returns Helper.UNIX_START_TIME. ProcessDocumentInternal ignores dates whose
        /// year is not after 2020, so this fallback never reaches a document.
        /// </summary>
        public DateTime GetExpirationDate()
        {
            try
            {
                return (DateTime)GetCountersInternal().GetTLV(FnTag.FN_EXPIRATION_DATE).Value!;
            }
            catch (Exception)
            {
                return Helper.UNIX_START_TIME;
            }
        }

        /// <summary>
        /// Needs only the base counters, so it costs a single card command.
        /// </summary>
        public override uint GetShiftNumber()
        {
            return (uint)GetBaseCounters().GetTLV(FnTag.OFD_SHIFT_NUMBER).Value!;
        }

        /// <summary>
        /// Adds the fields from P1 2 to the base counters. Errors from GetBaseCounters leave the
        /// method unwrapped, because only the second read is inside the try.
        /// </summary>
        protected override STLVField GetCountersInternal()
        {
            STLVField baseCounters = GetBaseCounters();

            try
            { // индивидуальные счетчики
                byte[] bytes = ExecuteCard(true, false, c =>
                {
                    return SendCardCommand(c, 0x13, 0x02, 0x00, null);
                });
                foreach (IBinaryField field in FnRecord.ParseFields(bytes, 0))
                {
                    baseCounters.Add(field);
                }
                return baseCounters;
            }
            catch (Exception e)
            {
                throw ProcessException(e, "GetCounters");
            }
        }

        /// <summary>
        /// Same as GetCountersInternal, but the second read uses P1 3 and the error tag differs.
        /// </summary>
        protected override STLVField GetTotalCountersInternal()
        {
            STLVField baseCounters = GetBaseCounters();

            try
            {
                byte[] bytes = ExecuteCard(true, false, c =>
                {
                    return SendCardCommand(c, 0x13, 0x03, 0x00, null);
                });
                foreach (IBinaryField field in FnRecord.ParseFields(bytes, 0))
                {
                    baseCounters.Add(field);
                }
                return baseCounters;
            }
            catch (Exception e)
            {
                throw ProcessException(e, "GetTotalCounters");
            }
        }

        public override void UpdateRESTData(AuthDataDTO authData)
        {
            UpdateRESTDataInternal(authData);
        }

        public override void LoadBaseCatalog(AuthDataDTO authData)
        {
        }

        /// <summary>
        /// Spaces documents about a second apart, adds the model version and the expiration date to
        /// shift openings and updates, and then fiscalises on the card under fmLock. It returns
        /// fnRecord filled with the card's fiscal fields. internalDocument receives the record
        /// actually sent, which is a converted copy when FFD is below 200.
        /// </summary>
        protected override FnRecord ProcessDocumentInternal(FnRecord fnRecord, out FnRecord? internalDocument)
        {
            // Example: the previous document was 0.4 s ago, so the thread sleeps a full second,
            // not the remaining 0.6 s.
            if (lastDocumentTime > fiscalCore.Now.AddSeconds(-1))
            {
                Thread.Sleep(1000);
            }
            lastDocumentTime = fiscalCore.Now;

            if (fnRecord.Type == FnRecordType.OPEN_SHIFT || fnRecord.Type == FnRecordType.FISCAL_UPDATE)
            {
                fnRecord.Put(TLVField.Make(FnTag.CASH_REGISTER_MODIL_VERSION, ModelVersion));
                DateTime expirationDate = GetExpirationDate();
                // Filters out the UNIX_START_TIME fallback from GetExpirationDate, so a failed
                // counter read leaves the existing date in place.
                if (expirationDate.Year > 2020)
                {
                    fnRecord.Put(TLVField.Make(FnTag.FN_EXPIRATION_DATE, expirationDate));
                    this.FiscalMemoryExpirationDate = expirationDate;
                }
            }

            FnRecord? documentToSend = null;

            ExecuteCard(true, true, smartCard =>
            {
                // A zero document left behind means an earlier run stopped after handing a
                // document to the card; it is reconciled with the card before the new document
                // goes in.
                if (queue!.ZeroDocument != null)
                {
                    ReverseLastDocument(smartCard, queue.ZeroDocument);
                }

                // Clears the card's pending data so the new document starts from an empty card
                // buffer.
                ClearDocumentQueue(smartCard);

                // For FFD below 200, each field goes through FiscalHelper.ReplaceFieldV1, and
                // fields it maps to null are dropped. fpdList and fpdLenList are shared across the
                // loop, so each call sees what earlier fields added.
                if (FFDVersion < 200)
                {
                    List<byte> fpdList = new();
                    List<byte> fpdLenList = new();

                    documentToSend = new FnRecord(fnRecord.Type);

                    foreach (IBinaryField field in fnRecord.Fields)
                    {
                        IBinaryField? documentField = FiscalHelper.ReplaceFieldV1(field, fnRecord.Fields, fpdList, fpdLenList);
                        if (documentField != null)
                        {
                            documentToSend.Add(documentField);
                        }
                    }
                }
                else
                {
                    documentToSend = fnRecord;
                }

                // The document becomes the zero document before the card sees it, so an
                // interruption leaves a record for ReverseLastDocument on the next call.
                queue!.SetZeroDocument(documentToSend);

                bool hasTransmitFlag = false;
                try
                {
                    ProcessDocumentOnCard(smartCard, documentToSend, fnRecord, out hasTransmitFlag);
                }
                catch (Exception e)
                {
                    Log(e);

                    // Recovery is tried only when the card had already returned fiscal fields. If
                    // ProcessLastDocument cannot recover, a card-access error is thrown; otherwise
                    // the original exception is rethrown.
                    if (hasTransmitFlag && !ProcessLastDocument(smartCard, queue.ZeroDocument))
                    {
                        throw new FiscalCoreException(FiscalErrorEnum.FISCAL_MODULE_ERROR, "Ошибка доступа к смарт-карте, проверьте слот и повторите попытку. " + e.Message);
                    }

                    throw;
                }
                // After success the queue finishes the document and starts sending. Removing the
                // document from the card afterwards is only logged on failure, because the
                // document is already in the queue.
                if (queue.ZeroDocument != null)
                {
                    FinishDocumentProcessing(queue);
                    try
                    {
                        RemoveLastDocumentFromCard(smartCard);
                    }
                    catch (Exception e)
                    {
                        Log(e);
                    }
                }
            });

            internalDocument = documentToSend;
            return fnRecord;
        }

        /// <summary>
        /// Sends a header with type and serialised length, then the body in MaxBuffer-sized parts,
        /// and takes the signature from the final P1 3 command. Example: 600 bytes with MaxBuffer
        /// 255 go as 255, 255 and 90. A retry by ExecuteCard replays the whole sequence from the
        /// header.
        /// </summary>
        private void SignDocument(FnRecord documentToSend)
        {
            byte[] sData = documentToSend.Serialize(false, false);

            List<byte> header = new();
            header.AddRange(Helper.ushortToBytes((ushort)documentToSend.Type));
            header.AddRange(Helper.ushortToBytes((ushort)sData.Length));

            ExecuteCard(true, true, (smartCard) =>
            {
                SendCardCommand(smartCard, 0x0D, 0x01, 0x02, header.ToArray());

                int offset = 0;
                while (offset < sData.Length)
                {
                    int sendData = sData.Length - offset;
                    if (sendData > smartCard.MaxBuffer) sendData = smartCard.MaxBuffer;

                    byte[] lsData = new byte[sendData];
                    Buffer.BlockCopy(sData, offset, lsData, 0, sendData);
                    SendCardCommand(smartCard, 0x0D, 0x02, 0x02, lsData);

                    offset += sendData;
                }

                byte[] signature = SendCardCommand(smartCard, 0x0D, 0x03, 0x02, null);

                documentToSend.SetSignature(signature);
            });
        }

        /// <summary>
        /// Sends only fields that fit in MaxBuffer; the header size counts only those fields. The
        /// finish command returns the fiscal fields. A reply without FISCAL_DOC_ATTRIBUTE, or with
        /// a fiscal mark equal to the one stored for the previous document, is replaced by the
        /// card's last stored document. The new mark is then saved.
        /// </summary>
        private void ProcessDocumentOnCard(SmartCardFacade smartCard, FnRecord document, FnRecord clone, out bool hasTransmitFlag)
        {
            hasTransmitFlag = false;

            IBinaryField[] fields = document.Fields.Where(t => t.GetSize() <= smartCard.MaxBuffer).ToArray();
            int fieldsSize = fields.Sum(t => t.GetSize());

            List<byte> fnHeader = new();
            fnHeader.AddRange(Helper.ushortToBytes((ushort)document.Type));
            fnHeader.AddRange(Helper.ushortToBytes((ushort)fieldsSize));

            SendCardCommand(smartCard, 0x15, 0x01, 0x00, fnHeader.ToArray());
            foreach (IBinaryField documentField in fields)
            {
                SendCardCommand(smartCard, 0x15, 0x02, 0x00, documentField.ToBytes());
            }
            IBinaryField[] documentFields;
            try
            {
                string? lastMark = Preferences.GetString("lastDocumentFiscalMark");
                documentFields = FnRecord.ParseFields(SendCardCommand(smartCard, 0x15, 0x03, 0x00, null), 0);

                if (documentFields.All(f => f.Tag != FnTag.FISCAL_DOC_ATTRIBUTE))
                {
                    documentFields = GetLastCardDocument(smartCard, 0)!.Fields.ToArray();
                }
                else
                {
                    string fiscalMark = Helper.GetFPDString(((TLVField)documentFields.First(f => f.Tag == FnTag.FISCAL_DOC_ATTRIBUTE)).Data)!;
                    if (fiscalMark.Equals(lastMark, StringComparison.InvariantCultureIgnoreCase))
                    {
                        documentFields = GetLastCardDocument(smartCard, 0)!.Fields.ToArray();
                    }
                }

                if (documentFields.All(f => f.Tag != FnTag.FISCAL_DOC_ATTRIBUTE))
                {
                    throw new FiscalCoreException(FiscalErrorEnum.FISCAL_INTERNAL_ERROR, "Не удаётся получить фискальные поля от сам-карты, обратитесь в ЦТО");
                }

                string fiscalMark2 = Helper.GetFPDString(((TLVField)documentFields.First(f => f.Tag == FnTag.FISCAL_DOC_ATTRIBUTE)).Data)!;
                if (!string.IsNullOrEmpty(fiscalMark2))
                {
                    Preferences.Set("lastDocumentFiscalMark", fiscalMark2);
                }
            }
            catch (Exception e)
            {
                // Every failure while reading back becomes an internal FiscalCoreException
                // carrying the same message, and hasTransmitFlag stays false.
                throw new FiscalCoreException(FiscalErrorEnum.FISCAL_INTERNAL_ERROR, e.Message);
            }

            // Set only after the card has produced fiscal fields, so the caller's recovery runs
            // only when the card holds the document.
            hasTransmitFlag = true;

            // The card's fields overwrite matching tags in the sent document and in clone.
            // ReverseLastDocument passes a null clone, so only the document is updated there.
            foreach (IBinaryField documentField in documentFields)
            {
                if (!document.Equals(clone))
                {
                    document.Put(documentField);
                }
                clone?.Put(documentField);
            }
        }

        /// <summary>
        /// Reconciles a pending zero document with the card's last document. The zero document is
        /// dropped when the card holds no document, the card document has no FD number, or its FD
        /// number is not above LastFdNumber. Example: LastFdNumber 41 and card FD 42 mean the card
        /// holds a document the host never finished. Records other than OUTCOME_RETURN_CORRECT are
        /// simply finished from the queue.
        /// </summary>
        private bool ReverseLastDocument(SmartCardFacade smartCard, FiscalQueueItem? zeroDocument)
        {
            if (zeroDocument == null)
            {
                ClearDocumentQueue(smartCard);
                return false;
            }

            FnRecord? memoryDocument = zeroDocument.Record;

            FnRecord? lastCardDocument = GetLastCardDocument(smartCard, 0);
            if (lastCardDocument == null)
            {
                Log("No documents on SAM card, removing zero-document");
                zeroDocument.Queue.SetZeroDocument(null);
                return false;
            }

            TLVField? transmitField = lastCardDocument.GetTLV(FnTag.FD_NUMBER);
            if (transmitField == null)
            {
                Log("FD number in last document empty, removing zero-document");
                zeroDocument.Queue.SetZeroDocument(null);
                return false;
            }
            if ((uint)transmitField.Value! <= LastFdNumber)
            {
                Log($"FD number on card {transmitField.Value}, local {LastFdNumber}, removing zero-document");
                zeroDocument.Queue.SetZeroDocument(null);
                return false;
            }

            if (memoryDocument.Type == FnRecordType.OUTCOME_RETURN_CORRECT)
            {
                byte correctionType = (byte)memoryDocument.GetTLV(FnTag.CORRECTION_TYPE).Value!;

                // When the card's last correction type equals the pending one, a copy with the
                // paired type is built (1 and 2 swap, 3 and 4 swap) and fiscalised on the card.
                // Types 1 and 3 become types that gain references to the card document, and types
                // 2 and 4 lose those references. The copy is queued after the zero document is
                // finished.
                if (lastCardDocument.GetTLV(FnTag.CORRECTION_TYPE).Value!.Equals(memoryDocument.GetTLV(FnTag.CORRECTION_TYPE).Value))
                {
                    FnRecord newDocument = FnRecord.Deserialize(memoryDocument.Serialize());
                    switch (correctionType)
                    {
                        case 1:
                            newDocument.Put(TLVField.Make(FnTag.CORRECTION_TYPE, (byte)2));
                            newDocument.Put(TLVField.Make(FnTag.CORRECTED_FD_NUMBER, Convert.ToUInt32(lastCardDocument.GetTLV(FnTag.FD_NUMBER).Value!)));
                            newDocument.Put(TLVField.Make(FnTag.CORRECTED_FD_DATE, (string)lastCardDocument.GetTLV(FnTag.FN_NUMBER).Value!));
                            break;
                        case 2:
                            newDocument.Put(TLVField.Make(FnTag.CORRECTION_TYPE, (byte)1));
                            newDocument.Remove(FnTag.CORRECTED_FD_NUMBER);
                            newDocument.Remove(FnTag.CORRECTED_FD_DATE);
                            break;
                        case 3:
                            newDocument.Put(TLVField.Make(FnTag.CORRECTION_TYPE, (byte)4));
                            newDocument.Put(TLVField.Make(FnTag.CORRECTED_FD_NUMBER, Convert.ToUInt32(lastCardDocument.GetTLV(FnTag.FD_NUMBER).Value!)));
                            newDocument.Put(TLVField.Make(FnTag.CORRECTED_FD_DATE, (string)lastCardDocument.GetTLV(FnTag.FN_NUMBER).Value!));
                            break;
                        case 4:
                            newDocument.Put(TLVField.Make(FnTag.CORRECTION_TYPE, (byte)3));
                            newDocument.Remove(FnTag.CORRECTED_FD_NUMBER);
                            newDocument.Remove(FnTag.CORRECTED_FD_DATE);
                            break;
                    }

                    foreach (IBinaryField field in lastCardDocument.Fields)
                    {
                        memoryDocument.Put(field);
                    }

                    ProcessDocumentOnCard(smartCard, newDocument, null!, out bool hasTransmitFlag);

                    FinishDocumentProcessing(zeroDocument.Queue);
                    zeroDocument.Queue.Add(newDocument);
                }
                else
                {
                    // When the types differ, the card's previous document supplies fields to the
                    // pending record, and a copy overlaid with the last card document's fields is
                    // queued.
                    FnRecord? correctingDocument = GetLastCardDocument(smartCard, 1);
                    if (correctingDocument == null)
                    {
                        Log("No previous document on SAM card, removing zero-document");
                        zeroDocument.Queue.SetZeroDocument(null);
                        return false;
                    }

                    foreach (IBinaryField field in correctingDocument.Fields)
                    {
                        memoryDocument.Put(field);
                    }

                    FnRecord newDocument = FnRecord.Deserialize(memoryDocument.Serialize());
                    foreach (IBinaryField field in lastCardDocument.Fields)
                    {
                        newDocument.Put(field);
                    }

                    FinishDocumentProcessing(zeroDocument.Queue);
                    zeroDocument.Queue.Add(newDocument);
                }
            }
            else
            {
                FinishDocumentProcessing(zeroDocument.Queue);
            }

            return true;
        }

        /// <summary>
        /// Completes a document the card fiscalised when the host-side steps then failed. The last
        /// card document's fields are copied into the zero document, which is finished and sent,
        /// and the card's pending data is cleared, with a failure there only logged. It returns
        /// false when nothing can be recovered.
        /// </summary>
        private bool ProcessLastDocument(SmartCardFacade smartCard, FiscalQueueItem? zeroDocument)
        {
            if (zeroDocument == null)
            {
                ClearDocumentQueue(smartCard);
                return false;
            }

            FnRecord? memoryDocument = zeroDocument.Record;

            FnRecord? lastCardDocument = GetLastCardDocument(smartCard, 0);
            if (lastCardDocument == null)
            {
                Log("No documents on SAM card, removing zero-document");
                zeroDocument.Queue.SetZeroDocument(null);
                return false;
            }

            foreach (IBinaryField field in lastCardDocument.Fields)
            {
                memoryDocument.Put(field);
            }

            FinishDocumentProcessing(zeroDocument.Queue);

            try
            {
                ClearDocumentQueue(smartCard);
            }
            catch (Exception e)
            {
                Log(e);
            }

            return true;
        }

        /// <summary>
        /// Index 0 is the newest document and 1 the one before. Example: with 5 documents, index 1
        /// reads position 5-1-1 = 3. The length comes from command 0x03 with P1 1, then P1 2 parts
        /// are added until that length is reached. A parse failure returns null.
        /// </summary>
        private FnRecord? GetLastCardDocument(SmartCardFacade smartCard, int index)
        {
            ushort documentsCount = Helper.bytesToUShort(SendCardCommand(smartCard, 0x07, 0x00, 0x00, null));
            if (documentsCount < (index + 1))
            {
                return null;
            }

            int messageLength = Helper.bytesToUShort(SendCardCommand(smartCard, 0x03, 0x01, 0x01, Helper.ushortToBytes((ushort)(documentsCount - index - 1))));

            List<byte> messageList = new();
            while (messageList.Count < messageLength)
            {
                byte[] messageBytes = SendCardCommand(smartCard, 0x03, 0x02, 0x01, Helper.ushortToBytes((ushort)(documentsCount - index - 1)));
                messageList.AddRange(messageBytes);
            }

            try
            {
                return FnRecord.Deserialize(messageList.ToArray(), false);
            }
            catch (Exception e)
            {
                Log(e);
                return null;
            }
        }

        /// <summary>
        /// The finished document is handled by the base class first, and only then does the queue
        /// start an asynchronous send.
        /// </summary>
        private void FinishDocumentProcessing(FiscalQueue queue)
        {
            ProcessFinishedDocument(queue.FinishDocumentProcessing());
            queue.SendNowAsync();
        }

        private void RemoveLastDocumentFromCard(SmartCardFacade smartCard)
        {
            SendCardCommand(smartCard, 0x08, 0x00, 0x00, null);
        }

        /// <summary>
        /// Cleanup sends the same 0x09 command through ExecuteCard.
        /// </summary>
        private void ClearDocumentQueue(SmartCardFacade smartCard)
        {
            SendCardCommand(smartCard, 0x09, 0x00, 0x00, null);
        }

        /// <summary>
        /// The disable request carries the card's number and a fresh registration token in the
        /// path, and no access-token header; both 200 and 204 count as success. Both calls need the
        /// card through ExecuteCard.
        /// </summary>
        public override void StartCloseFN()
        {
            try
            {
                using HttpRequestMessage requestMessage = new(HttpMethod.Put, fiscalCore.NetworkConfig.RestUrl + "/service-api/disable/fn/" + GetFmNumber() + "/hash/" + MakeRegistrationToken());
                requestMessage.Content = new ByteArrayContent(Array.Empty<byte>());

                using HttpResponseMessage httpResponse = httpClient.Send(requestMessage);

                if (httpResponse.StatusCode != HttpStatusCode.OK && httpResponse.StatusCode != HttpStatusCode.NoContent)
                {
                    throw ProcessException(httpResponse, true);
                }
            }
            catch (Exception e)
            {
                throw ProcessException(e, "/service-api/disable/fn/");
            }
        }

        /// <summary>
        /// The card's reply to command 0x14 with P1 1 is discarded.
        /// </summary>
        public override void FinishCloseFNInternal()
        {
            ExecuteCard(true, true, c =>
            {
                return SendCardCommand(c, 0x14, 0x01, 0x00, null);
            });
        }

        /// <summary>
        /// Reports 0 while no queue exists; the queue methods below dereference the queue directly
        /// and need it started.
        /// </summary>
        public override long GetQueueSize()
        {
            return queue?.Size ?? 0;
        }

        public override string GetSelfTestData()
        {
            return "Документов в очереди\t" + queue!.Size.ToString();
        }

        public override long[] GetQueueDocuments()
        {
            return queue!.GetDocuments();
        }

        public override FnRecord? GetQueueDocument(long id)
        {
            return queue!.GetDocument(id);
        }

        public override void UploadQueueDocument(long id, FnRecord document)
        {
            queue!.UploadDocument(id, document);
        }

        /// <summary>
        /// A non-forced cleanup first tries to send the queue. The queue is then cleared and the
        /// card's pending data removed. Every exception is only written to the console.
        /// </summary>
        public override void Cleanup(bool force)
        {
            try
            {
                if (!force)
                {
                    lock (fmLock)
                    {
                        queue?.SendNow();
                    }
                }

                lock (fmLock)
                {
                    queue?.Clear();
                }

                ExecuteCard(true, true, c =>
                {
                    return SendCardCommand(c, 0x09, 0x00, 0x00, null);
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void StopQueue()
        {
            hasStoppedSending = true;
        }

        /// <summary>
        /// Returns true when the document needs no more sending: it was accepted, it was already
        /// sent (code 6), or it has no FN number. Unsigned documents, meaning a null or all-zero
        /// signature, are signed on a deserialised copy that replaces the queue item's record. Code
        /// 5 resets the signature and returns false, so the next attempt signs again.
        /// </summary>
        public bool SendToServer(FiscalQueueItem queueItem)
        {
            lock (networkLock)
            {
                try
                {
                    if (tcpClient == null || hasStoppedSending)
                    {
                        return false;
                    }

                    using MemoryStream ms = new();
                    using MemoryStream header = new();

                    FnRecord? album = queueItem.Record;
                    TLVField? fiscalNumberField = album.GetTLV(FnTag.FN_NUMBER);

                    if (fiscalNumberField == null)
                    {
                        Log("Document has no FN_SERIAL_NUMBER, skipping.");
                        return true;
                    }

                    object documentNumber = album.GetTLV(FnTag.FD_NUMBER).Value!;
                    Log($"Sending document {documentNumber} to {fiscalCore.NetworkConfig.OfdAddress}:{fiscalCore.NetworkConfig.OfdPort}.");

                    // SignDocument takes fmLock while networkLock is held, so this path waits for
                    // any card operation in progress.
                    if (album.Signature == null || album.Signature.All(b => b.Equals((byte)0x00)))
                    {
                        album = FnRecord.Deserialize(album.Serialize(true, true), true);
                        SignDocument(album);
                        queueItem.Record = album;
                    }

                    byte[] body = album.Serialize();
                    // The hex dump is written at most once per queue item, and only when
                    // logTransportData is on.
                    if (!queueItem.Logged && logTransportData)
                    {
                        queueItem.Logged = true;
                        Log($"Document {documentNumber} data: {Helper.byteArrayToHexString(body, true)}.");
                    }

                    // Inner frame: body length, CRC, 5A, type, 01, 00, body. The CRC is computed
                    // without itself and inserted after the first two bytes. Example: a 100-byte
                    // body gives 106 bytes for the CRC and a 108-byte frame.
                    header.Write(Helper.ushortToBytes((ushort)body.Length));
                    header.WriteByte(0x5A);
                    header.WriteByte((byte)album.Type);
                    header.WriteByte(0x01);
                    header.WriteByte(0x00);
                    header.Write(body);

                    byte[] sendDataPart = header.ToArray();

                    byte[] crc = Helper.ushortToBytes(CRC16CCITT.Calc(sendDataPart));
                    byte[] sendDataCRC = new byte[sendDataPart.Length + 2];
                    Buffer.BlockCopy(sendDataPart, 0, sendDataCRC, 0, 2);
                    Buffer.BlockCopy(crc, 0, sendDataCRC, 2, 2);
                    Buffer.BlockCopy(sendDataPart, 2, sendDataCRC, 00004, sendDataPart.Length - 2);

                    // Outer frame: signature, 0x472C, version, FN number data, inner length, two
                    // zero bytes, inner frame. Its CRC is inserted at offset 28, which is 12 fixed
                    // bytes plus 16, so the split lands after the zero bytes only when the FN
                    // number data is 16 bytes long.
                    byte[] signature = Helper.uintToBytesLE(PACKET_SIGNATURE);
                    ms.Write(signature);
                    ms.Write(Helper.ushortToBytesLE(0x472C));
                    ushort version = 0x0100;
                    // Any FFD above 100 selects version 0x0200; 100 and below keep 0x0100.
                    if (FFDVersion > 100)
                    {
                        version = 0x0200;
                    }
                    ms.Write(Helper.ushortToBytesLE(version));
                    ms.Write(album.GetTLV(FnTag.FN_NUMBER).Data);
                    ms.Write(Helper.ushortToBytes((ushort)sendDataCRC.Length));
                    ms.Write(new byte[] { 0x00, 0x00 });
                    ms.Write(sendDataCRC);

                    sendDataPart = ms.ToArray();

                    crc = Helper.ushortToBytes(CRC16CCITT.Calc(sendDataPart));
                    sendDataCRC = new byte[sendDataPart.Length + 2];
                    Buffer.BlockCopy(sendDataPart, 0, sendDataCRC, 0, 28);
                    Buffer.BlockCopy(crc, 0, sendDataCRC, 28, 2);
                    Buffer.BlockCopy(sendDataPart, 28, sendDataCRC, 30, sendDataPart.Length - 28);

                    byte[] response;

                    response = tcpClient.Send(sendDataCRC);
                    if (!Helper.byteArrayToHexString(Helper.subArray(response, 0, 4), true).Equals(Helper.byteArrayToHexString(signature, true)))
                    {
                        throw new IOException("Incorrect signature");
                    }

                    // The reply's body length is read at offset 30 and the body is copied from
                    // offset 38, so a reply shorter than that throws and the send counts as
                    // failed.
                    byte[] responseBody = new byte[Helper.bytesToUShort(response, 30)];
                    Buffer.BlockCopy(response, 38, responseBody, 0, responseBody.Length);

                    FnRecord respAlbum = FnRecord.Deserialize(responseBody, true);
                    byte code = (byte)respAlbum.GetTLV(FnTag.OFD_RESPONSE_CODE).Value!;
                    string? ofdErrorMessage = respAlbum.GetTLV(FnTag.ERROR_MESSAGE)?.Value?.ToString();
                    if (!string.IsNullOrEmpty(ofdErrorMessage))
                    {
                        Log(ofdErrorMessage);
                    }
                    else
                    {
                        Log("code: " + code);
                    }

                    switch (code)
                    {
                        case 0: // FINE
                        case 6: // Документ с указанным сочетанием заводского номера ФН и номера ФД уже был передан
                            return true;
                        case 5: // Документ с данным сочетанием заводского номера ФН и значения реквизита--реквизит подписи чека не уникален
                            album.ResetSignature();
                            queueItem.Record = album;
                            return false;
                        default:
                            return false;
                    }
                }
                catch (Exception e)
                {
                    // Every exception, including a signature mismatch or a missing response code,
                    // is logged and reported as a failed send, so the queue keeps the item.
                    LogError(e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The queue is taken out under fmLock and stopped after it, as its thread can wait for
        /// fmLock while it signs a document. The TCP client is released under its own lock, so a
        /// send in progress finishes before the client is disposed.
        /// </summary>
        public override void StopInternal()
        {
            FiscalQueue? stoppedQueue = null;
            lock (fmLock)
            {
                if (queueStarted)
                {
                    stoppedQueue = queue;
                    queue = null;
                    queueStarted = false;
                }
            }
            stoppedQueue?.Dispose();

            lock (networkLock)
            {
                tcpClient?.Dispose();
                tcpClient = null;
            }
        }
    }
}
