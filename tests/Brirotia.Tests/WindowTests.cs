/*
 * Drives the real MainForm on the test thread. Open shows it, and Pump runs the message loop until
 * a condition holds or 30 seconds pass. Answer starts a timer that closes modal message boxes in
 * order with the given results and records each box's title and text. Controls are found by
 * walking the control tree and matching their visible text. The tests cover the choose page, a
 * Normal install that merges profiles, an update that closes the launcher, leftover cleanup, the
 * missing-launcher path and a failed install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Brirotia.Tests
{
    // La ventana tal como la abre el programa, con clics y respuestas a sus cuadros de mensaje.
    public class WindowTests : IDisposable
    {
        const string ChooseTitle = "Elige la versión y pulsa Instalar";
        readonly Scratch s = new Scratch();
        /// <summary>
        /// Holds each answered box as "title: text", in the order the boxes were answered.
        /// </summary>
        readonly List<string> boxes = new List<string>();
        System.Windows.Forms.Timer answerer;
        MainForm form;

        public void Dispose()
        {
            if (answerer != null) answerer.Dispose();
            if (form != null) form.Dispose();
            s.Dispose();
        }

        void Open()
        {
            form = new MainForm();
            form.Show();
            Application.DoEvents();
        }

        // Contesta los cuadros de mensaje por orden y guarda "titulo: texto" de cada uno.
        void Answer(params DialogResult[] answers)
        {
            // A Windows Forms timer ticks on the UI thread, so it also fires inside a modal box's
            // own message loop.
            answerer = new System.Windows.Forms.Timer { Interval = 50 };
            answerer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && boxes.Count < answers.Length)
                    {
                        // Reads the message from a non-public field named msgbox_text on the modal
                        // form; GetValue throws if the form has no such field.
                        boxes.Add(f.Text + ": " + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        // Setting DialogResult on a modal form closes it with that result.
                        f.DialogResult = answers[boxes.Count - 1];
                    }
            };
            answerer.Start();
        }

        static void Pump(Func<bool> until)
        {
            // The 30-second limit fails the test with "tiempo agotado" instead of letting it hang.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!until())
            {
                Assert.True(DateTime.Now < end, "tiempo agotado");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Walks the tree depth first, returning each control before its children.
        /// </summary>
        static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T t in All<T>(c)) yield return t;
            }
        }

        bool Shows(string text) { return All<Label>(form).Any(l => l.Visible && l.Text == text); }

        /// <summary>
        /// Single throws if no visible button, or more than one, has this text.
        /// </summary>
        void Click(string button) { All<Button>(form).Single(b => b.Visible && b.Text == button).PerformClick(); }

        static void Click(Card card)
        {
            // Calls the protected OnClick through reflection, which raises Click the way a mouse
            // click would.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(card, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void ChoosePageFollowsTheCardAndTheShaderBox()
        {
            Open();
            Assert.True(Shows(ChooseTitle));
            // The first and last cards in tree order are taken as Normal and Lite.
            Card normal = All<Card>(form).First(), lite = All<Card>(form).Last();
            Assert.True(normal.Selected);
            Click(lite);
            Assert.True(lite.Selected && !normal.Selected);
            Assert.True(All<Button>(form).Any(b => b.Text == "INSTALAR COMFY LITE"));
            All<CheckBox>(form).Single().Checked = true;
            Label warn = All<Label>(form).Single(l => l.Text.StartsWith("⚠"));
            Assert.True(warn.Visible);
            Assert.Contains("versión Lite", warn.Text);
            Click(normal);
            Assert.True(All<Button>(form).Any(b => b.Text == "INSTALAR COMFY"));
            // The same warning label updates its text to match the card now chosen.
            Assert.Contains("gráfica normal", warn.Text);
        }

        [Fact]
        public void InstallsNormalThenOpensSkLauncher()
        {
            s.PlaceSk();
            // Adds another profile and an extra key so the test can check that WriteProfile keeps
            // both.
            s.Write("launcher_profiles.json", "{\"profiles\":{\"otro\":{\"name\":\"Vanilla\"}},\"clientToken\":\"x\"}");
            Open();
            Click("INSTALAR COMFY");
            Pump(() => Shows("✔  ¡Listo! Comfy Modpack está instalado"));
            string profiles = File.ReadAllText(Path.Combine(s.Mc, "launcher_profiles.json"));
            Assert.Contains("\"otro\":{\"name\":\"Vanilla\"}", profiles);
            Assert.Contains("\"clientToken\":\"x\"", profiles);
            Assert.Contains("\"brirotia\":{\"name\":\"Comfy Modpack\",\"type\":\"custom\",\"lastVersionId\":\"1.21.1-neoforge-21.1.265\"", profiles);
            // A Normal install writes no Lite settings.
            Assert.Equal("version:3955\n", s.Read("options.txt"));
            Assert.True(File.Exists(Path.Combine(s.Instance, "mods", "LEEME.txt")));
            Assert.False(Installer.DetectExisting().Lite);

            Click("ABRIR SKLAUNCHER");
            // Clicking the open button disposes the form, and the launcher process then appears.
            Assert.True(form.IsDisposed);
            Pump(() => Sys.SkProcesses().Length > 0);
        }

        [Fact]
        public void UpdateClosesSkLauncherAndKeepsThePlayersFiles()
        {
            // The launcher is running and a Lite marker exists before the form opens, so the form
            // offers an update; the preset options.txt should survive it.
            Process.Start(s.PlaceSk());
            s.Write("instances/brirotia/brirotia.json", "{\"Version\":\"2026.01.01\",\"Lite\":true,\"Shaders\":false}");
            s.Write("instances/brirotia/options.txt", "fov:90\n");
            string world = s.Write("instances/brirotia/saves/Mundo/level.dat", "mundo");
            Pump(() => Sys.SkProcesses().Length > 0);
            Open();
            // One OK answers the box asking to close the launcher.
            Answer(DialogResult.OK);
            Click("SÍ, ACTUALIZAR");
            Pump(() => Shows("✔  ¡Listo! Comfy Modpack Lite actualizado"));
            Assert.StartsWith("Cerrar SKLauncher: SKLauncher está abierto", boxes.Single());
            Assert.Empty(Sys.SkProcesses());
            Assert.Equal("fov:90\n", s.Read("options.txt"));
            Assert.True(File.Exists(world));
            Assert.True(File.Exists(Path.Combine(s.Instance, "servers.dat")));
        }

        [Fact]
        public void WipesSkLauncherLeftoversThenShowsTheChoosePage()
        {
            // The data folder and a launcher folder with no exe count as leftovers; opening the
            // form deletes both.
            string data = Path.GetDirectoryName(s.Write("../sklauncher/accounts.json", "{}"));
            Directory.CreateDirectory(s.SkDir);
            Open();
            Pump(() => Shows(ChooseTitle));
            Assert.False(Directory.Exists(data));
            Assert.False(Directory.Exists(s.SkDir));
        }

        [Fact]
        public void WithoutSkLauncherNoStaysAndYesRefusesASetupThatDiffers()
        {
            // The served setup has the right name but the wrong content, and the test expects the
            // hash check to reject it.
            List<string> asked = s.Serve(new Dictionary<string, byte[]> { { "SKlauncher-4.0.57-setup.exe", new byte[100000] } });
            Open();
            // The answers, in order: No to the first box, OK to the box giving the download
            // address, Yes after the second click, and OK to the error.
            Answer(DialogResult.No, DialogResult.OK, DialogResult.Yes, DialogResult.OK);
            Click("INSTALAR COMFY");
            Assert.StartsWith("Falta SKLauncher: ", boxes[1]);
            Assert.Contains(Pack.SkDownloadUrl, boxes[1]);
            // Answering No means nothing was downloaded.
            Assert.Empty(asked);

            Click("INSTALAR COMFY");
            Pump(() => boxes.Count == 4);
            Pump(() => Shows(ChooseTitle));
            Assert.StartsWith("No se ha podido instalar: El instalador de SKLauncher descargado no es el que debería", boxes[3]);
            Assert.Equal(new[] { "SKlauncher-4.0.57-setup.exe" }, asked);
            // When the launcher setup fails, the instance folder is never created.
            Assert.False(Directory.Exists(s.Instance));
        }

        [Fact]
        public void AFailedInstallShowsTheErrorAndGoesBack()
        {
            s.PlaceSk();
            // A file sitting where the instance folder belongs makes the install fail, so the form
            // shows an error and returns to the choose page.
            s.Write("instances/brirotia", "un archivo donde va la carpeta");
            Open();
            Answer(DialogResult.OK);
            Click("INSTALAR COMFY");
            Pump(() => boxes.Count == 1);
            Pump(() => Shows(ChooseTitle));
            Assert.StartsWith("No se ha podido instalar: Algo ha fallado durante la instalación", boxes[0]);
        }
    }
}
