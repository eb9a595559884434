/*
 * Installs the modpack into an instance folder under the roaming .minecraft folder. It copies the
 * embedded resources for the chosen variant, writes options.txt and servers.dat (kept if they
 * already exist during an update), and adds a launcher profile. It can also download shader files
 * checked by SHA-1, and it writes the JSON marker last, which DetectExisting later reads. Every
 * download goes through Source, so an environment variable can redirect it to a mirror.
 * InstallSkLauncher downloads the launcher setup, checks its SHA-512, runs it silently and then
 * confirms the exe exists. Errors meant for the user are raised as InstallException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Brirotia
{
    // Una instalacion que ya esta en el PC.
    class Existing
    {
        /// <summary>
        /// These fields are filled by deserialising the marker JSON; its Version key has no
        /// matching property here and is ignored.
        /// </summary>
        public bool Lite, Shaders;
    }

    class InstallResult
    {
        public bool Lite, Shaders;
        public string ShaderError;   // null, o por que no se han instalado los shaders
    }

    // Su mensaje se le ensena al usuario tal cual.
    class InstallException : Exception
    {
        public InstallException(string message) : base(message) { }
    }

    class Installer
    {
        public bool Lite, Shaders, Update, Clean;
        /// <summary>
        /// The empty default delegate lets Run call Report without a null check. It receives a
        /// percentage from 0 to 100 and a status message.
        /// </summary>
        public Action<int, string> Report = delegate { };

        // La carpeta de juego de SKLauncher y, dentro, la de la instancia.
        static string McDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft"); }
        }
        static string InstanceDir { get { return Path.Combine(McDir, "instances", Pack.InstanceId); } }
        /// <summary>
        /// The marker sits inside the instance folder, so running with Clean deletes it together
        /// with everything else.
        /// </summary>
        static string Marker { get { return Path.Combine(InstanceDir, Pack.InstanceId + ".json"); } }

        public static Existing DetectExisting()
        {
            // Returns null when there is no marker, meaning nothing is installed.
            if (!File.Exists(Marker)) return null;
            return new JavaScriptSerializer().Deserialize<Existing>(File.ReadAllText(Marker));
        }

        public static void WipeSkLeftovers(List<string> leftovers)
        {
            // Each folder is deleted recursively. The first failure stops the loop with a message
            // naming that folder, and any folders before it are already gone.
            foreach (string d in leftovers)
            {
                try { Directory.Delete(d, true); }
                catch (Exception ex)
                {
                    throw new InstallException("No he podido borrar los restos de SKLauncher en:\n" + d + "\n\n" + ex.Message +
                        "\n\nCierra SKLauncher y vuelve a abrir el instalador.");
                }
            }
        }

        public InstallResult Run()
        {
            string dir = InstanceDir;
            Report(0, "Preparando la carpeta del modpack...");
            // Clean removes the whole instance, including worlds and player files. Otherwise only
            // mods is emptied, so after the copy it holds exactly the pack's mods.
            if (Clean && Directory.Exists(dir)) Directory.Delete(dir, true);
            string mods = Path.Combine(dir, "mods");
            if (Directory.Exists(mods)) Directory.Delete(mods, true);   // fuera los mods que ya no estan en el pack

            Report(10, "Copiando los mods y la configuración...");
            Assembly asm = Assembly.GetExecutingAssembly();
            // Only resources whose name starts with pack/Lite/ or pack/Normal/ are copied.
            // Backslashes are turned into slashes first so that both separators match.
            string prefix = "pack/" + (Lite ? "Lite" : "Normal") + "/";
            foreach (string name in asm.GetManifestResourceNames())
            {
                string rel = name.Replace('\\', '/');
                if (!rel.StartsWith(prefix)) continue;
                // The rest of the resource name becomes the relative path, so
                // pack/Normal/config/a.toml ends up at dir/config/a.toml.
                string dest = Path.Combine(dir, rel.Substring(prefix.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // File.Create overwrites existing files, so shipped files replace the player's
                // copies even during an update.
                using (Stream s = asm.GetManifestResourceStream(name))
                using (FileStream f = File.Create(dest))
                    s.CopyTo(f);
            }

            // Al actualizar se conservan las opciones y los servidores del jugador.
            Report(50, "Ajustando las opciones del juego...");
            // Lite also caps the render distance at 8 and the frame rate at 60. The tests expect
            // this file to start with version:3955.
            WriteMissing(Path.Combine(dir, "options.txt"), Encoding.ASCII.GetBytes(
                "version:" + Pack.DataVersion + "\n" + (Lite ? "renderDistance:8\nmaxFps:60\n" : "")));
            Report(55, "Añadiendo el «" + Pack.ServerName + "» a Multijugador...");
            WriteMissing(Path.Combine(dir, "servers.dat"), ServersDat());

            Report(60, "Creando la instancia en SKLauncher...");
            WriteProfile(dir);

            // The result reports the Shaders option that was requested; a failed download shows up
            // only in ShaderError.
            InstallResult res = new InstallResult { Lite = Lite, Shaders = Shaders };
            if (Shaders)
            {
                Report(65, "Descargando los shaders (Iris y Complementary Reimagined)...");
                try
                {
                    // mods was emptied above, so this file is downloaded on every run. The shader
                    // pack in shaderpacks survives unless Clean is set, so its hash check can skip
                    // it.
                    Fetch(Pack.IrisUrl, Path.Combine(mods, Pack.IrisFile), Pack.IrisSha1);
                    Fetch(Pack.ShaderUrl, Path.Combine(dir, "shaderpacks", Pack.ShaderFile), Pack.ShaderSha1);
                    // During an update no iris.properties is written at all, so an existing one
                    // stays as it is.
                    if (!Update)
                    {
                        Directory.CreateDirectory(Path.Combine(dir, "config"));
                        File.WriteAllText(Path.Combine(dir, "config", "iris.properties"),
                            "enableShaders=true\nshaderPack=" + Pack.ShaderFile + "\n");
                    }
                }
                catch (Exception ex) { res.ShaderError = ex.Message; }
            }

            Report(95, "Terminando...");
            // The marker is written last, so a run that throws earlier writes no new marker. It
            // records Shaders as requested, even if the download failed.
            File.WriteAllText(Marker, new JavaScriptSerializer().Serialize(
                new { Version = Pack.PackVersion, Lite = Lite, Shaders = Shaders }));
            Report(100, "¡Hecho!");
            return res;
        }

        void WriteMissing(string path, byte[] data)
        {
            // On a fresh install or with Clean the file is always written; during an update it is
            // written only if it is missing.
            if (!Update || !File.Exists(path)) File.WriteAllBytes(path, data);
        }

        // Lista de servidores de Minecraft: NBT sin comprimir con un solo servidor.
        static byte[] ServersDat()
        {
            // The layout is an unnamed root compound (10), then list 9 named servers with element
            // type 10 and a big-endian count of 1, then string tags (8) for name and ip. The first
            // 0 ends the server compound and the last 0 ends the root.
            MemoryStream m = new MemoryStream();
            m.WriteByte(10); NbtString(m, "");
            m.WriteByte(9); NbtString(m, "servers"); m.WriteByte(10); m.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
            m.WriteByte(8); NbtString(m, "name"); NbtString(m, Pack.ServerName);
            m.WriteByte(8); NbtString(m, "ip"); NbtString(m, Pack.ServerIp);
            m.WriteByte(0);
            m.WriteByte(0);
            return m.ToArray();
        }

        /// <summary>
        /// An NBT string is the UTF-8 byte length as two big-endian bytes, followed by the bytes
        /// themselves, so ip becomes 00 02 69 70.
        /// </summary>
        static void NbtString(Stream s, string v)
        {
            byte[] b = Encoding.UTF8.GetBytes(v);
            s.WriteByte((byte)(b.Length >> 8));
            s.WriteByte((byte)b.Length);
            s.Write(b, 0, b.Length);
        }

        // El perfil que lista SKLauncher; los demas perfiles y claves del archivo se quedan.
        void WriteProfile(string dir)
        {
            string file = Path.Combine(McDir, "launcher_profiles.json");
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The file is parsed into plain dictionaries so that unknown keys are written back
            // unchanged. A missing file starts out empty.
            Dictionary<string, object> root = File.Exists(file)
                ? js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
            if (!root.ContainsKey("profiles")) root["profiles"] = new Dictionary<string, object>();
            ((Dictionary<string, object>)root["profiles"])[Pack.InstanceId] = new Dictionary<string, object>
            {
                { "name", Lite ? "Comfy Modpack Lite" : "Comfy Modpack" },
                { "type", "custom" },
                { "lastVersionId", Pack.VersionId },
                { "gameDir", dir },
                { "icon", Pack.Icon }
            };
            File.WriteAllText(file, js.Serialize(root));
        }

        // ---------------- descargas ----------------

        // BRIROTIA_MIRROR, si esta puesta, es la direccion de donde bajar cada archivo por su nombre.
        static string Source(string url)
        {
            string mirror = Environment.GetEnvironmentVariable("BRIROTIA_MIRROR");
            return string.IsNullOrEmpty(mirror) ? url : mirror.TrimEnd('/') + url.Substring(url.LastIndexOf('/'));
        }

        // total: los bytes que se esperan si el servidor no los dice.
        static void Download(string url, string path, long total, Action<long, long> progress)
        {
            using (WebResponse resp = WebRequest.Create(Source(url)).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (FileStream f = File.Create(path))
            {
                // A positive ContentLength overrides the caller's estimate; WebResponse uses -1
                // when the length is unknown.
                if (resp.ContentLength > 0) total = resp.ContentLength;
                byte[] buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    f.Write(buf, 0, n);
                    // progress receives the running byte total after each chunk is written.
                    progress(done += n, total);
                }
            }
        }

        static byte[] Hash(HashAlgorithm h, string path)
        {
            // The using block disposes the algorithm passed in, so each call needs a fresh
            // instance.
            using (h)
            using (FileStream f = File.OpenRead(path))
                return h.ComputeHash(f);
        }

        static string Sha1(string path)
        {
            // Produces lower-case hex without dashes, the form that Fetch compares against.
            return BitConverter.ToString(Hash(SHA1.Create(), path)).Replace("-", "").ToLowerInvariant();
        }

        // Deja en path el archivo de url con ese SHA-1; si ya esta, no se descarga otra vez.
        internal static void Fetch(string url, string path, string sha1)
        {
            string name = Path.GetFileName(path);
            // A file that is already present with the right hash skips the download; a file with
            // the wrong hash is overwritten by Download.
            if (File.Exists(path) && Sha1(path) == sha1) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try { Download(url, path, 0, delegate { }); }
            catch (WebException ex) { throw new InstallException("no he podido descargar " + name + " (" + ex.Message + ")"); }
            if (Sha1(path) != sha1)
            {
                // The rejected file is deleted so the next call downloads it again instead of
                // keeping bad data.
                File.Delete(path);
                throw new InstallException("el archivo descargado " + name + " no es el que debería (puede estar dañado)");
            }
        }

        public static void InstallSkLauncher(Action<int, string> report)
        {
            // The setup is saved in the temp folder under the last segment of its URL.
            string setup = Path.Combine(Path.GetTempPath(), Pack.SkSetupUrl.Substring(Pack.SkSetupUrl.LastIndexOf('/') + 1));
            string what = "Descargando SKLauncher " + Pack.SkVersion + "...";
            report(0, what);
            int last = -1;
            try
            {
                // The expected size in MiB is used when the server sends no length. For example,
                // 30 MB of 60 gives 45, because downloading fills 0 to 90 and installing covers
                // the rest. Math.Min stops it from passing 90. Report is called only when the
                // percentage changes, and sizes are shown in whole MiB through >>20.
                Download(Pack.SkSetupUrl, setup, Pack.SkSetupMb * 1048576L, (done, total) =>
                {
                    int pct = (int)(Math.Min(done, total) * 90 / total);
                    if (pct != last) report(last = pct, what + "  " + (done >> 20) + " de " + (total >> 20) + " MB");
                });
            }
            catch (WebException ex)
            {
                throw new InstallException("No he podido descargar SKLauncher:\n\n" + ex.Message +
                    "\n\nComprueba tu conexión a Internet y vuelve a intentarlo.");
            }

            // The Base64 SHA-512 must match before the setup is run; on a mismatch the file is
            // deleted and never run.
            if (Convert.ToBase64String(Hash(SHA512.Create(), setup)) != Pack.SkSetupSha512)
            {
                File.Delete(setup);
                throw new InstallException("El instalador de SKLauncher descargado no es el que debería (puede estar dañado o cambiado), " +
                    "así que no lo he ejecutado.\n\nVuelve a intentarlo más tarde o instala SKLauncher tú desde " + Pack.SkDownloadUrl + ".");
            }

            report(90, "Instalando SKLauncher...");
            try
            {
                // Waits for the setup to finish. The finally block deletes the temp file whatever
                // happens and ignores any error from that delete.
                using (Process p = Process.Start(setup, "/S"))   // instalacion silenciosa
                    p.WaitForExit();
            }
            catch (Exception ex) { throw new InstallException("No he podido ejecutar el instalador de SKLauncher:\n\n" + ex.Message); }
            finally { try { File.Delete(setup); } catch { } }

            // Success is judged only by the exe appearing where Sys.SkExe looks, not by the
            // setup's exit code.
            if (Sys.SkExe == null)
                throw new InstallException("El instalador de SKLauncher ha terminado, pero SKLauncher no aparece.\n\n" +
                    "Instálalo tú desde " + Pack.SkDownloadUrl + " y vuelve a abrir este instalador.");
            report(100, "SKLauncher instalado.");
        }
    }
}
