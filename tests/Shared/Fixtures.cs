global using static Tests.Fixtures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// What the test fixtures of every test project share (linked into each): the checkout, free
    /// loopback ports, and the files they write and copy.
    /// </summary>
    internal static class Fixtures
    {
        private static readonly HashSet<int> givenPorts = new HashSet<int>();

        /// <summary>The checkout's root: the folder holding Fiscal.sln, found upwards from the test binaries.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(Fixtures).Assembly.Location));
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Fiscal.sln")))
                    dir = dir.Parent;
                return dir?.FullName ?? throw new DirectoryNotFoundException("Fiscal.sln");
            }
        }

        /// <summary>A free loopback port not handed out before: a released port may come back at the next pick.</summary>
        public static int FreePort()
        {
            lock (givenPorts)
            {
                while (true)
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    if (givenPorts.Add(port))
                        return port;
                }
            }
        }

        public static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                    client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Waits up to ten seconds for something to listen on the port.</summary>
        public static void WaitListening(int port)
        {
            for (int i = 0; !Listening(port); i++)
            {
                if (i == 100)
                    throw new TimeoutException("nothing listens on " + port);
                Thread.Sleep(100);
            }
        }

        public static void Write(string file, JToken content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content.ToString());
        }

        /// <summary>Ends a process the fixture started: killed if it still runs.</summary>
        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(10000);
            }
            process.Dispose();
        }

        /// <summary>Deletes a fixture's temporary folder; one a process still holds stays.</summary>
        public static void DeleteFolder(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Copies the folder with its subfolders.</summary>
        public static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(source))
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }
}
