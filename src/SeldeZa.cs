/*
 * Runs the local side of a desktop app whose HTML interface is served over HTTP on 127.0.0.1.
 * Server picks a free port, serves the page with a per-session token injected, and routes
 * token-bearing POSTs under /api/ to Api.Chiama, which reads its arguments through Req. Long
 * actions start through Lavori on background threads and return only a job id. The page then polls
 * "job" to read that Lavoro's state, progress and output, and can set its cancel flag. Ui brings
 * the window forward and runs dialogs on its thread, Imp and Eventi keep settings and history as
 * JSON files, and Cmd runs external programs and captures their output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SeldeZa
{
    // ==================================================================
    //  Finestra: aprila, falla vedere o porta pagina specifica.
    // ==================================================================
    public static class Ui
    {
        /// <summary>
        /// Mostra invokes it on every call, after activation and before any hash change, so a
        /// handler must tolerate being run repeatedly.
        /// </summary>
        public static Action Carica; // popola la finestra appena e' visibile

        /// <summary>
        /// BarraScura passes a 4-byte int by reference here, matching the size argument it sends.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int attr,
            ref int val, int size);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        /// <summary>
        /// Reads AppsUseLightTheme under the current user's Personalize key, and only a present
        /// value equal to 0 counts as dark. A missing key or value, or any read or conversion
        /// error, gives false, so the light appearance is the default.
        /// </summary>
        public static bool ScuroAttivo()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = k == null ? null : k.GetValue("AppsUseLightTheme");
                    return v != null && Convert.ToInt32(v) == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Acts only when ScuroAttivo is true, setting DWM attribute 20 to 1 on the given handle.
        /// The returned result is ignored and exceptions are swallowed, so where the call is
        /// refused the title bar just stays as it was.
        /// </summary>
        public static void BarraScura(IntPtr h)
        {
            if (!ScuroAttivo()) return;
            int on = 1;
            try { DwmSetWindowAttribute(h, 20, ref on, 4); } catch { }
        }

        /// <summary>
        /// Callable from any thread: off the window thread the work is posted with BeginInvoke, so
        /// the caller does not wait. Does nothing when App.Finestra is null. A given pagina becomes
        /// the page's location hash, e.g. "scansione" sets it to "#scansione", serialized before it
        /// is placed in the script.
        /// </summary>
        public static void Mostra(string pagina = null)
        {
            Form f = App.Finestra;
            if (f == null) return;
            Action azione = delegate
            {
                if (!f.Visible) f.Show();
                // A minimized window is restored first so that Activate and SetForegroundWindow
                // bring it into view.
                if (f.WindowState == FormWindowState.Minimized)
                    f.WindowState = FormWindowState.Normal;
                f.Activate();
                SetForegroundWindow(f.Handle);
                if (Carica != null) Carica();
                // The hash change is sent only once the web view's core exists; before that the
                // requested page is dropped without notice.
                if (pagina != null && App.Web != null && App.Web.CoreWebView2 != null)
                    App.Web.CoreWebView2.ExecuteScriptAsync(
                        "location.hash=" + App.Json.Serialize("#" + pagina));
            };
            // Any error from invoking or running the action is swallowed.
            try
            {
                if (f.InvokeRequired) f.BeginInvoke(azione);
                else azione();
            }
            catch { }
        }

        /// <summary>
        /// Hands the string to the shell, so a path opens with its associated program and a URL in
        /// the default browser. Failures are only logged.
        /// </summary>
        public static void Apri(string cosa)
        {
            try { Process.Start(new ProcessStartInfo(cosa) { UseShellExecute = true }); }
            catch (Exception e) { App.Log("Apri " + cosa + ": " + e.Message); }
        }

        /// <summary>
        /// An existing file is selected in a new Explorer window and an existing folder is opened.
        /// Any other path does nothing, and errors are swallowed.
        /// </summary>
        public static void MostraNelFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path))
                    Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Runs fn synchronously on the window thread through Invoke when needed and hands back its
        /// result, so dialogs opened from request or job threads are owned by the window. With no
        /// window, fn runs on the caller's thread.
        /// </summary>
        static T SuFinestra<T>(Func<T> fn)
        {
            T r = default(T);
            Action a = delegate { r = fn(); };
            if (App.Finestra != null && App.Finestra.InvokeRequired)
                App.Finestra.Invoke(a);
            else a();
            return r;
        }

        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string ScegliCartella(string titolo)
        {
            return SuFinestra(delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog
                {
                    Description = titolo, ShowNewFolderButton = false
                })
                    return d.ShowDialog(App.Finestra) == DialogResult.OK ? d.SelectedPath : null;
            });
        }

        /// <summary>
        /// Returns every selected file, each of which must exist, or null on cancel.
        /// </summary>
        public static string[] ScegliFile(string titolo)
        {
            return SuFinestra(delegate
            {
                using (OpenFileDialog d = new OpenFileDialog
                {
                    Title = titolo, Multiselect = true, CheckFileExists = true
                })
                    return d.ShowDialog(App.Finestra) == DialogResult.OK ? d.FileNames : null;
            });
        }
    }

    // ==================================================================
    //  Richieste dall'interfaccia
    // ==================================================================
    public class Req
    {
        public Dictionary<string, object> D;
        /// <summary>
        /// A null body becomes an empty dictionary, so D is never null and every getter below
        /// simply finds no key.
        /// </summary>
        public Req(Dictionary<string, object> d) { D = d ?? new Dictionary<string, object>(); }
        /// <summary>
        /// A missing key or a null value gives def. Anything else goes through Convert.ToString, so
        /// the number 5 gives "5".
        /// </summary>
        public string S(string k, string def = "")
        {
            object v; return D.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : def;
        }
        /// <summary>
        /// A failed conversion also gives def, e.g. "abc" gives def while "12" gives 12.
        /// </summary>
        public long N(string k, long def = 0)
        {
            object v; if (D.TryGetValue(k, out v) && v != null) { try { return Convert.ToInt64(v); } catch { } }
            return def;
        }
        /// <summary>
        /// Only a real boolean true counts; the string "true" or the number 1 gives false.
        /// </summary>
        public bool B(string k) { object v; return D.TryGetValue(k, out v) && v is bool && (bool)v; }
        /// <summary>
        /// Accepts any non-string enumerable, such as a JSON array, skips null items and converts
        /// the rest to strings. A single string, a missing key or any other value gives an empty
        /// list, never null.
        /// </summary>
        public List<string> L(string k)
        {
            List<string> r = new List<string>();
            object v;
            if (D.TryGetValue(k, out v) && v is System.Collections.IEnumerable e && !(v is string))
                foreach (object o in e)
                    if (o != null) r.Add(Convert.ToString(o));
            return r;
        }
    }

    // ==================================================================
    //  Lavori in corso: la finestra li legge con polling
    // ==================================================================
    public class Lavoro
    {
        /// <summary>
        /// Ten hex characters from a fresh GUID. This is the key in Lavori and the id the page
        /// polls with.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N").Substring(0, 10);
        /// <summary>
        /// Lavori.Avvia changes run to ok or annullato only if the body left it at run, so a body
        /// may set its own final state.
        /// </summary>
        public string Stato = "run"; // run | ok | err | annullato
        /// <summary>
        /// Set to 1 by Lavori.Avvia when the body returns normally.
        /// </summary>
        public double Prog;
        public string Msg = "";
        /// <summary>
        /// The "job" action copies this under a lock on the same object that Riga uses.
        /// </summary>
        public StringBuilder Testo = new StringBuilder();
        /// <summary>
        /// The "job" action reports this only after Stato has left run.
        /// </summary>
        public object Risultato;
        /// <summary>
        /// Set by "job/annulla" from a request thread and read by the running body and by
        /// Cmd.Esegui. It is volatile so the job thread sees the change.
        /// </summary>
        public volatile bool Annulla;

        /// <summary>
        /// Appends one line. Once the text passes 200000 characters the first 50000 are dropped, so
        /// the oldest retained line may start mid-line.
        /// </summary>
        public void Riga(string s)
        {
            lock (Testo)
            {
                Testo.AppendLine(s);
                if (Testo.Length > 200000) Testo.Remove(0, 50000);
            }
        }
    }

    public static class Lavori
    {
        /// <summary>
        /// No member of this class removes entries, so each started job stays findable for the life
        /// of the process.
        /// </summary>
        static readonly Dictionary<string, Lavoro> tutti = new Dictionary<string, Lavoro>();
        /// <summary>
        /// Registers the job before its thread starts, so the returned id can be polled at once.
        /// The thread is a background thread, so it does not keep the process alive. It uses a
        /// single-threaded apartment for bodies whose components require one.
        /// </summary>
        public static Lavoro Avvia(Action<Lavoro> fn)
        {
            Lavoro l = new Lavoro();
            lock (tutti) tutti[l.Id] = l;
            Thread t = new Thread(delegate ()
            {
                // An exception sets err with its message and logs the full exception. Prog then
                // stays wherever the body left it.
                try { fn(l); if (l.Stato == "run") l.Stato = l.Annulla ? "annullato" : "ok"; l.Prog = 1; }
                catch (Exception e) { l.Stato = "err"; l.Msg = e.Message; App.Log("Lavoro: " + e); }
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return l;
        }
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public static Lavoro Trova(string id)
        {
            Lavoro l; lock (tutti) { tutti.TryGetValue(id, out l); }
            return l;
        }
    }

    // ==================================================================
    //  Impostazioni e storico
    // ==================================================================
    public static class Imp
    {
        static string File_ { get { return Path.Combine(App.DirDati, "impostazioni.json"); } }
        /// <summary>
        /// Cached settings, loaded on first access. Scrivi replaces this object and does not edit
        /// it in place.
        /// </summary>
        static Dictionary<string, object> d;
        static readonly object lk = new object();

        /// <summary>
        /// Loads lazily under the lock. A missing, unreadable or invalid file gives an empty set,
        /// and that empty set is cached, so the file is not read again while the process runs.
        /// </summary>
        public static Dictionary<string, object> Tutte()
        {
            lock (lk)
            {
                if (d == null)
                {
                    try { d = File.Exists(File_) ? App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(File_)) : null; }
                    catch { d = null; }
                    if (d == null) d = new Dictionary<string, object>();
                }
                return d;
            }
        }
        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        public static object Leggi(string k) { object v; Tutte().TryGetValue(k, out v); return v; }
        /// <summary>
        /// A stored value that is not a boolean falls back to def.
        /// </summary>
        public static bool Si(string k, bool def) { object v = Leggi(k); return v is bool ? (bool)v : def; }
        /// <summary>
        /// Reads a list setting through Req.L, so a missing key gives an empty list.
        /// </summary>
        public static List<string> Lista(string k) { return new Req(Tutte()).L(k); }
        public static void Scrivi(string k, object v)
        {
            lock (lk)
            {
                // A changed copy replaces the set, so a caller still reading or serializing the old
                // one never sees it change. The whole set is rewritten on every change; a failed
                // write keeps the change in memory only.
                d = new Dictionary<string, object>(Tutte()) { [k] = v };
                try { File.WriteAllText(File_, App.Json.Serialize(d)); } catch { }
            }
        }
    }

    public static class Eventi
    {
        static string File_ { get { return Path.Combine(App.DirDati, "eventi.json"); } }
        static readonly object lk = new object();

        /// <summary>
        /// Reads and parses the whole file on every call, newest entry first as Aggiungi stores it.
        /// A missing file or a file that parses to null gives an empty list, and so does any other
        /// failure unless the read-error case applies.
        /// </summary>
        public static List<Dictionary<string, object>> Tutti(bool perAggiungere = false)
        {
            lock (lk)
            {
                try
                {
                    if (File.Exists(File_))
                        return App.Json.Deserialize<List<Dictionary<string, object>>>(
                            File.ReadAllText(File_, Encoding.UTF8)) ?? new List<Dictionary<string, object>>();
                }
                // A file that exists but cannot be read gives no list to add to, so the history
                // it holds is not overwritten.
                catch (Exception e) when (perAggiungere && (e is IOException || e is UnauthorizedAccessException)) { return null; }
                catch { }
                return new List<Dictionary<string, object>>();
            }
        }
        public static void Aggiungi(string tipo, string titolo, string dettaglio, string livello = "info")
        {
            // The lock is held across read, insert and write, so concurrent calls do not drop each
            // other's entry. The lock is reentrant, so Tutti taking the same lock does not block.
            lock (lk)
            {
                List<Dictionary<string, object>> tutti = Tutti(true);
                if (tutti == null) return;
                // New entries go to the front with a local time stamp, and a null dettaglio is
                // stored as an empty string.
                tutti.Insert(0, new Dictionary<string, object>
                {
                    {"data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}, {"tipo", tipo},
                    {"titolo", titolo}, {"dettaglio", dettaglio ?? ""}, {"livello", livello}
                });
                // Keeps the newest 800 entries; e.g. 801 after the insert drops the single oldest.
                if (tutti.Count > 800) tutti.RemoveRange(800, tutti.Count - 800);
                // A failed write is ignored, so that entry is lost.
                try { File.WriteAllText(File_, App.Json.Serialize(tutti), Encoding.UTF8); } catch { }
            }
        }
        public static void Svuota()
        {
            // Deleting the file empties the history; a file that is already absent is not an error
            // for File.Delete.
            lock (lk) { try { File.Delete(File_); } catch { } }
        }
    }

    // ==================================================================
    //  Eseguire programmi e script in modo sicuro e con CODICI veri.
    // ==================================================================
    public static class Cmd
    {
        /// <summary>
        /// Same as the overload below, with the exit code discarded.
        /// </summary>
        public static string Esegui(string exe, string args, int timeoutMs = 120000, Lavoro l = null, Encoding enc = null)
        {
            int codice; return Esegui(exe, args, out codice, timeoutMs, l, enc);
        }

        /// <summary>
        /// codice stays -1 when the process was killed or its exit code could not be read. If the
        /// program cannot be started, the exception reaches the caller. Standard output and
        /// standard error feed one buffer in arrival order, so their lines can interleave.
        /// </summary>
        public static string Esegui(string exe, string args, out int codice,
            int timeoutMs = 120000, Lavoro l = null, Encoding enc = null)
        {
            codice = -1;
            // Both streams are decoded as UTF-8 unless enc is given, e.g. Oem for console tools
            // that write in the OEM code page.
            ProcessStartInfo si = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = (enc == null ? Encoding.UTF8 : enc),
                StandardErrorEncoding = (enc == null ? Encoding.UTF8 : enc)
            };
            StringBuilder sb = new StringBuilder();
            using (Process p = new Process { StartInfo = si })
            {
                // Runs on the reader threads of both streams, hence the lock on sb. A null Data
                // marks the end of a stream and is skipped.
                DataReceivedEventHandler onData = delegate (object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (sb) sb.AppendLine(e.Data);
                    if (l != null) l.Riga(e.Data);
                };
                p.OutputDataReceived += onData;
                p.ErrorDataReceived += onData;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                DateTime t0 = DateTime.Now;
                DateTime fine = t0.AddMilliseconds(timeoutMs);
                bool scaduto = false;
                // Polls every 300 ms so that the deadline and the job's cancel flag are noticed;
                // the default 120000 ms allows about 400 polls. Either one kills the process.
                while (!p.WaitForExit(300))
                {
                    if (DateTime.Now > fine || (l != null && l.Annulla))
                    { try { p.Kill(); } catch { } scaduto = true; break; }
                }
                // After an exit the untimed wait also waits for the asynchronous readers to reach
                // the end of the output; after a kill a short extra wait lets them flush the last
                // lines into the buffer.
                try { if (scaduto) p.WaitForExit(2000); else p.WaitForExit(); } catch { }
                // The exit code is read only after a normal exit, so a killed run keeps -1.
                try { if (!scaduto) codice = p.ExitCode; } catch { }
            }
            string r;
            lock (sb) r = sb.ToString();
            return r;
        }

        /// <summary>
        /// Prefixes the script with settings that silence progress output and switch console output
        /// to UTF-8. It then passes the script as -EncodedCommand, which takes Base64 of UTF-16LE
        /// text, so quotes and newlines need no escaping. The exit code is discarded.
        /// </summary>
        public static string PowerShell(string script, int timeoutMs = 120000)
        {
            string pre = "$ProgressPreference='SilentlyContinue';" +
                         "[Console]::OutputEncoding=[Text.Encoding]::UTF8;";
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(pre + script));
            return Esegui("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64,
                timeoutMs, null, null);
        }

        /// <summary>
        /// Removes carriage returns, splits on newlines and drops blank or whitespace-only lines.
        /// The remaining lines keep their spaces, and null yields nothing. Evaluation is lazy.
        /// </summary>
        public static IEnumerable<string> Righe(string s)
        {
            foreach (string r in (s ?? "").Replace("\r", "").Split('\n'))
                if (r.Trim().Length > 0) yield return r;
        }

        public static Encoding Oem
        {
            // Uses the current culture's OEM code page, and falls back to Encoding.Default if that
            // encoding cannot be created.
            get { try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); } catch { return Encoding.Default; } }
        }
    }

    // ==================================================================
    //  Il server: serve l'interfaccia e riceve i comandi in sola
    //  127.0.0.1 con un token per-sessione.
    // ==================================================================
    public static class Server
    {
        static HttpListener http;
        /// <summary>
        /// Page text, read from the embedded resource on the first request for the root and reused
        /// after that.
        /// </summary>
        static string pagina;

        /// <summary>
        /// Tries ports 47851 to 47869 in order and keeps the first where the listener starts,
        /// recording it in App.Porta. If none of these 19 ports works, it throws. A background
        /// thread then accepts requests and queues each one to the thread pool, so one slow action
        /// does not hold up the others.
        /// </summary>
        public static void Avvia()
        {
            for (int p = 47851; p < 47870; p++)
            {
                try
                {
                    HttpListener h = new HttpListener();
                    h.Prefixes.Add("http://127.0.0.1:" + p + "/");
                    h.Start(); http = h; App.Porta = p; break;
                }
                catch { }
            }
            if (http == null) throw new Exception("Nessuna porta libera");
            new Thread(delegate ()
            {
                // The loop ends once the listener stops. An exception from GetContext, such as the
                // one after Ferma, is swallowed and the condition is checked again.
                while (http != null && http.IsListening)
                {
                    try
                    {
                        HttpListenerContext c = http.GetContext();
                        ThreadPool.QueueUserWorkItem(delegate { Gestisci(c); });
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stopping the listener ends the accept loop. Errors, including a listener never started,
        /// are swallowed.
        /// </summary>
        public static void Ferma() { try { http.Stop(); } catch { } }

        /// <summary>
        /// Sends the whole body with its length and closes the stream. The headers forbid caching
        /// and content-type guessing, and write errors are ignored.
        /// </summary>
        static void Invia(HttpListenerContext c, int code, string tipo, byte[] b)
        {
            try
            {
                c.Response.StatusCode = code; c.Response.ContentType = tipo;
                c.Response.Headers["Cache-Control"] = "no-store";
                c.Response.Headers["X-Content-Type-Options"] = "nosniff";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.OutputStream.Close();
            }
            catch { }
        }

        static void Gestisci(HttpListenerContext c)
        {
            string percorso = c.Request.Url.AbsolutePath;
            if (c.Request.UserHostName != "127.0.0.1:" + App.Porta)
            { Invia(c, 403, "text/plain", Encoding.UTF8.GetBytes("no")); return; }

            // The page itself needs no token, since this response is what delivers it.
            if (percorso == "/" || percorso == "/index.html")
            {
                if (pagina == null)
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html"))
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8)) pagina = r.ReadToEnd();
                // The token, the version and Marchio.Dati are put into a script that replaces the
                // <!--MIBEVO-BOOT--> marker. The token goes in raw between single quotes.
                string boot = "<script>window.MIBEVO_LOCALE={t:'" + App.Token + "',v:'" + App.Versione + "',m:" + App.Json.Serialize(Marchio.Dati()) + "};</script>";
                Invia(c, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(pagina.Replace("<!--MIBEVO-BOOT-->", boot)));
                return;
            }
            // Every other request must be a POST under /api/ carrying the session token in X-T.
            // Any mismatch answers 404, the same as an unknown path.
            if (!percorso.StartsWith("/api/") || c.Request.HttpMethod != "POST"
                || c.Request.Headers["X-T"] != App.Token)
            { Invia(c, 404, "text/plain", Encoding.UTF8.GetBytes("404")); return; }

            object risposta;
            try
            {
                string corpo;
                using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
                // An empty or blank body becomes an empty Req. The action name is the path after
                // "/api/", e.g. /api/job/annulla gives "job/annulla".
                Req req = new Req(string.IsNullOrWhiteSpace(corpo) ? null : App.Json.Deserialize<Dictionary<string, object>>(corpo));
                risposta = Api.Chiama(percorso.Substring(5), req);
            }
            catch (Exception e) { App.Log("API " + percorso + ": " + e); risposta = new { errore = e.Message }; }
            // Failures, including an unknown action name, are still answered with status 200 and
            // an errore field, so the page has to check for that field.
            Invia(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(App.Json.Serialize(risposta)));
        }
    }

    // ==================================================================
    //  Le azioni che l'interfaccia puo' chiedere.
    // ==================================================================
    public static class Api
    {
        /// <summary>
        /// Long actions answer only with the job id, which the page then passes to "job".
        /// </summary>
        static object Job(Lavoro l) { return l.Id; }

        /// <summary>
        /// Maps an action name to its handler and returns an object to serialize. A name not listed
        /// here throws, and Gestisci turns that into an errore reply.
        /// </summary>
        public static object Chiama(string nome, Req r)
        {
            switch (nome)
            {
                // ---------------------------------------------------- stato
                case "info":
                    // richiesta.txt is read and then deleted, so its trimmed text reaches only the
                    // first info call, as apri.
                    string apri = null; string lp = Path.Combine(App.DirDati, "richiesta.txt");
                    try { if (File.Exists(lp)) { apri = File.ReadAllText(lp).Trim(); File.Delete(lp); } }
                    catch { }
                    return new
                    {
                        admin = App.IsAdmin(), versione = App.Versione, pc = Environment.MachineName,
                        utente = Environment.UserName, os = Sicurezza.NomeOs(), dati = App.DirDati, apri = apri,
                        marchio = Marchio.Dati()
                    };
                case "job":
                    Lavoro l = Lavori.Trova(r.S("id"));
                    if (l == null) return new { errore = "Lavoro non trovato" };
                    string testo;
                    lock (l.Testo) testo = l.Testo.ToString();
                    // Only the last 20000 characters of the log are sent on each poll.
                    if (testo.Length > 20000) testo = testo.Substring(testo.Length - 20000);
                    return new { cosa = l.Stato, prog = l.Prog, msg = l.Msg,
                                 risultato = l.Stato == "run" ? null : l.Risultato, testo = testo };
                case "job/annulla":
                    // An unknown id is ignored and still answered with ok.
                    Lavoro l2 = Lavori.Trova(r.S("id")); if (l2 != null) l2.Annulla = true;
                    return new { ok = true };

                case "apri": Ui.Apri(r.S("cosa")); return new { ok = true };
                case "mostra": Ui.MostraNelFile(r.S("path")); return new { ok = true };
                case "scegli/cartella":
                    return new { path = Ui.ScegliCartella(r.S("titolo", "Scegli la cartella da controllare")) };
                case "scegli/file":
                    return new { paths = Ui.ScegliFile(r.S("titolo", "Scegli i file da controllare")) };
                case "riavvia-admin":
                    try
                    {
                        // Starts an elevated copy through the runas verb, and this instance exits
                        // only if that start succeeds. If the elevation prompt is declined,
                        // Process.Start throws and this instance keeps running.
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath)
                        { Verb = "runas", UseShellExecute = true });
                        Tray.Esci();
                    }
                    catch { }
                    return new { ok = true };
                case "esci": Tray.Esci(); return new { ok = true };

                // ---------------------------------------------------- scansione
                case "panoramica":
                    return Panoramica.Stato();
                case "scansione/avvia":
                    string tipo = r.S("tipo", "rapida");
                    // tipo is read now. The path and engine lists are read from the same request
                    // when the job body runs.
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { Scansione.Esegui(l3, tipo, r.L("percorsi"), r.L("motori")); }));
                case "scansione/ultima":
                    return Scansione.Ultima();
                case "scansione/agisci":
                    return Scansione.Agisci(r.L("id"), r.S("azione"));
                case "sospetti/agisci":
                    return SospettiRecenti.Agisci(r.L("id"), r.S("azione"));

                // ---------------------------------------------------- licenza
                case "licenza/stato":
                    return Licenza.Imposta(r.B("bloccata"), r.S("stato"), r.S("scade"));

                // ---------------------------------------------------- quarantena
                case "quarantena": return Quarantena.Elenco();
                case "quarantena/ripristina": return Quarantena.Ripristina(r.L("id"), r.B("eccezione"));
                case "quarantena/elimina": return Quarantena.Elimina(r.L("id"));

                // ---------------------------------------------------- protezione
                case "protezione": return Protezione.Stato();
                case "protezione/imposta": return Protezione.Imposta(r.S("chiave"), r.B("valore"));
                // minuti defaults to 15 and is cast from long to int.
                case "protezione/pausa": Protezione.Pausa((int)r.N("minuti", 15)); return Protezione.Stato();

                // ---------------------------------------------------- aggiornamenti
                case "aggiornamenti":
                    return Aggiornamenti.Stato();
                case "aggiornamenti/ora":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { Aggiornamenti.Esegui(l3, true); }));
                case "aggiornamenti/imposta":
                    // Clamps the interval to 1 to 24 hours with a default of 4, e.g. 0 becomes 1
                    // and 48 becomes 24.
                    Imp.Scrivi("aggiornaOre", (int)Math.Max(1, Math.Min(24, r.N("ore", 4))));
                    return Aggiornamenti.Stato();

                // ---------------------------------------------------- motori
                case "clamav/installa":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { Motori.ClamInstalla(l3); }));
                case "clamav/rimuovi": return Motori.ClamRimuovi();
                case "defender": return Motori.DefenderStato(true);
                case "defender/offline": return Motori.DefenderOffline();
                case "defender/storico":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { l3.Risultato = Motori.DefenderStorico(); }));

                // ---------------------------------------------------- sicurezza del PC
                case "sicurezza":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { l3.Risultato = Sicurezza.Controllo(l3); }));
                case "sicurezza/ripara":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { Sicurezza.Ripara(l3, r.S("id")); }));
                case "pup":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { l3.Risultato = Sicurezza.Pup(l3); }));
                case "pup/disinstalla":
                    return Sicurezza.Disinstalla(r.S("comando"));
                case "avvio":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { l3.Risultato = Sicurezza.Avvio(l3); }));
                case "avvio/disattiva":
                    return Sicurezza.AvvioDisattiva(r.S("id"));
                case "web":
                    return Web.Stato();
                case "web/imposta":
                    return Web.Imposta(r.S("chiave"), r.B("valore"));
                case "web/link":
                    return Web.ControllaLink(r.S("url"));
                case "firewall":
                    return Sicurezza.Firewall();
                case "firewall/attiva":
                    return Sicurezza.FirewallAttiva();
                case "firewall/blocca":
                    string exe = r.S("exe");
                    // With no exe given, the user picks a file on the window thread and the first
                    // selected one is used. Cancelling leaves exe empty. The block flag passed on
                    // is the inverse of sblocca.
                    if (exe == "") { string[] f2 = Ui.ScegliFile("Scegli il programma a cui bloccare internet"); exe = (f2 == null || f2.Length == 0) ? "" : f2[0]; }
                    return Sicurezza.FirewallBlocca(exe, !r.B("sblocca"));
                case "ransomware": return Ransomware.Stato();
                case "ransomware/imposta": return Ransomware.Imposta(r.S("chiave"), r.B("valore"));
                case "ransomware/cartella":
                    // A cancelled dialog passes null.
                    return Ransomware.AggiungiCartella(Ui.ScegliCartella("Scegli la cartella da proteggere"));

                // ---------------------------------------------------- telefono
                case "telefono": return Telefono.Stato();
                case "telefono/installa":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { Telefono.Installa(l3); }));
                case "telefono/controlla":
                    return Job(Lavori.Avvia(delegate (Lavoro l3) { l3.Risultato = Telefono.Controlla(l3, r.S("serial")); }));
                case "telefono/rimuovi":
                    return Telefono.Rimuovi(r.S("serial"), r.S("pacchetto"));

                // ---------------------------------------------------- pianificata
                case "pianifica": return Pianifica.Stato();
                case "pianifica/imposta":
                    return Pianifica.Imposta(r.S("frequenza"), r.S("ora"), r.S("tipo", "rapida"));

                // ---------------------------------------------------- eccezioni
                case "eccezioni":
                    return new { lista = Imp.Lista("eccezioni") };
                case "eccezioni/salva":
                    Imp.Scrivi("eccezioni", r.L("eccezioni"));
                    return new { ok = true };

                // ---------------------------------------------------- impostazioni
                case "impostazioni":
                    return Imp.Tutte();
                case "impostazioni/salva":
                    // valore is stored as given, whatever its JSON type. For the two integration
                    // keys the same value is read again as a strict boolean and applied at once.
                    object v; r.D.TryGetValue("valore", out v);
                    Imp.Scrivi(r.S("chiave"), v);
                    if (r.S("chiave") == "menuContestuale") Integrazione.MenuContestuale(r.B("valore"));
                    if (r.S("chiave") == "avvioWindows") Integrazione.AvvioConWindows(r.B("valore"));
                    return new { ok = true };
                case "eventi":
                    return new { tutti = Eventi.Tutti() };
                case "eventi/svuota":
                    Eventi.Svuota(); return new { ok = true };

                // ---------------------------------------------------- varie
                case "segnala-file":
                    return Aggiornamenti.SegnalaFile(r.S("path"), r.S("nota"));
            }
            throw new Exception("Funzione sconosciuta: " + nome);
        }
    }

    // ==================================================================
    //  I trovati
    // ==================================================================
    public class Trovato
    {
        /// <summary>
        /// Twelve hex characters from a new GUID, different for each instance.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string File;
        public string Minaccia;
        public string Motore;
        public string Tipo = "file";
        public string Livello;
        public int Punti;
        public string Motivo;
        public string Sha256;
        public long Byte_;
        public string Comando;
    }
}
