/*
 * Starts the program and picks one of several paths for each launch. A /scan argument runs a
 * scheduled scan and exits. A later instance passes any /scanfile path through richiesta.txt and
 * signals the running one. A first unelevated launch restarts itself with runas, and /test only
 * starts the HTTP server and writes the port and token. Otherwise it builds the main Form, the
 * tray icon, protection and automatic updates, and hosts a WebView2 on the local server at Porta,
 * with Edge in app mode as a fallback; shutdown stops protection, tray and server in that order.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SeldeZa
{
    public static class App
    {
        public const string Versione = "1.0.0";

        /// Dove sono pubblicati gli aggiornamenti di questo programma.
        public const string ServerAggiornamenti = "https://www.produttore.example/antivirus/aggiornamenti/";

        /// Nome mostrato: all'avvio viene sostituito da quello letto da Marchio.Carica().
        public static string Nome = "SeldeZa";
        /// <summary>
        /// Machine-wide data folder under CommonApplicationData. It holds the log, richiesta.txt
        /// and, through DirFirme and DirQuarantena, the signatures and quarantine. When elevated,
        /// Main lets authenticated users create files in it.
        /// </summary>
        public static string DirDati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeldeZa");
        /// <summary>
        /// Per-user folder that holds test.txt and the WebView2 user data.
        /// </summary>
        public static string DirLocale = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldeZa");
        /// <summary>
        /// A fresh 32-character GUID in "N" format, set before Server.Avvia on both the normal and
        /// /test paths.
        /// </summary>
        public static string Token;
        public static int Porta;
        public static Form Finestra;
        public static Microsoft.Web.WebView2.WinForms.WebView2 Web;
        /// <summary>
        /// Set by Tray.Esci. While it is false, a user close with protection active only hides the
        /// window.
        /// </summary>
        public static bool Uscita;
        /// <summary>
        /// Shared serializer with no length cap and a recursion limit of 200; Marchio.Carica reads
        /// marchio.json with it.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };

        /// <summary>
        /// Computed on every read, so both follow any change to DirDati.
        /// </summary>
        public static string DirFirme { get { return Path.Combine(DirDati, "Firme"); } }
        public static string DirQuarantena { get { return Path.Combine(DirDati, "Quarantena"); } }

        /// <summary>
        /// With UAC, an administrator running unelevated reports false, and that is what triggers
        /// the runas relaunch in Main. Any exception also counts as not admin.
        /// </summary>
        public static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        public static void Log(string s)
        {
            // Every failure, such as an unwritable folder or a locked file, is swallowed, so
            // logging never throws to callers.
            try
            {
                Directory.CreateDirectory(DirDati);
                string f = Path.Combine(DirDati, "registro.log");
                // Rotation is by deletion: past 4 MiB (4,194,304 bytes) the whole log is dropped
                // and the next line starts a new file.
                if (File.Exists(f) && new FileInfo(f).Length > 4 * 1024 * 1024) File.Delete(f);
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine);
            }
            catch { }
        }

        /// Crea sul desktop e nel menu Start le due scorciatoie, una sola volta
        /// per ogni percorso dell'eseguibile.
        private static void Collegamenti()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // The stored value is the executable path from the last run that made shortcuts.
                // Moving the executable changes the path, so the shortcuts are recreated.
                // Imp.Scrivi runs only after both Save calls succeed, so a failure is retried on
                // the next launch.
                if (Convert.ToString(Imp.Leggi("collegamenti")) == exe) return;
                // WScript.Shell is created late-bound through dynamic, so CreateShortcut and the
                // shortcut properties are resolved at run time.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                string[] dove = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                   Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
                foreach (string d in dove)
                {
                    // The .lnk is named from Marchio.Nome, which is why Main calls Marchio.Carica
                    // before this.
                    dynamic collegamento = shell.CreateShortcut(Path.Combine(d, Marchio.Nome + ".lnk"));
                    collegamento.TargetPath = exe;
                    collegamento.WorkingDirectory = Path.GetDirectoryName(exe);
                    collegamento.Description = "Antivirus e antimalware";
                    collegamento.IconLocation = exe + ",0";
                    collegamento.Save();
                }
                Imp.Scrivi("collegamenti", exe);
            }
            catch (Exception e) { Log("Collegamenti: " + e.Message); }
        }

        /// <summary>
        /// Returns the argument after a case-insensitive match of nome: "" when the flag is last,
        /// null when it is absent. For example {"/scan","completa"} gives "completa", {"/scan"}
        /// gives "" and {} gives null.
        /// </summary>
        private static string Arg(string[] args, string nome)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i].Equals(nome, StringComparison.OrdinalIgnoreCase))
                    return i + 1 < args.Length ? args[i + 1] : "";
            return null;
        }

        [STAThread]
        static void Main(string[] args)
        {
            Directory.CreateDirectory(DirDati);
            Directory.CreateDirectory(DirLocale);
            if (IsAdmin())
            {
                // I processi normali devono poter creare file nella cartella dei dati,
                // per esempio la richiesta di analizzare un file; quelli che ci sono restano loro vietati.
                try
                {
                    var da = Directory.GetAccessControl(DirDati);
                    // InheritanceFlags.None limits the rule to the folder itself, so it does not
                    // apply to the files or subfolders inside it.
                    da.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.CreateFiles, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    Directory.SetAccessControl(DirDati, da);
                }
                catch { }
            }
            // Must come before Collegamenti and Tray.Crea, which use the branded name.
            Marchio.Carica();
            Nome = Marchio.Nome;

            // Checked before the mutex, so a scheduled scan runs even while the main instance is
            // open. It exits without taking the mutex or creating the window, and an empty value
            // means "rapida".
            string daPianificata = Arg(args, "/scan");
            if (daPianificata != null)
            {
                try { Scansione.Pianificata(daPianificata == "" ? "rapida" : daPianificata); }
                catch (Exception e) { Log("Scansione pianificata: " + e); }
                return;
            }
            string daInvio = Arg(args, "/scanfile");
            bool inTray = Array.Exists(args, a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
            Mutex mux;
            bool primo;
            // primo is true only for the process that created the named mutex. If opening an
            // existing one is denied, the launch is treated as a later instance.
            try { mux = new Mutex(true, "SeldeZa_1", out primo); }
            catch (UnauthorizedAccessException) { mux = null; primo = false; }
            // Se il programma non è in esecuzione, si tenta l'avvio elevato: la
            // protezione gira come amministratore. Con /utente o /test si resta
            // senza elevazione; se l'avvio elevato fallisce si prosegue qui.
            if (primo && !IsAdmin() && !Array.Exists(args, a => a.Equals("/utente", StringComparison.OrdinalIgnoreCase) || a.Equals("/test", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // The mutex is released and disposed first so the elevated copy can become the
                    // first instance. If the start fails, for example when the UAC prompt is
                    // refused, the catch recreates the mutex and recomputes primo.
                    mux.ReleaseMutex(); mux.Dispose();
                    // Each argument is quoted, and its trailing backslashes are doubled so they do
                    // not escape the closing quote: C:\Dir\ becomes "C:\Dir\\".
                    string argomenti = string.Join(" ", Array.ConvertAll(args, x => "\"" + x + new string('\\', x.Length - x.TrimEnd('\\').Length) + "\""));
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, argomenti) { Verb = "runas", UseShellExecute = true });
                    return;
                }
                catch { mux = new Mutex(true, "SeldeZa_1", out primo); }
            }
            // A later instance opens no window. It leaves any /scanfile path in richiesta.txt and
            // sets SeldeZa_Mostra, the event the first instance waits on. If the event cannot be
            // opened because it is not yet created or access is denied, a message box appears
            // instead.
            if (!primo)
            {
                try
                {
                    if (!string.IsNullOrEmpty(daInvio)) File.WriteAllText(Path.Combine(DirDati, "richiesta.txt"), daInvio);
                    EventWaitHandle.OpenExisting("SeldeZa_Mostra", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize).Set();
                }
                catch { MessageBox.Show(Nome + " è già aperto.", Nome, MessageBoxButtons.OK, MessageBoxIcon.Information); }
                return;
            }
            if (!string.IsNullOrEmpty(daInvio))
            {
                try { File.WriteAllText(Path.Combine(DirDati, "richiesta.txt"), daInvio); } catch { }
            }
            // Modalità di prova: avvia solo il server HTTP e scrive porta e token
            // in test.txt, senza aprire la finestra.
            if (Array.Exists(args, a => a.Equals("/test", StringComparison.OrdinalIgnoreCase)))
            {
                Token = Guid.NewGuid().ToString("N");
                Server.Avvia();
                File.WriteAllText(Path.Combine(DirLocale, "test.txt"), Porta + " " + Token);
                // With no form, this loop runs until Application.Exit is called.
                Application.Run();
                return;
            }
            Collegamenti();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Token = Guid.NewGuid().ToString("N");
            Server.Avvia();

            var f = new Form();
            Finestra = f;
            f.Text = Nome;
            f.Width = 1320; f.Height = 860;
            f.MinimumSize = new Size(980, 640);
            f.StartPosition = FormStartPosition.CenterScreen;
            // The background matches the light or dark theme, so the form and the WebView2 default
            // colour agree before the page loads.
            f.BackColor = Ui.ScuroAttivo() ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
            // Icona della finestra: quella dell'eseguibile.
            try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            f.HandleCreated += delegate { Ui.BarraScura(f.Handle); };
            // Reading Handle creates the window handle now, even on the /tray path where the form
            // is never shown. HandleCreated is subscribed just before, so Ui.BarraScura runs for
            // this handle.
            IntPtr maniglia = f.Handle; GC.KeepAlive(maniglia);

            Tray.Crea();
            Protezione.Avvia();
            Aggiornamenti.AvviaAutomatico();
            f.FormClosing += delegate (object s, FormClosingEventArgs e)
            {
                // Con la protezione in tempo reale si resta in tray anche
                // se l'utente chiude la finestra.
                if (!Uscita && e.CloseReason == CloseReason.UserClosing && Protezione.Attiva)
                {
                    e.Cancel = true;
                    f.Hide();
                    // The tray notice appears only the first time, after which avvisoTray is
                    // stored as true. A missing value reads as false.
                    if (!Convert.ToBoolean(Imp.Leggi("avvisoTray") ?? false))
                    {
                        Imp.Scrivi("avvisoTray", true);
                        Tray.Avviso(Nome + " resta attivo", "La protezione continua qui vicino all'orologio. Clic sull'icona per riaprire.", false);
                    }
                }
            };
            // In ascolto dell'istanza successiva: se qualcuno rilancia il
            // programma (per esempio dal collegamento sul desktop),
            // riappare la finestra invece di un secondo processo.
            var sicurezza = new EventWaitHandleSecurity();
            // Authenticated users get only Modify and Synchronize, the rights an unelevated later
            // launch asks for to open and Set the event. Administrators get full control.
            sicurezza.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            sicurezza.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool nuovo;
            // AutoReset: each Set wakes the waiting thread once and then resets, so one relaunch
            // shows the window once. The background thread ends with the process.
            var segnale = new EventWaitHandle(false, EventResetMode.AutoReset, "SeldeZa_Mostra", out nuovo, sicurezza);
            new Thread(delegate () { while (true) { segnale.WaitOne(); Ui.Mostra(null); } }) { IsBackground = true }.Start();

            string url = "http://127.0.0.1:" + Porta + "/";
            var wv = new Microsoft.Web.WebView2.WinForms.WebView2();
            Web = wv;
            wv.Dock = DockStyle.Fill;
            wv.DefaultBackgroundColor = f.BackColor;
            f.Controls.Add(wv);

            bool caricato = false;
            // Runs at most once, because caricato stops a second call from either Shown or
            // Ui.Carica. Being async void, it handles its own errors in the try below.
            Action carica = async delegate
            {
                if (caricato) return;
                caricato = true;
                try
                {
                    // The user data folder is under the per-user DirLocale.
                    var ambiente = await CoreWebView2Environment.CreateAsync(null, Path.Combine(DirLocale, "WebView2"));
                    await wv.EnsureCoreWebView2Async(ambiente);
                    wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    wv.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    // Requests for new windows are cancelled, and their URI is passed to Ui.Apri.
                    wv.CoreWebView2.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e)
                    {
                        e.Handled = true;
                        Ui.Apri(e.Uri);
                    };
                    wv.CoreWebView2.Navigate(url);
                }
                catch (Exception e)
                {
                    // Without WebView2, the form shrinks to a label and the interface opens in
                    // Edge app mode; if msedge.exe cannot be started, Ui.Apri gets the URL.
                    App.Log("WebView2 non disponibile: " + e.Message);
                    f.Controls.Remove(wv);
                    var l = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11), Text = Nome + " è aperto in una finestra di Microsoft Edge.\r\nChiudi questa finestra per uscire dal programma." };
                    f.Controls.Add(l);
                    f.Width = 560; f.Height = 220;
                    try { Process.Start("msedge.exe", "--app=" + url); }
                    catch { Ui.Apri(url); }
                }
            };
            // Ui gets the same guarded delegate, so on the /tray path, where Shown has not fired,
            // the page can still be loaded once.
            Ui.Carica = carica;
            f.Shown += delegate { carica(); };
            // /tray runs without a main form and ends only on Application.Exit, while Run(f) ends
            // when f closes.
            if (inTray) Application.Run();
            else Application.Run(f);

            // Reached when the message loop ends, for example after Tray.Esci calls
            // Application.Exit.
            Protezione.Ferma();
            Tray.Rimuovi();
            Server.Ferma();
            // Keeps the mutex reachable until here, so it cannot be collected and its name freed
            // while the program runs.
            GC.KeepAlive(mux);
        }
    }
}
