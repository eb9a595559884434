/*
 * Gives each test its own temporary root and points the user folders into it through XDG
 * variables. Mc, Instance and SkDir match where Installer and Sys look. Serve starts a local HTTP
 * server and points BRIROTIA_MIRROR at it, and Dispose closes the server, kills launcher processes
 * and deletes the root. Tests run one at a time because these variables are shared by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Las pruebas cambian variables de entorno y carpetas compartidas: una a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brirotia.Tests
{
    // Las carpetas de usuario en una carpeta temporal: Mono toma ApplicationData de XDG_CONFIG_HOME
    // y LocalApplicationData de XDG_DATA_HOME.
    public class Scratch : IDisposable
    {
        /// <summary>
        /// The Guid makes the root unique for each instance.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brirotia-" + Guid.NewGuid().ToString("N"));
        public string Mc { get { return Path.Combine(Root, "config", ".minecraft"); } }
        public string Instance { get { return Path.Combine(Mc, "instances", Pack.InstanceId); } }
        public string SkDir { get { return Path.Combine(Root, "data", "Programs", "SKlauncher"); } }
        HttpListener server;

        public Scratch()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            // Clearing the variable stops a mirror set by an earlier test's Serve from reaching
            // this test.
            Environment.SetEnvironmentVariable("BRIROTIA_MIRROR", null);
        }

        // El sustituto de SKLauncher, donde Sys.SkExe lo busca.
        public string PlaceSk()
        {
            Directory.CreateDirectory(SkDir);
            string exe = Path.Combine(SkDir, "SKlauncher.exe");
            // The stub is copied from a path five levels above the test binaries' folder.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SKlauncher.exe"), exe);
            return exe;
        }

        // Escribe un archivo bajo .minecraft.
        public string Write(string rel, string text)
        {
            // GetFullPath resolves .., so tests can write next to .minecraft; for example,
            // ../sklauncher becomes Root/config/sklauncher.
            string path = Path.GetFullPath(Path.Combine(Mc, rel));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string rel) { return File.ReadAllText(Path.Combine(Instance, rel)); }

        // Sirve files en 127.0.0.1 y apunta BRIROTIA_MIRROR alli; lo que no esta da 404. Devuelve lo pedido.
        public List<string> Serve(Dictionary<string, byte[]> files)
        {
            // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind
            // the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            List<string> asked = new List<string>();
            new Thread(() =>
            {
                HttpListenerContext c;
                while ((c = Next()) != null)
                {
                    // The request path is unescaped and its leading slash dropped, which gives the
                    // bare file name that Source appends to the mirror.
                    string name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring(1));
                    byte[] data;
                    // The lock is needed because the server thread adds names while the test
                    // thread reads the list.
                    lock (asked) asked.Add(name);
                    if (files.TryGetValue(name, out data)) c.Response.OutputStream.Write(data, 0, data.Length);
                    else c.Response.StatusCode = 404;
                    // Close sends the response; a found file keeps the default 200 status.
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("BRIROTIA_MIRROR", url);
            return asked;
        }

        HttpListenerContext Next()
        {
            // GetContext throws once Dispose closes the server, and returning null ends the loop
            // and the thread.
            try { return server.GetContext(); }
            catch { return null; }
        }

        public void Dispose()
        {
            if (server != null) server.Close();
            // Kills launcher processes started during the test, ignoring any that have already
            // exited.
            foreach (Process p in Sys.SkProcesses()) { try { p.Kill(); } catch { } }
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }
}
