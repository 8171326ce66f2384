using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrinterTests
{
    /// <summary>
    /// A printer stand-in from its build output (stubs/hosts/&lt;name&gt;), with its journal, and the
    /// pseudo-terminal pair (socat) of a serial line; disposing stops every process it started.
    /// </summary>
    public sealed class Printer : IDisposable
    {
        private readonly List<Process> processes = new List<Process>();

        public Printer(string temp)
        {
            Journal = Path.Combine(temp, Guid.NewGuid().ToString("N") + ".jsonl");
            Device = Journal + ".dev";
            Line = Journal + ".line";
        }

        public string Journal { get; }
        /// <summary>The stand-in's end of the serial line.</summary>
        public string Device { get; }
        /// <summary>The service's end of the serial line.</summary>
        public string Line { get; }

        public Printer SerialLine()
        {
            Start("socat", new[] { "pty,raw,echo=0,link=" + Device, "pty,raw,echo=0,link=" + Line });
            Until(() => File.Exists(Device) && File.Exists(Line));
            return this;
        }

        public Printer Host(string name, params string[] args)
        {
            string dll = Path.Combine(Root, "stubs", "hosts", name, "bin", "Debug", "net10.0", name + ".dll");
            // Each stand-in reports on stderr once its port or serial line is open.
            var ready = new ManualResetEventSlim();
            Start("dotnet", new[] { dll, "--journal", Journal }.Concat(args).ToArray(), () => ready.Set());
            Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), name + " did not start");
            return this;
        }

        public List<JObject> Entries(string type = null) => File.Exists(Journal)
            ? File.ReadAllLines(Journal).Select(JObject.Parse).Where(e => type == null || (string)e["type"] == type).ToList()
            : new List<JObject>();

        public List<string> Texts() => Entries("text").Select(e => (string)e["text"]).ToList();

        private void Start(string file, string[] args, Action started = null)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => started?.Invoke();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        public static void Until(Func<bool> condition, int seconds = 20)
        {
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("condition not met in " + seconds + " s");
            }
        }

        private const int CLONE_NEWNS = 0x20000;
        private const ulong MS_BIND = 4096, MS_REC = 16384, MS_PRIVATE = 1 << 18;

        [DllImport("libc", SetLastError = true)]
        private static extern int unshare(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int mount(string source, string target, string type, ulong flags, IntPtr data);

        /// <summary>
        /// ShtrikhMPrinter takes only port names that SerialPort.GetPortNames reports. The action
        /// runs on a thread of its own in a private mount namespace (root needed) where
        /// /sys/class/tty lists ttyS0 and /dev/ttyS0 is the service's end of the serial line; the
        /// mounts end with the thread.
        /// </summary>
        public void OnTtyS0(Action action)
        {
            string pty = new FileInfo(Line).ResolveLinkTarget(true).FullName;
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Check(unshare(CLONE_NEWNS), "unshare(CLONE_NEWNS)");
                    Check(mount(null, "/", null, MS_REC | MS_PRIVATE, IntPtr.Zero), "mount --make-rprivate /");
                    Check(mount("none", "/sys/class/tty", "tmpfs", 0, IntPtr.Zero), "mount tmpfs /sys/class/tty");
                    Directory.CreateDirectory("/sys/class/tty/ttyS0/device");
                    File.WriteAllText("/sys/class/tty/ttyS0/device/id", "");
                    Check(mount(pty, "/dev/ttyS0", null, MS_BIND, IntPtr.Zero), "mount --bind " + pty + " /dev/ttyS0");
                    action();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            thread.Start();
            thread.Join();
            error?.Throw();
        }

        private static void Check(int result, string what)
        {
            if (result != 0)
                throw new InvalidOperationException(what + " failed, errno " + Marshal.GetLastWin32Error());
        }

        public void Dispose()
        {
            foreach (var process in processes)
                Stop(process);
        }
    }
}
