using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Brirotia
{
    // Lo que el instalador pregunta al PC.
    static class Sys
    {
        static string SkDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SKlauncher"); }
        }

        // Donde lo deja su instalador; null si no esta.
        public static string SkExe
        {
            get { string exe = Path.Combine(SkDir, "SKlauncher.exe"); return File.Exists(exe) ? exe : null; }
        }

        // Lo que deja un SKLauncher desinstalado: sus datos (cuentas y ajustes) y su carpeta sin el exe.
        public static List<string> SkLeftovers()
        {
            List<string> found = new List<string>();
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "sklauncher");
            foreach (string d in new[] { data, SkDir })
                if (Directory.Exists(d)) found.Add(d);
            return found;
        }

        public static Process[] SkProcesses() { return Process.GetProcessesByName("SKlauncher"); }

        [StructLayout(LayoutKind.Sequential)]
        class MemoryStatus
        {
            /// <summary>
            /// 64 is the byte size of the struct: two uints and seven ulongs. The API reads it from
            /// Length.
            /// </summary>
            public uint Length = 64, Load;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended;
        }

        [DllImport("kernel32.dll")]
        static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus m);

        // GB de RAM del PC; 0 si no se puede saber.
        public static int RamGb()
        {
            try
            {
                MemoryStatus m = new MemoryStatus();
                // Rounded to whole GiB, so 15.9 GiB reports 16.
                return GlobalMemoryStatusEx(m) ? (int)Math.Round(m.TotalPhys / 1073741824.0) : 0;
            }
            catch { return 0; }
        }
    }
}
