/*
 * Supplies the current time from an NTP server instead of the system clock. After each successful
 * query it stores the server's time together with Environment.TickCount, and later returns that
 * time plus the ticks elapsed since. GetInstance hands out one shared, reference-counted instance,
 * whose background thread re-queries at intervals derived from the server's poll value and retries
 * every few seconds until the first success. Now refuses to answer before any sync, or when the
 * last sync is more than DAYS_TO_INVALID_DATETIME days old. Repeated failures raise the tray's
 * invalid-date flag through ErrorCounters.
 */
using System;
using System.Threading;
using Commons.Utils;
using FiscalCore.RPC.Handlers.Internal;
using GuerrillaNtp;

namespace FiscalCore.Utils.DateTimeProviders
{
    public class InternetDateTimeProvider : IDateTimeProvider
    {
        private const double DAYS_TO_INVALID_DATETIME = 2;

        private static readonly object initLock = new object();
        private static InternetDateTimeProvider instance;
        private readonly ILogger logger;
        private readonly string ntpAddress;
        private readonly object syncLock = new object();
        private readonly object timeLock = new object();

        private DateTime? baseTime;
        private NtpClient ntpClient;
        private int baseOffset;
        private string oldError;
        private int? pollInterval;
        /// <summary>
        /// Starts at 1 for the GetInstance call that created the instance; each later GetInstance
        /// adds one, and each Dispose removes one.
        /// </summary>
        private int refCount = 1;
        private bool isDisposed;
        private int errorCounters;

        private InternetDateTimeProvider(ILogger logger, string ntpAddress)
        {
            this.logger = logger;
            this.ntpAddress = ntpAddress;

            ntpClient = string.IsNullOrEmpty(ntpAddress) ? new NtpClient() : new NtpClient(ntpAddress);
            // The sync thread runs until isDisposed is set, checking it every half second while it
            // waits.
            new Thread(TimeSyncProc) { Name = "Internet time sync" }.Start();
        }

        private void TimeSyncProc()
        {
            // Stays true until this thread's first successful sync. While it is true and baseTime
            // is null, the retry wait shrinks to 10 half-second sleeps, which is 5 seconds.
            var lLittleBit = true;

            try
            {
                while (!isDisposed)
                {
                    try
                    {
                        if (SyncNow())
                        {
                            lLittleBit = false;

                            // The loop below sleeps half a second per count, so this is a count of
                            // half-seconds. 2^poll * 2 half-seconds equals 2^poll seconds, clamped
                            // to 28800..86400 counts, that is 4 to 12 hours. For example, poll 10
                            // gives 2048, which is raised to 28800 (4 h); poll 17 gives 262144,
                            // which is lowered to 86400 (12 h).
                            var interval = Math.Max(
                                Math.Min(pollInterval == null ? 8 * 60 * 60 : Math.Pow(2, pollInterval.Value) * 2,
                                    24 * 60 * 60), 8 * 60 * 60);

                            // Ждём следующего раза
                            for (var i = 0; i < interval; i++)
                            {
                                Thread.Sleep(500);

                                if (isDisposed)
                                    break;
                            }
                        }
                    }
                    catch (Exception t)
                    {
                        ErrorCounters++;

                        var msg = t.ToString();

                        // An exception is logged only when its text differs from the previous one,
                        // so a failure that keeps repeating is logged once.
                        if (!string.Equals(msg, oldError))
                        {
                            oldError = msg;
                            logger.Log(t);
                        }
                    }
                    finally
                    {
                        // This extra wait follows every pass, success included: 1200 half-seconds
                        // (10 minutes) normally, or 5 seconds while no time has been obtained yet.
                        var waitCount = 10 * 60 * 2;

                        if (lLittleBit && baseTime == null)
                            waitCount = 10;

                        for (var i = 0; i < waitCount; i++)
                        {
                            Thread.Sleep(500);

                            if (isDisposed)
                                break;
                        }
                    }
                }
            }
            catch (Exception t)
            {
                logger.Log(t);
            }
        }

        private bool SyncNow()
        {
            lock (syncLock)
            {
                var clock = ntpClient.Query();
                // The poll value is taken from every answer, synchronized or not, and TimeSyncProc
                // uses it for its next interval.
                pollInterval = clock.Response.PollInterval;

                if (clock.Synchronized)
                {
                    // The base is stored as local time, so Now also returns local time.
                    ResetTime(ntpClient.Last.Now.LocalDateTime);
                    return true;
                }

                ErrorCounters++;
                return false;
            }
        }

        /// <summary>
        /// Setting a value above 1 raises the tray's invalid-date flag when no time has been
        /// obtained yet, or when the last sync is at most DAYS_TO_INVALID_DATETIME days old. The
        /// elapsed time is computed from TickCount the same way Now computes it.
        /// </summary>
        public int ErrorCounters
        {
            get => errorCounters;
            set
            {
                errorCounters = value;

                if (errorCounters > 1 && (baseTime == null || baseTime.Value.AddMilliseconds(Environment.TickCount - baseOffset).Subtract(baseTime.Value).TotalDays <= DAYS_TO_INVALID_DATETIME))
                {
                    TrayHandler.SetInvalidDateTime(true);
                }
            }
        }

        /// <summary>
        /// Zeroes the error count, clears the tray flag and pairs now with the current TickCount.
        /// Now counts forward from this pair.
        /// </summary>
        public void ResetTime(DateTime now)
        {
            lock (timeLock)
            {
                ErrorCounters = 0;
                TrayHandler.SetInvalidDateTime(false);

                logger.Log("Точное время выставлено в " + Helper.dateToString(now));

                baseTime = now;
                baseOffset = Environment.TickCount;
            }
        }

        public DateTime Now
        {
            get
            {
                lock (timeLock)
                {
                    if (baseTime == null)
                    {
                        TrayHandler.SetInvalidDateTime(true);
                        throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Сервис не может синхронизироваться с сервером точного времени, проверьте соединение с интернетом");
                    }
                    else
                    {
                        // The ticks elapsed since the last sync are added to its time. For
                        // example, a sync at 10:00 with TickCount 5,000,000 and a TickCount of
                        // 5,600,000 now give 10:10.
                        var now = baseTime.Value.AddMilliseconds(Environment.TickCount - baseOffset);

                        if (now.Subtract(baseTime.Value).TotalDays > DAYS_TO_INVALID_DATETIME)
                        {
                            TrayHandler.SetInvalidDateTime(true);
                            throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Последняя синхронизация точного времени была более 48 часов назад, проверьте соединение с интернетом");
                        }

                        return now;
                    }
                }
            }
        }

        /// <summary>
        /// Forces an immediate query on the caller's thread. The query shares syncLock with the
        /// background thread, so the two never query at once. The returned service is the
        /// configured address, which is empty or null when the default NTP client was used.
        /// </summary>
        public void SynchronizeTime(out DateTime dateTime, out string service)
        {
            try
            {
                var succ = SyncNow();
                if (!succ)
                    throw new Exception("Невозможно синхронизировать время через интернет, сервер точного времени вернул невалидные данные");

                dateTime = Now;
                service = ntpAddress;
            }
            catch (Exception t)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ServerError, t.Message);
            }
        }

        /// <summary>
        /// Only the last holder stops the sync thread and clears the shared instance, so a later
        /// GetInstance creates a new one.
        /// </summary>
        public void Dispose()
        {
            lock (initLock)
            {
                this.refCount--;

                if (this.refCount <= 0)
                {
                    this.isDisposed = true;
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Returns the running instance to every later caller, whatever ntpAddress they pass, and
        /// adds a reference that their Dispose must release.
        /// </summary>
        public static InternetDateTimeProvider GetInstance(ILogger logger, string ntpAddress)
        {
            lock (initLock)
            {
                if (instance != null)
                {
                    logger.Log("Internet time sync", "Попытка запустить синхронизацию времени на " + ntpAddress + " отклонена, синхронизация уже запущена в другом ядре");
                    instance.refCount++;
                }
                else
                {
                    instance = new InternetDateTimeProvider(logger, ntpAddress);
                }

                return instance;
            }
        }

        public static InternetDateTimeProvider GetCurrentInstance()
        {
            lock (initLock)
                return instance;
        }
    }
}
