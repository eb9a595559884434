/*
 * A Windows Forms installer that puts the modpack into a launcher and, when asked, installs that
 * launcher first. The constructor builds the pages and picks the first one. If no launcher path is
 * found but leftovers of an old launcher are, it wipes them in the background and then shows the
 * choose page. If an install is detected, it shows the update page. Otherwise it shows the choose
 * page. StartInstall checks the launcher, then runs the install on a background thread, whose
 * progress and result come back through BeginInvoke to the bar and to Finish. The busy flag they
 * share blocks a second start and closing the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Brirotia
{
    /// <summary>
    /// Fixed values for the pack and its downloads; SkVersion and SkSetupMb feed the install prompt
    /// in CheckSkLauncher, and SkDownloadUrl feeds the hint shown when the user declines.
    /// </summary>
    static class Pack
    {
        public const string InstanceId = "brirotia";
        public const string PackVersion = "2026.11.21";
        public const string McVersion = "1.21.1";
        public const string LoaderVersion = "21.1.265";
        public const string VersionId = "1.21.1-neoforge-21.1.265";
        public const int DataVersion = 3955;
        public const string ServerName = "Servidor Comfy";
        public const string ServerIp = "juego.example:20419";
        public const string Icon = "Cake";

        public const string SkDownloadUrl = "https://skmedix.pl/";

        public const string SkVersion = "4.0.57";
        public const string SkSetupUrl = "https://github.com/sklauncher/binaries/releases/download/v4.0.57/SKlauncher-4.0.57-setup.exe";
        public const string SkSetupSha512 = "mxdkiokB8baGvZXqGCR9orKyCz08mX8KRsin3IFB50+MZ+rNcG+zwe4jIhSz6Q7vaYwfM1k/2K2MNWrZeM0+EA==";
        public const int SkSetupMb = 123;

        // Shaders opcionales.
        // Iris para NeoForge 1.21.1
        public const string IrisFile = "iris-neoforge-1.8.14-beta.1+mc1.21.1.jar";
        public const string IrisUrl = "https://cdn.modrinth.com/data/YL57xq9U/versions/KduFYu4t/iris-neoforge-1.8.14-beta.1%2Bmc1.21.1.jar";
        public const string IrisSha1 = "1bd129cf7bce65d6b1c0543045f0620c98a0f885";

        public const string ShaderFile = "ComplementaryReimagined_r5.9.3.zip";
        public const string ShaderUrl = "https://cdn.modrinth.com/data/HVnmMxH1/versions/Bqen1mJX/ComplementaryReimagined_r5.9.3.zip";
        public const string ShaderSha1 = "838139b54cddb56b2e83cd260d8efd960ac536d6";
    }

    class MainForm : Form
    {
        /// <summary>
        /// Ratio of the screen DPI to 96, read once in the constructor before any layout is
        /// computed.
        /// </summary>
        readonly float scale;
        /// <summary>
        /// Turns a layout value written for 96 DPI into pixels, rounded; at 144 DPI scale is 1.5,
        /// so S(640) gives 960 and S(5) gives 8 (7.5 rounded to even).
        /// </summary>
        int S(float v) { return (int)Math.Round(v * scale); }

        /// <summary>
        /// Show makes exactly one of these visible; pageUpdate stays null unless an earlier install
        /// was detected.
        /// </summary>
        Panel pageChoose, pageWork, pageDone, pageUpdate;
        /// <summary>
        /// Set only when DetectExisting returns a value; the update button reads its Lite and
        /// Shaders so an update keeps the earlier choices.
        /// </summary>
        Existing existing;
        /// <summary>
        /// Written by StartInstall and read by Finish to choose titles, the error caption and the
        /// page to return to after a failure.
        /// </summary>
        bool updating;
        Card cardNormal, cardLite;
        Label lblWorkTitle, lblStatus, lblDoneTitle, lblDoneText;
        ProgressBar bar;
        Button btnInstall, btnOpenSk, btnClose;
        CheckBox chkShaders;
        Panel warnPanel;
        Label lblWarn;
        /// <summary>
        /// Changed only by Pick; read by the install button and by the shader warning text.
        /// </summary>
        bool liteSelected;
        /// <summary>
        /// True while a background job runs; it blocks StartInstall and closing the window, and it
        /// is cleared on the UI thread when the job reports back.
        /// </summary>
        bool busy;

        public MainForm()
        {
            // The DPI has to be known before any S call below, so this comes first in the
            // constructor.
            using (Graphics g = CreateGraphics()) { scale = g.DpiX / 96f; }
            // Automatic scaling is turned off because every size is already scaled by S; leaving
            // it on would scale the layout twice.
            AutoScaleMode = AutoScaleMode.None;

            Text = "Instalador Comfy Modpack";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(S(640), S(610));
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            // If the icon cannot be taken from the executable, the exception is swallowed and the
            // default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Banner verde
            Panel banner = new Panel();
            banner.Location = new Point(0, 0);
            banner.Size = new Size(ClientSize.Width, S(96));
            banner.BackColor = Theme.Green;
            banner.Controls.Add(new Label
            {
                Text = "Comfy Modpack",
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                Location = new Point(S(24), S(12))
            });
            banner.Controls.Add(new Label
            {
                Text = "Minecraft 1.21.1 + NeoForge  ·  Instalador para SKLauncher",
                AutoSize = true,
                ForeColor = Color.FromArgb(220, 240, 220),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10.5f),
                Location = new Point(S(27), S(60))
            });
            Controls.Add(banner);

            // Everything under the 96-unit banner; every page gets these same bounds and is
            // stacked on the others, so Show decides which one is seen.
            Rectangle area = new Rectangle(0, S(96), ClientSize.Width, ClientSize.Height - S(96));
            // The work page must exist before WipeLeftoversOnShown writes to lblWorkTitle and bar,
            // and the choose page creates btnInstall, which its own Pick call needs.
            BuildChoosePage(area);
            BuildWorkPage(area);
            BuildDonePage(area);

            // Three starts: no launcher path (wipe leftovers or choose), launcher plus a detected
            // install (update page), or launcher without one (choose page).
            if (Sys.SkExe == null)
            {
                existing = null;
                List<string> leftovers = Sys.SkLeftovers();
                // The return skips Show(pageChoose), because the wipe shows the work page now and
                // switches to the choose page only when it ends.
                if (leftovers.Count > 0) { WipeLeftoversOnShown(leftovers); return; }
                Show(pageChoose);
            }
            else if ((existing = Installer.DetectExisting()) != null)
                { BuildUpdatePage(area); Show(pageUpdate); AcceptButton = null; }
            else
                Show(pageChoose);
        }

        /// <summary>
        /// Shows the work page with a marquee bar at once, but starts the wipe only in Shown, so
        /// the window is on screen before the thread runs.
        /// </summary>
        void WipeLeftoversOnShown(List<string> leftovers)
        {
            busy = true;
            lblWorkTitle.Text = "Preparando el instalador...";
            lblStatus.Text = "Borrando los restos de un SKLauncher desinstalado (cuentas, ajustes y archivos antiguos)...";
            bar.Style = ProgressBarStyle.Marquee;
            Show(pageWork);
            Shown += delegate
            {
                Thread t = new Thread(() =>
                {
                    Exception err = null;
                    try { Installer.WipeSkLeftovers(leftovers); }
                    catch (Exception ex) { err = ex; }
                    // The wipe's result is handed back with BeginInvoke because controls may only
                    // be touched on the UI thread. An InstallException message is shown as it is,
                    // and any other error gets a lead-in line. Whether or not the wipe fails, the
                    // choose page follows.
                    BeginInvoke(new Action(() =>
                    {
                        busy = false;
                        bar.Style = ProgressBarStyle.Continuous;
                        bar.Value = 0;
                        if (err != null)
                            MessageBox.Show(this, (err is InstallException) ? err.Message :
                                "No he podido borrar los restos de SKLauncher:\n\n" + err.Message,
                                "Restos de SKLauncher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Show(pageChoose);
                        AcceptButton = btnInstall;
                    }));
                });
                // A background thread does not keep the process alive after the window closes.
                t.IsBackground = true;
                t.Start();
            };
        }

        // ---------------- construccion de paginas ----------------

        Panel NewPage(Rectangle area)
        {
            // Pages start hidden and are already added to the form; Show is what reveals one.
            Panel p = new Panel();
            p.Bounds = area;
            p.BackColor = Color.White;
            p.Visible = false;
            Controls.Add(p);
            return p;
        }

        void Show(Panel p)
        {
            // Null entries are skipped because pageUpdate is built only in the update case.
            Panel[] all = { pageChoose, pageWork, pageDone, pageUpdate };
            foreach (Panel q in all)
                if (q != null) q.Visible = (q == p);
        }

        Button BigButton(string text, Color back)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back;
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderSize = 0;
            // The hover colour is Theme.GreenDark for green buttons; any other colour is darkened
            // by ten percent, as for the grey Close button.
            b.FlatAppearance.MouseOverBackColor = back == Theme.Green
                ? Theme.GreenDark : ControlPaint.Dark(back, 0.1f);
            return b;
        }

        // ---------------- pagina 1: elegir ----------------

        void BuildChoosePage(Rectangle area)
        {
            pageChoose = NewPage(area);

            // A value of 0 or less is treated as unknown. lowRam holds for 1 to 11 GB: 8 GB
            // recommends and preselects Lite, 16 GB recommends Normal, and 0 recommends neither
            // and preselects Normal.
            int ram = Sys.RamGb();
            bool lowRam = ram > 0 && ram < 12;

            pageChoose.Controls.Add(new Label
            {
                Text = "Elige la versión y pulsa Instalar",
                AutoSize = true,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Location = new Point(S(24), S(18))
            });

            cardNormal = new Card("Normal",
                "Para PCs con 16 GB de RAM o más.\nCon lluvia y sonidos de lluvia mejorados.", scale);
            cardNormal.Bounds = new Rectangle(S(24), S(58), S(286), S(176));

            cardLite = new Card("Lite",
                "Para portátiles o PCs con 8 GB de RAM.\nMás fluida: sin efectos de lluvia, distancia 8 y 60 FPS.", scale);
            cardLite.Bounds = new Rectangle(S(330), S(58), S(286), S(176));

            // Normal is marked only when the RAM is known and not low, so an unknown amount leaves
            // both cards unmarked.
            cardNormal.Recommended = !lowRam && ram > 0;
            cardLite.Recommended = lowRam;

            // Clicking a card only changes the selection; installing waits for the button.
            cardNormal.Click += delegate { Pick(false); };
            cardLite.Click += delegate { Pick(true); };

            pageChoose.Controls.Add(cardNormal);
            pageChoose.Controls.Add(cardLite);

            string info = ram > 0
                ? string.Format("Tu PC tiene {0} GB de RAM. Las dos versiones entran al mismo servidor.", ram)
                : "Las dos versiones entran al mismo servidor.";
            pageChoose.Controls.Add(new Label
            {
                Text = info,
                AutoSize = false,
                ForeColor = Theme.Muted,
                Location = new Point(S(24), S(244)),
                Size = new Size(S(592), S(24))
            });

            // Shaders opcionales
            chkShaders = new CheckBox();
            chkShaders.Text = "Instalar también shaders (Complementary Reimagined + Iris)";
            chkShaders.AutoSize = true;
            chkShaders.ForeColor = Theme.Text;
            chkShaders.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            chkShaders.Location = new Point(S(24), S(282));
            chkShaders.Cursor = Cursors.Hand;
            // Ticking or unticking redraws the warning, whose text also depends on the chosen
            // edition.
            chkShaders.CheckedChanged += delegate { UpdateShaderWarning(); };
            pageChoose.Controls.Add(chkShaders);

            pageChoose.Controls.Add(new Label
            {
                Text = "Gráficos mucho más bonitos: sombras, reflejos en el agua y cielo realista.\nSe descargan de Internet durante la instalación.",
                AutoSize = false,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(S(44), S(308)),
                Size = new Size(S(572), S(40))
            });

            // Orange warning box, hidden until shaders are ticked; lblWarn inside it is filled by
            // UpdateShaderWarning.
            warnPanel = new Panel();
            warnPanel.Location = new Point(S(24), S(352));
            warnPanel.Size = new Size(S(592), S(68));
            warnPanel.BackColor = Color.FromArgb(255, 243, 224);
            warnPanel.Visible = false;
            warnPanel.Controls.Add(new Panel { Dock = DockStyle.Left, Width = S(5), BackColor = Theme.Orange });
            lblWarn = new Label();
            lblWarn.AutoSize = false;
            lblWarn.ForeColor = Color.FromArgb(150, 60, 0);
            lblWarn.Font = new Font("Segoe UI", 9.5f);
            lblWarn.Location = new Point(S(14), S(6));
            lblWarn.Size = new Size(S(570), S(58));
            warnPanel.Controls.Add(lblWarn);
            pageChoose.Controls.Add(warnPanel);

            btnInstall = BigButton("INSTALAR", Theme.Green);
            btnInstall.Bounds = new Rectangle(S(24), S(432), S(592), S(60));
            // Reads the edition and the checkbox at click time; false marks this as a fresh
            // install, not an update.
            btnInstall.Click += delegate { StartInstall(liteSelected, chkShaders.Checked, false); };
            pageChoose.Controls.Add(btnInstall);

            pageChoose.Controls.Add(new Label
            {
                Text = "¿No tienes SKLauncher? No pasa nada: el instalador lo instala por ti.",
                AutoSize = false,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(S(24), S(498)),
                Size = new Size(S(592), S(22)),
                TextAlign = ContentAlignment.MiddleCenter
            });

            // Pick runs after btnInstall and warnPanel exist because it sets the button text and
            // calls UpdateShaderWarning.
            Pick(lowRam);
            AcceptButton = btnInstall;
        }

        void Pick(bool lite)
        {
            // Keeps the flag, both cards' Selected state and the button text in step, whichever
            // card was clicked.
            liteSelected = lite;
            cardNormal.Selected = !lite;
            cardLite.Selected = lite;
            // Invalidate makes both cards repaint with their new Selected value.
            cardNormal.Invalidate();
            cardLite.Invalidate();
            btnInstall.Text = lite ? "INSTALAR COMFY LITE" : "INSTALAR COMFY";
            UpdateShaderWarning();
        }

        void UpdateShaderWarning()
        {
            // Returns early if the controls are not built yet; when the box is unticked, the panel
            // is just hidden.
            if (chkShaders == null || warnPanel == null) return;
            bool on = chkShaders.Checked;
            warnPanel.Visible = on;
            if (!on) return;
            // The text differs for Lite, which is why Pick calls this method after each change of
            // edition.
            lblWarn.Text =
                "⚠  Los shaders necesitan una BUENA TARJETA GRÁFICA (GTX 1660 / RX 5600 XT o mejor). " +
                (liteSelected
                    ? "No se recomiendan con la versión Lite: en portátiles y PCs justos el juego irá a tirones."
                    : "Con una gráfica normal o integrada el juego irá a tirones.") +
                "\nSe pueden quitar en el juego: Opciones > Gráficos > Shader Packs.";
        }

        // ---------------- pagina 2: ya instalado ----------------

        void BuildUpdatePage(Rectangle area)
        {
            pageUpdate = NewPage(area);
            pageUpdate.Controls.Add(new Label
            {
                Text = "Ya tienes instalado el modpack",
                AutoSize = false,
                ForeColor = Theme.Text,
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(S(20), S(90)),
                Size = new Size(S(600), S(56))
            });
            pageUpdate.Controls.Add(new Label
            {
                Text = "¿Lo quieres actualizar?",
                AutoSize = false,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 17f),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(S(20), S(150)),
                Size = new Size(S(600), S(44))
            });
            Button b = BigButton("SÍ, ACTUALIZAR", Theme.Green);
            b.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
            b.Bounds = new Rectangle(S(70), S(250), S(500), S(110));
            // The update reuses the detected edition and shaders choice, so this page offers no
            // choice and passes true for update.
            b.Click += delegate { StartInstall(existing.Lite, existing.Shaders, true); };
            pageUpdate.Controls.Add(b);
        }

        // ---------------- pagina 3: instalando ----------------

        void BuildWorkPage(Rectangle area)
        {
            pageWork = NewPage(area);
            lblWorkTitle = new Label();
            lblWorkTitle.Text = "Instalando...";
            lblWorkTitle.AutoSize = true;
            lblWorkTitle.ForeColor = Theme.Text;
            lblWorkTitle.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
            lblWorkTitle.Location = new Point(S(24), S(60));
            pageWork.Controls.Add(lblWorkTitle);

            bar = new ProgressBar();
            bar.Location = new Point(S(24), S(120));
            bar.Size = new Size(S(592), S(30));
            // The bar runs from 0 to 100, and report in StartInstall clamps every value into that
            // range.
            bar.Minimum = 0;
            bar.Maximum = 100;
            bar.Style = ProgressBarStyle.Continuous;
            pageWork.Controls.Add(bar);

            lblStatus = new Label();
            lblStatus.Text = "";
            lblStatus.AutoSize = false;
            lblStatus.ForeColor = Theme.Muted;
            lblStatus.Location = new Point(S(24), S(162));
            lblStatus.Size = new Size(S(592), S(48));
            pageWork.Controls.Add(lblStatus);

            pageWork.Controls.Add(new Label
            {
                Text = "No cierres esta ventana hasta que termine.",
                AutoSize = false,
                ForeColor = Theme.Muted,
                Font = new Font("Segoe UI", 9f),
                Location = new Point(S(24), S(330)),
                Size = new Size(S(592), S(22)),
                TextAlign = ContentAlignment.MiddleCenter
            });
        }

        // ---------------- pagina 4: listo ----------------

        void BuildDonePage(Rectangle area)
        {
            pageDone = NewPage(area);

            lblDoneTitle = new Label();
            lblDoneTitle.Text = "✔  ¡Listo! Comfy Modpack está instalado";
            lblDoneTitle.AutoSize = true;
            lblDoneTitle.ForeColor = Theme.Green;
            lblDoneTitle.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
            lblDoneTitle.Location = new Point(S(22), S(16));
            pageDone.Controls.Add(lblDoneTitle);

            lblDoneText = new Label();
            lblDoneText.AutoSize = false;
            lblDoneText.ForeColor = Theme.Text;
            lblDoneText.Font = new Font("Segoe UI", 11f);
            lblDoneText.Location = new Point(S(24), S(62));
            lblDoneText.Size = new Size(S(592), S(340));
            pageDone.Controls.Add(lblDoneText);

            btnOpenSk = BigButton("ABRIR SKLAUNCHER", Theme.Green);
            btnOpenSk.Bounds = new Rectangle(S(24), S(420), S(400), S(56));
            btnOpenSk.Click += delegate { OpenSk(); };
            pageDone.Controls.Add(btnOpenSk);

            btnClose = BigButton("Cerrar", Color.FromArgb(120, 120, 120));
            btnClose.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            btnClose.Bounds = new Rectangle(S(436), S(420), S(180), S(56));
            btnClose.Click += delegate { Close(); };
            pageDone.Controls.Add(btnClose);
        }

        // ---------------- accion ----------------

        // Sin SKLauncher instalado, instalarlo por su cuenta; todavia en marcha, cerrarlo.
        bool CheckSkLauncher(out bool installSk)
        {
            installSk = false;
            if (Sys.SkExe == null)
            {
                DialogResult answer = MessageBox.Show(this,
                    "SKLauncher no está instalado en este PC y hace falta para jugar al modpack.\n\n" +
                    "¿Quieres que lo instale yo automáticamente?\n\n" +
                    "Se descargará SKLauncher " + Pack.SkVersion + " (unos " + Pack.SkSetupMb + " MB) " +
                    "de su página oficial y se instalará solo, sin que tengas que hacer nada. " +
                    "Necesita Internet.",
                    "Instalar SKLauncher", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    MessageBox.Show(this,
                        "Sin SKLauncher no se puede instalar el modpack.\n\n" +
                        "Puedes instalarlo tú desde " + Pack.SkDownloadUrl + " " +
                        "y volver a abrir este instalador.",
                        "Falta SKLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                installSk = true;
                return true;
            }

            // With a launcher present, any of its running processes must be stopped before
            // installing.
            Process[] open = Sys.SkProcesses();
            if (open.Length > 0)
            {
                DialogResult r = MessageBox.Show(this,
                    "SKLauncher está abierto y hay que cerrarlo para instalar el modpack.\n\n" +
                    "Si estás jugando, sal del juego primero.\n\n¿Lo cierro yo ahora?",
                    "Cerrar SKLauncher", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (r != DialogResult.OK) return false;
                // Each process is killed, then waited on for up to 10 seconds. Errors on a single
                // process are ignored, because the check after the short pause decides.
                foreach (Process p in open) { try { p.Kill(); } catch { } }
                foreach (Process p in open) { try { p.WaitForExit(10000); } catch { } }
                Thread.Sleep(500);
                if (Sys.SkProcesses().Length > 0)
                {
                    MessageBox.Show(this,
                        "No he podido cerrar SKLauncher.\n" +
                        "Ciérralo tú (también desde el icono junto al reloj) y pulsa Instalar otra vez.",
                        "Cerrar SKLauncher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            return true;
        }

        void StartInstall(bool lite, bool shaders, bool update)
        {
            // Ignores a second click while a job is running.
            if (busy) return;
            bool installSk;
            // The launcher checks and their dialogs run before busy is set, so cancelling leaves
            // the form as it was.
            if (!CheckSkLauncher(out installSk)) return;
            busy = true;
            updating = update;

            string nombre = lite ? "Comfy Modpack Lite" : "Comfy Modpack";
            lblWorkTitle.Text = installSk ? "Instalando SKLauncher y " + nombre + "..."
                : (update ? "Actualizando " + nombre + "..." : "Instalando " + nombre + "...");
            bar.Value = 0;
            lblStatus.Text = "";
            Show(pageWork);

            // La barra la recorren los dos pasos: SKLauncher hasta el 60 % y el modpack el 40 % restante.
            int skShare = installSk ? 60 : 0;
            // Progress can come from the worker thread, so each update is posted to the UI thread
            // and clamped to the bar's range.
            Action<int, string> report = (pct, msg) => BeginInvoke(new Action(delegate
            {
                bar.Value = Math.Max(0, Math.Min(100, pct));
                lblStatus.Text = msg;
            }));

            Installer inst = new Installer();
            inst.Lite = lite;
            inst.Shaders = shaders;
            inst.Update = update;
            // Clean is set exactly when the launcher is installed in this same run.
            inst.Clean = installSk;
            inst.Report = (pct, msg) => report(skShare + pct * (100 - skShare) / 100, msg);

            Thread t = new Thread(() =>
            {
                InstallResult res = null;
                Exception err = null;
                try
                {
                    // The launcher is installed before Run; if that step throws, Run is skipped
                    // and the error goes to Finish.
                    if (installSk) Installer.InstallSkLauncher((pct, msg) => report(pct * skShare / 100, msg));
                    res = inst.Run();
                }
                catch (Exception ex) { err = ex; }
                // Finish always runs on the UI thread, with either a result or the caught
                // exception.
                BeginInvoke(new Action(delegate { Finish(res, err); }));
            });
            t.IsBackground = true;
            t.Start();
        }

        void Finish(InstallResult res, Exception err)
        {
            // busy is cleared first so the window can be closed from here on, even after an error.
            busy = false;
            if (err != null)
            {
                string txt = (err is InstallException) ? err.Message :
                    "Algo ha fallado durante la instalación:\n\n" + err.Message +
                    "\n\nCierra Minecraft y SKLauncher y vuelve a intentarlo.";
                MessageBox.Show(this, txt, updating ? "No se ha podido actualizar" : "No se ha podido instalar",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failed update the update page comes back, when it exists; otherwise the
                // choose page does.
                Show(updating && pageUpdate != null ? pageUpdate : pageChoose);
                return;
            }

            // The name comes from the result's Lite value rather than from the button that was
            // pressed.
            string nombre = res.Lite ? "Comfy Modpack Lite" : "Comfy Modpack";
            lblDoneTitle.Text = updating
                ? "✔  ¡Listo! " + nombre + " actualizado"
                : "✔  ¡Listo! " + nombre + " está instalado";
            lblDoneText.Text = updating
                ? "Abre SKLauncher (botón de abajo), elige «" + nombre + "» y pulsa JUGAR.\n\nSe han conservado tus mundos, ajustes y servidores." +
                  (res.Shaders ? "\nTambién tus shaders." : "")
                : "Ahora solo tienes que:\n\n" +
                  "1.  Abrir SKLauncher (botón de abajo). Si es la primera vez,\n" +
                  "      añade tu cuenta de Minecraft cuando te lo pida.\n" +
                  "2.  Elegir la instancia «" + nombre + "» y pulsar JUGAR.\n" +
                  "      La primera vez descarga Minecraft y NeoForge: tarda unos\n" +
                  "      minutos, es normal.\n" +
                  "3.  En Multijugador ya tienes el «Servidor Comfy».\n\n" +
                  "Teclas: M = mapa, H = crear waypoint, B = mochila.";

            // The "already on" note appears only on a fresh install whose shaders succeeded; a
            // shader error is reported for both installs and updates.
            if (res.Shaders && res.ShaderError == null && !updating)
                lblDoneText.Text += "\n\nShaders: vienen ya activados. Si va lento, quítalos en\nOpciones > Gráficos > Shader Packs.";
            else if (res.Shaders && res.ShaderError != null)
                lblDoneText.Text += "\n\n⚠  Los shaders no se han instalado: " + res.ShaderError +
                    "\nEl modpack sí está instalado. Para añadirlos, vuelve a abrir el instalador.";

            // The launcher path is read again after the install. If it is still missing, the open
            // button is hidden and Close takes the full width.
            bool hasSk = (Sys.SkExe != null);
            btnOpenSk.Visible = hasSk;
            if (!hasSk)
                btnClose.Bounds = new Rectangle(S(24), S(420), S(592), S(56));

            Show(pageDone);
            // Enter and the focus go to whichever button is visible.
            AcceptButton = hasSk ? btnOpenSk : btnClose;
            (hasSk ? btnOpenSk : btnClose).Focus();
        }

        void OpenSk()
        {
            string exe = Sys.SkExe;
            // The installer closes only if the launcher actually started.
            if (exe != null && TryStart(exe)) Close();
        }

        bool TryStart(string what)
        {
            try
            {
                // Shell execute lets Windows open the given path the way it would from Explorer.
                Process.Start(new ProcessStartInfo(what) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                // A failure is shown to the user and reported as false, so callers keep the window
                // open.
                MessageBox.Show(this, "No he podido abrirlo: " + ex.Message, "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is refused while a job runs; its thread is a background one and would
            // otherwise end along with the process.
            if (busy)
            {
                MessageBox.Show(this, "Espera a que termine la instalación.", "Instalando",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for its dialogs and
        /// clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
