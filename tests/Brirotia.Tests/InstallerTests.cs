/*
 * Runs Installer directly against a fresh Scratch folder tree. xUnit creates a new instance for
 * each test, so every test gets its own roots, and Dispose removes them. The tests cover what a
 * Lite install writes, how Update and Clean treat existing files, a shader download failing
 * through a local mirror, Fetch's hash rules, and the error for a leftover that cannot be deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Brirotia.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly Scratch s = new Scratch();

        public void Dispose() { s.Dispose(); }

        [Fact]
        public void LiteWritesItsOptionsTheServerAndTheMarker()
        {
            // Before the first run there is no marker, so nothing is detected.
            Assert.Null(Installer.DetectExisting());
            Assert.True(new Installer { Lite = true }.Run().Lite);
            Assert.Equal("version:3955\nrenderDistance:8\nmaxFps:60\n", s.Read("options.txt"));
            // NBT: compuesto raiz > lista "servers" de un compuesto > name e ip
            Assert.Equal("\n\0\0\t\0\aservers\n\0\0\0\u0001\b\0\u0004name\0\u000eServidor Comfy\b\0\u0002ip\0\u0013juego.example:20419\0\0",
                s.Read("servers.dat"));
            Existing e = Installer.DetectExisting();
            Assert.True(e.Lite);
            Assert.False(e.Shaders);
        }

        [Fact]
        public void UpdateReplacesTheModsAndCleanEmptiesTheInstance()
        {
            s.Write("instances/brirotia/mods/viejo.jar", "x");
            s.Write("instances/brirotia/servers.dat", "mios");
            string world = s.Write("instances/brirotia/saves/Mundo/level.dat", "mundo");
            new Installer { Update = true }.Run();
            // Only the pack's own file is left in mods, the old jar is gone, and Update keeps the
            // player's servers.dat.
            Assert.Equal(new[] { "LEEME.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(s.Instance, "mods")), Path.GetFileName));
            Assert.Equal("mios", s.Read("servers.dat"));

            // Clean wipes the instance, including the world and servers.dat, so servers.dat is
            // written again.
            new Installer { Clean = true }.Run();
            Assert.False(File.Exists(world));
            Assert.NotEqual("mios", s.Read("servers.dat"));
        }

        [Fact]
        public void AFailedShaderDownloadStillInstallsTheModpack()
        {
            // An empty set of files makes every request return 404, and asked records which names
            // were requested.
            List<string> asked = s.Serve(new Dictionary<string, byte[]>());
            InstallResult r = new Installer { Shaders = true }.Run();
            Assert.Contains(Pack.IrisFile, r.ShaderError);
            // Only the first shader file was requested, because the failure stops the second
            // download.
            Assert.Equal(new[] { Pack.IrisFile }, asked);
            Assert.True(Installer.DetectExisting().Shaders);
            // The marker still records shaders, but no iris.properties is written after the
            // failure.
            Assert.False(File.Exists(Path.Combine(s.Instance, "config", "iris.properties")));
        }

        [Fact]
        public void FetchKeepsOnlyTheFileWithItsHashAndDoesNotFetchItTwice()
        {
            byte[] data = Encoding.ASCII.GetBytes("shaders");
            string sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            List<string> asked = s.Serve(new Dictionary<string, byte[]> { { "pack.zip", data } });
            string path = Path.Combine(s.Instance, "shaderpacks", "pack.zip");

            // The file downloads but fails the hash check, so it is deleted and the message says
            // it is not the expected file.
            InstallException ex = Assert.Throws<InstallException>(() => Installer.Fetch("https://cdn.example/x/pack.zip", path, "0bad"));
            Assert.Contains("no es el que debería", ex.Message);
            Assert.False(File.Exists(path));
            Installer.Fetch("https://cdn.example/x/pack.zip", path, sha1);
            Assert.Equal(data, File.ReadAllBytes(path));
            Installer.Fetch("https://cdn.example/x/pack.zip", path, sha1);
            // Two requests are made, the rejected one and the good one; the third call finds a
            // matching file and skips the download.
            Assert.Equal(2, asked.Count);
        }

        [Fact]
        public void ALeftoverThatCannotBeDeletedSaysWhich()
        {
            // Relative to .minecraft this is Root/config/sklauncher. It is a file rather than a
            // folder, so Directory.Delete fails and the message must name it.
            string file = s.Write("../sklauncher", "un archivo, no una carpeta");
            InstallException ex = Assert.Throws<InstallException>(() => Installer.WipeSkLeftovers(new List<string> { file }));
            Assert.Contains(file, ex.Message);
        }
    }
}
