// Stand-ins for the servers that the fiscal service's background jobs talk to and that these machines
// can't reach. Not the product: small working replacements on this machine, one listener on 127.0.0.1
// for each server named on the command line (the others stay off).
//
//   Services [--data <folder>]
//            [--backup <port>]                              backup server (Backup.cs)
//            [--receipts <port>] [--receipts-refuse <n>]    receipt upload (ReceiptUpload.cs)
//            [--sender <port>]                              e-mail/SMS sender service (Sender.cs)
//            [--ntp <port>] [--ntp-offset <seconds>]        SNTP server, UDP (NtpServer.cs)
//            [--updates <port>] [--updates-folder <folder>] update server (UpdateServer.cs)
//
// Uploads are kept under <data> (default ./data): <data>/backup, <data>/receipts, <data>/sent.
// The service reaches them through settings that point here (the code's constants stay the defaults):
//   backup     global preference (data/settings/settings.json) "backupServer": "http://127.0.0.1:<port>/backup/", "backupPassword": "<password>" (no default)
//   receipts   module or engine preference "receiptUploadServer": "http://127.0.0.1:<port>/BackSLK/hs/Sales/Put/{TIN}/{FmNumber}/{RegNumber}"
//              (with "receiptUploadEnabled": true), "internalReceiptUploadServer": "http://127.0.0.1:<port>/v1/receipts"
//   sender     engine preference (data/settings/FiscalCorePreferences_<Mode>/settings.json) "senderServer": "http://127.0.0.1:<port>"
//   ntp        engine preference coreSettings (its own file, FiscalCorePreferences_<Mode>/coreSettings.json)
//              {"useInternetTime": true, "internetTimeServer": "127.0.0.1"} (port 123)
//   updates    global preference "updateServer": "http://127.0.0.1:<port>/" (the service checks on its own with "automaticUpdates": true)
using System.Globalization;

namespace Services
{
    public static class Program
    {
        private const string USAGE = "usage: Services [--data <folder>] [--backup <port>] [--receipts <port>] [--receipts-refuse <n>] "
                                     + "[--sender <port>] [--ntp <port>] [--ntp-offset <seconds>] [--updates <port>] [--updates-folder <folder>]";

        public static int Main(string[] args)
        {
            string dataFolder = Path.GetFullPath("data");
            string updatesFolder = null;
            int? backupPort = null, receiptsPort = null, senderPort = null, ntpPort = null, updatesPort = null;
            int refuse = 0;
            double ntpOffset = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null)
                {
                    Console.Error.WriteLine(USAGE);
                    return 2;
                }
                switch (args[i])
                {
                    case "--data": dataFolder = Path.GetFullPath(value); break;
                    case "--backup": backupPort = ParsePort(value); break;
                    case "--receipts": receiptsPort = ParsePort(value); break;
                    case "--receipts-refuse": refuse = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--sender": senderPort = ParsePort(value); break;
                    case "--ntp": ntpPort = ParsePort(value); break;
                    case "--ntp-offset": ntpOffset = double.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--updates": updatesPort = ParsePort(value); break;
                    case "--updates-folder": updatesFolder = Path.GetFullPath(value); break;
                    default:
                        Console.Error.WriteLine(USAGE);
                        return 2;
                }
                i++;
            }
            if (backupPort == null && receiptsPort == null && senderPort == null && ntpPort == null && updatesPort == null)
            {
                Console.Error.WriteLine("no server asked for\n" + USAGE);
                return 2;
            }
            if (updatesPort != null && updatesFolder == null)
            {
                Console.Error.WriteLine("--updates needs --updates-folder");
                return 2;
            }

            var hosts = new List<IDisposable>();
            if (backupPort != null)
                hosts.Add(new HttpHost("backup", backupPort.Value, new Backup(Path.Combine(dataFolder, "backup")).Handle));
            if (receiptsPort != null)
                hosts.Add(new HttpHost("receipts", receiptsPort.Value, new ReceiptUpload(Path.Combine(dataFolder, "receipts"), refuse).Handle));
            if (senderPort != null)
                hosts.Add(new HttpHost("sender", senderPort.Value, new Sender(Path.Combine(dataFolder, "sent")).Handle));
            if (updatesPort != null)
                hosts.Add(new HttpHost("updates", updatesPort.Value, new UpdateServer(updatesFolder).Handle));
            if (ntpPort != null)
                hosts.Add(new NtpServer(ntpPort.Value, TimeSpan.FromSeconds(ntpOffset)));
            Console.WriteLine($"Services ready (data {dataFolder})");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            foreach (var host in hosts)
                host.Dispose();
            return 0;
        }

        private static int ParsePort(string value)
        {
            return int.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
