/*
 * Three independent static helpers for a protection program. The first keeps a shared,
 * most-recent-first list of findings and applies user actions to chosen entries. The second
 * detects ransomware in two ways: it watches hidden bait files, and it counts bursts of renames to
 * unfamiliar extensions in the user's folders. When it raises an alarm it can kill and quarantine
 * recent unsigned processes. The third reports and toggles web-protection settings, inspects the
 * hosts file, and scores a pasted link offline with additive heuristics.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SeldeZa
{
    /// <summary>
    /// Holds at most 50 findings, newest first, with one entry per file path compared
    /// case-insensitively.
    /// </summary>
    public static class SospettiRecenti
    {
        /// <summary>
        /// Every read and write of this list, including the removal after an action, takes a lock
        /// on the list itself, so the watcher and UI threads can share it.
        /// </summary>
        static readonly List<Trovato> sospetti = new List<Trovato>();
        public static void Aggiungi(Trovato t)
        {
            lock (sospetti)
            {
                // Removing any older entry for the same path before inserting means a repeated
                // finding moves to the front instead of appearing twice.
                sospetti.RemoveAll(x => x.File.Equals(t.File, StringComparison.OrdinalIgnoreCase));
                sospetti.Insert(0, t);
                // Each call inserts exactly one item, so dropping index 50 is enough to bring the
                // count back to 50.
                if (sospetti.Count > 50) sospetti.RemoveAt(50);
            }
        }
        public static List<Trovato> Elenco()
        {
            lock (sospetti)
            {
                // Entries whose file no longer exists are pruned on every read, and callers get a
                // copy they can enumerate without holding the lock.
                sospetti.RemoveAll(x => !File.Exists(x.File));
                return sospetti.ToList();
            }
        }
        public static object Agisci(List<string> ids, string azione)
        {
            List<Trovato> da;
            // The chosen entries are copied under the lock and the actions run after it is
            // released; ids that match nothing are simply ignored.
            lock (sospetti) da = sospetti.Where(x => ids.Contains(x.Id)).ToList();
            int fatti = 0; List<string> err = new List<string>();
            foreach (var t in da)
            {
                try
                {
                    // Any other value of azione skips both branches and only drops the entry from
                    // the list, still counting it in fatti.
                    if (azione == "quarantena") Quarantena.Metti(t);
                    else if (azione == "eccezione")
                    {
                        // The exception list stores the hash when one is known and the path
                        // otherwise; Distinct keeps a repeated exception from being written twice.
                        var ex = Imp.Lista("eccezioni"); ex.Add(t.Sha256 ?? t.File); Imp.Scrivi("eccezioni", ex.Distinct().ToList());
                    }
                    // An entry is removed only when its action did not throw, so a failed entry
                    // stays listed and its message is returned in errori.
                    lock (sospetti) sospetti.Remove(t);
                    fatti++;
                }
                catch (Exception e) { err.Add(e.Message); }
            }
            return new { fatti = fatti, errori = err };
        }
    }

    /// <summary>
    /// Watchers live in guardie; the rename timestamps and the alarm time are shared by every
    /// watcher callback.
    /// </summary>
    public static class Ransomware
    {
        static readonly List<FileSystemWatcher> guardie = new List<FileSystemWatcher>();
        /// <summary>
        /// Holds the times of suspicious renames from all folder watchers together, so the
        /// threshold applies across folders.
        /// </summary>
        static readonly ConcurrentQueue<DateTime> modifiche = new ConcurrentQueue<DateTime>();
        /// <summary>
        /// Together with lkAllarme, this limits alarms to one every 30 seconds.
        /// </summary>
        static DateTime ultimoAllarme = DateTime.MinValue;
        static readonly object lkAllarme = new object();
        static string DirEsca { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "!MIBEVO-esca-non-toccare"); } }
        /// <summary>
        /// Existing watchers are always disposed first, so repeated calls never stack them, and
        /// turning protection off leaves none running.
        /// </summary>
        public static void Riavvia(bool on)
        {
            lock (guardie)
            {
                foreach (var w in guardie) { try { w.Dispose(); } catch { } }
                guardie.Clear();
                if (!on || !Imp.Si("ransomware", true)) return;
                // A failure to create the bait files is only logged, and watching the bait folder
                // is still attempted.
                try { CreaEsche(); } catch (Exception e) { App.Log("Esche: " + e.Message); }
                try
                {
                    var w = new FileSystemWatcher(DirEsca) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName };
                    // Changed and Deleted share this handler, so any write, resize or deletion of
                    // a bait file raises the alarm.
                    FileSystemEventHandler h = delegate(object s, FileSystemEventArgs e) { Allarme("Un programma ha modificato i file esca: " + e.Name); };
                    w.Changed += h; w.Deleted += h; w.Renamed += delegate(object s, RenamedEventArgs e) { Allarme("Un programma ha rinominato i file esca: " + e.OldName + " → " + e.Name); };
                    w.EnableRaisingEvents = true; guardie.Add(w);
                }
                catch (Exception e) { App.Log("Guardia esca: " + e.Message); }
                foreach (string dir in Cartelle())
                {
                    try
                    {
                        // With only FileName in the filter and only Renamed handled, the folder
                        // watchers react to renames alone; the 64 KB buffer limits overflow during
                        // large bursts.
                        var w = new FileSystemWatcher(dir) { IncludeSubdirectories = true, InternalBufferSize = 64 * 1024, NotifyFilter = NotifyFilters.FileName };
                        w.Renamed += delegate(object s, RenamedEventArgs e)
                        {
                            string ext = Path.GetExtension(e.FullPath);
                            // A rename is ignored when the new extension is empty or just ".", is
                            // in Normali, or equals the old one; "a.docx" renamed to
                            // "a.docx.locked" gives ".locked" and is counted.
                            if (ext.Length < 2 || Normali.Contains(ext) || String.Equals(ext, Path.GetExtension(e.OldFullPath), StringComparison.OrdinalIgnoreCase)) return;
                            modifiche.Enqueue(DateTime.Now);
                            // Timestamps older than 20 seconds are dequeued from the front, so the
                            // count that follows covers only the last 20 seconds.
                            DateTime t; while (modifiche.TryPeek(out t) && (DateTime.Now - t).TotalSeconds > 20) modifiche.TryDequeue(out t);
                            // For example, the 25th counted rename within 20 seconds triggers the
                            // alarm; further bursts inside the following 30 seconds are absorbed
                            // by the throttle in Allarme.
                            if (modifiche.Count >= 25) Allarme("Molti file rinominati con un'estensione sconosciuta (" + ext + ") in pochi secondi, in " + dir);
                        };
                        w.EnableRaisingEvents = true; guardie.Add(w);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Documents, Pictures and Desktop plus the user's extra folders, dropping empty or missing
        /// paths and case-insensitive duplicates.
        /// </summary>
        public static List<string> Cartelle()
        {
            var l = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.Personal), Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
            l.AddRange(Imp.Lista("cartelleProtette"));
            return l.Where(x => !String.IsNullOrEmpty(x) && Directory.Exists(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        static void CreaEsche()
        {
            // poche, nascoste, di nome verosimile, con contenuto finto (casuale, non compresso)
            var dir = Directory.CreateDirectory(DirEsca); dir.Attributes |= FileAttributes.Hidden;
            var r = new Random();
            foreach (var nome in new[] { "Contabilita 2026.xlsx", "Contratto firmato.docx", "Foto famiglia.jpg", "Password banca.txt" })
            {
                string f = Path.Combine(DirEsca, nome);
                // Bait files that already exist are not rewritten, so recreating the bait after a
                // restart or an alarm does not modify them.
                if (File.Exists(f)) continue;
                // Each bait file gets between 8192 and 16383 random bytes.
                var buf = new byte[8192 + r.Next(8192)]; r.NextBytes(buf);
                File.WriteAllBytes(f, buf);
            }
            File.WriteAllText(Path.Combine(DirEsca, "LEGGIMI.txt"), "Cartella di " + App.Nome + ": contiene file esca per riconoscere i ransomware.\r\nNon aprire e non modificare questi file: se un programma li tocca, l'antivirus lo blocca.\r\n");
        }
        static void Allarme(string motivo)
        {
            // The time check and the update happen under one lock, so simultaneous callbacks from
            // several watchers produce a single alarm.
            lock (lkAllarme) { if ((DateTime.Now - ultimoAllarme).TotalSeconds < 30) return; ultimoAllarme = DateTime.Now; }
            var fermati = Imp.Si("ransomwareBlocca", true) ? FermaSospetti() : new List<string>();
            Eventi.Aggiungi("minaccia", "ALLARME RANSOMWARE", motivo + (fermati.Count > 0 ? " · Fermati e messi in quarantena: " + String.Join(", ", fermati) : " · Nessun programma sospetto trovato da fermare"), "alto");
            Tray.Avviso("Possibile ransomware!", motivo + (fermati.Count > 0 ? "\nFermati: " + String.Join(", ", fermati) : "\nScollega internet e apri l'antivirus."), true, "ransomware");
            // The bait is recreated after an alarm so that deleted or renamed bait files are
            // restored for the next detection.
            try { CreaEsche(); } catch { }
        }
        // chi tocca le esche esce allo scoperto; i programmi firmati o di sistema non si toccano mai
        static List<string> FermaSospetti()
        {
            // Candidates are processes started within the last 15 minutes, other than this one,
            // located outside the Windows and Program Files folders, and without a valid
            // signature.
            var fatti = new List<string>();
            int mio = Process.GetCurrentProcess().Id;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
            // ProgramW6432 points to the 64-bit Program Files folder even from a 32-bit process;
            // the literal paths are used only when a variable is unset.
            string pf = (Environment.GetEnvironmentVariable("ProgramW6432") ?? "C:\\Program Files").ToLowerInvariant();
            string pf86 = (Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "C:\\Program Files (x86)").ToLowerInvariant();
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Reading StartTime or MainModule can throw for processes this one cannot
                    // inspect, and the outer catch then skips them.
                    if (p.Id == mio || (DateTime.Now - p.StartTime).TotalMinutes > 15) continue;
                    string f = p.MainModule.FileName, fl = f.ToLowerInvariant();
                    // Adding the separator makes the prefix match whole folders only, so
                    // "c:\windowsold\x.exe" is not excluded by "c:\windows".
                    if (fl.StartsWith(win + Path.DirectorySeparatorChar) || fl.StartsWith(pf + Path.DirectorySeparatorChar) || fl.StartsWith(pf86 + Path.DirectorySeparatorChar)) continue;
                    if (Firma.Verifica(f).Valida) continue;
                    // The process is ended before its file goes to quarantine; if quarantine
                    // fails, the name is still reported as stopped.
                    p.Kill();
                    fatti.Add(Path.GetFileName(f));
                    try { Quarantena.Metti(new Trovato { File = f, Minaccia = "Possibile ransomware", Motore = "Anti-ransomware", Livello = "alto", Punti = 90, Motivo = "Ha toccato i file esca o rinominato molti file" }); } catch { }
                }
                catch { }
            }
            return fatti;
        }
        // Accesso controllato alle cartelle: Windows si oppone ai cambiamenti del ransomware nelle cartelle dell'utente
        public static object Stato()
        {
            var d = Motori.DefenderStato(false) as Dictionary<string, object>;
            // windowsAttivo is -1 when the Defender state is missing or has no "cartelle" entry.
            int n = d != null && d.ContainsKey("cartelle") ? Convert.ToInt32(d["cartelle"]) : -1;
            return new { attiva = Imp.Si("ransomware", true), blocca = Imp.Si("ransomwareBlocca", true), cartelle = Cartelle(), esca = DirEsca, windowsAttivo = n, windowsDisponibile = Motori.DefenderUsabile(), admin = App.IsAdmin() };
        }
        public static object Imposta(string chiave, bool valore)
        {
            if (chiave == "accessoControllato")
            {
                if (!App.IsAdmin()) return new { errore = "Serve avviare il programma come amministratore" };
                // One PowerShell script toggles the feature and, when enabling it, adds every
                // protected folder and allows this executable. Single quotes are doubled for
                // PowerShell literals, and 'ok' is printed only if Set-MpPreference did not throw.
                string end = Cmd.PowerShell("try{Set-MpPreference -EnableControlledFolderAccess " + (valore ? "Enabled" : "Disabled") + " -ErrorAction Stop;"
                    + (valore ? String.Join("", Cartelle().Select(c => "Add-MpPreference -ControlledFolderAccessProtectedFolders '" + c.Replace("'", "''") + "' -ErrorAction SilentlyContinue;"))
                    + "Add-MpPreference -ControlledFolderAccessAllowedApplications '" + Application.ExecutablePath.Replace("'", "''") + "' -ErrorAction SilentlyContinue;" : "") + "'ok'}catch{$_.Exception.Message}", 60000);
                Motori.DefenderStato(true);
                // Success is judged by the output ending with "ok"; otherwise the trimmed output
                // becomes the error.
                if (!end.Trim().EndsWith("ok")) return new { errore = end.Trim() };
                Eventi.Aggiungi("protezione", "Accesso controllato alle cartelle " + (valore ? "attivato" : "disattivato"), "", valore ? "ok" : "medio");
                return Stato();
            }
            if (chiave != "ransomware" && chiave != "ransomwareBlocca") throw new Exception("Impostazione sconosciuta");
            // The two local settings are saved and the watchers are restarted with the current
            // protection state so the change takes effect at once.
            Imp.Scrivi(chiave, valore); Riavvia(Protezione.Attiva); return Stato();
        }
        public static object AggiungiCartella(string dir)
        {
            // An empty path changes nothing; a path that does not exist is stored but later
            // dropped by Cartelle.
            if (String.IsNullOrEmpty(dir)) return Stato();
            var l = Imp.Lista("cartelleProtette"); l.Add(dir);
            Imp.Scrivi("cartelleProtette", l.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            Riavvia(Protezione.Attiva); return Stato();
        }
        static readonly HashSet<string> Normali = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".jpg", ".jpeg", ".png", ".gif", ".txt", ".zip", ".rar", ".mp3", ".mp4", ".mov", ".psd", ".ai", ".odt", ".ods", ".csv", ".tmp", ".bak", ".heic", ".webp", ".svg", ".html", ".json", ".xml", ".ini", ".lnk", ".crdownload", ".part" };
    }

    public static class Web
    {
        // stato di ciò che Windows protegge già
        public static object Stato()
        {
            var d = Motori.DefenderStato(false) as Dictionary<string, object>;
            var q = new Req(d);
            string smart = null;
            try
            {
                // The Explorer value is read first and a policy value overrides it when present: 0
                // gives "Off" and anything else "Warn"; with neither, the result reports "Warn".
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"))
                    if (k != null) smart = Convert.ToString(k.GetValue("SmartScreenEnabled"));
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System"))
                    if (k != null && k.GetValue("EnableSmartScreen") != null) smart = Convert.ToInt32(k.GetValue("EnableSmartScreen")) == 0 ? "Off" : "Warn";
            }
            catch { }
            int domini = Firme.Domini.Count;
            return new { rete = q.N("rete", -1L), pua = q.N("pua", -1L), webUsabile = Motori.DefenderUsabile(), smartscreen = String.IsNullOrEmpty(smart) ? "Warn" : smart, download = Imp.Si("controlloDownload", true), domini = domini, dominiVer = Firme.DominiVersione, admin = App.IsAdmin(), hosts = HostsModificato() };
        }
        public static object Imposta(string chiave, bool valore)
        {
            // The download check is a setting of this program only, so it needs no administrator
            // rights.
            if (chiave == "download") { Imp.Scrivi("controlloDownload", valore); return Stato(); }
            if (!App.IsAdmin()) return new { errore = "Serve avviare il programma come amministratore" };
            string cmd = null;
            if (chiave == "rete") cmd = "Set-MpPreference -EnableNetworkProtection " + (valore ? "Enabled" : "Disabled");
            else if (chiave == "pua") cmd = "Set-MpPreference -PUAProtection " + (valore ? "Enabled" : "Disabled");
            else if (chiave == "smartscreen")
            {
                // SmartScreenEnabled è una scelta del sistema, non carica motori: si scrive e basta
                try
                {
                    using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer"))
                        k.SetValue("SmartScreenEnabled", valore ? "Warn" : "Off");
                }
                catch (Exception e) { return new { errore = e.Message }; }
                return Stato();
            }
            // Only rete and pua reach this point with a command; smartscreen has already returned.
            if (cmd == null) throw new Exception("Impostazione sconosciuta");
            string end = Cmd.PowerShell("try{" + cmd + " -ErrorAction Stop;'ok'}catch{$_.Exception.Message}", 60000);
            Motori.DefenderStato(true);
            if (!end.Trim().EndsWith("ok")) return new { errore = end.Trim() };
            Eventi.Aggiungi("protezione", (chiave == "rete" ? "Blocco siti pericolosi" : "Blocco programmi indesiderati") + (valore ? " attivato" : " disattivato"), "", valore ? "ok" : "medio");
            return Stato();
        }

        // file hosts: chi ci scrive dentro tiene in pugno la navigazione sicura dello stesso PC
        public static List<string> HostsModificato()
        {
            var modificate = new List<string>();
            try
            {
                string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\etc\\hosts");
                foreach (string r in File.ReadAllLines(f))
                {
                    string riga = r.Trim();
                    if (riga.Length == 0 || riga.StartsWith("#")) continue;
                    // Fields are split on any run of whitespace; a line with an address but no
                    // host name is skipped.
                    var parti = Regex.Split(riga, "\\s+"); if (parti.Length < 2) continue;
                    if (parti[0] == "127.0.0.1" || parti[0] == "0.0.0.0" || parti[0] == "::1")
                    {
                        if (Regex.IsMatch(parti[1], "(microsoft|windowsupdate|defender|avast|kaspersky|bitdefender|eset|norton|malwarebytes|clamav)", RegexOptions.IgnoreCase)) modificate.Add(riga + "  (blocca un sito di sicurezza)");
                        continue;
                    }
                    modificate.Add(riga);
                }
            }
            catch { }
            return modificate;
        }

        /// <summary>
        /// Marchi holds names searched for inside a host, Ufficiali holds domains that count as
        /// genuine, and TldRischio holds endings that add to the score.
        /// </summary>
        static readonly string[] Marchi = { "paypal", "poste", "posteitaliane", "bancoposta", "intesasanpaolo", "intesa", "unicredit", "bper", "fineco", "mediolanum", "bnl", "nexi", "satispay", "hype", "amazon", "apple", "icloud", "microsoft", "outlook", "office365", "netflix", "inps", "agenziaentrate", "dhl", "brt", "gls", "sda", "ups", "fedex", "facebook", "instagram", "whatsapp", "google", "aruba", "enel", "tim", "vodafone", "windtre", "iliad", "spid", "postepay", "credem", "bancobpm", "mps", "chebanca", "revolut", "binance", "coinbase", "ebay", "subito", "vinted" };
        static readonly string[] Ufficiali = { "paypal.com", "paypal.it", "poste.it", "posteitaliane.it", "intesasanpaolo.com", "unicredit.it", "bper.it", "finecobank.com", "mediolanum.it", "bnl.it", "nexi.it", "satispay.com", "hype.it", "amazon.it", "amazon.com", "apple.com", "icloud.com", "microsoft.com", "live.com", "outlook.com", "office.com", "netflix.com", "inps.it", "agenziaentrate.gov.it", "dhl.com", "dhl.it", "brt.it", "gls-italy.com", "sda.it", "ups.com", "fedex.com", "facebook.com", "instagram.com", "whatsapp.com", "google.com", "google.it", "aruba.it", "enel.it", "tim.it", "vodafone.it", "windtre.it", "iliad.it", "spid.gov.it", "postepay.it", "credem.it", "bancobpm.it", "mps.it", "chebanca.it", "revolut.com", "binance.com", "coinbase.com", "ebay.it", "ebay.com", "subito.it", "vinted.it" };
        static readonly string[] TldRischio = { ".zip", ".mov", ".top", ".xyz", ".icu", ".cyou", ".click", ".country", ".gq", ".tk", ".ml", ".cf", ".ga", ".rest", ".monster", ".sbs", ".cfd", ".bond", ".buzz", ".quest", ".support", ".live", ".shop" };

        // Un link incollato torna con motivi in italiano semplice e un punteggio. Non si apre nessuna pagina:
        // per decidere basta leggere l'indirizzo e confrontarlo con l'elenco dei siti pericolosi.
        public static object ControllaLink(string url)
        {
            // Checks add points that are capped at 100: 60 or more is "pericoloso", 25 or more is
            // "sospetto", and anything lower is "ok".
            url = (url ?? "").Trim();
            if (url.Length == 0) throw new Exception("Incolla un indirizzo");
            if (!Regex.IsMatch(url, "^[a-z][a-z0-9+.-]*://", RegexOptions.IgnoreCase)) url = "http://" + url;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || String.IsNullOrEmpty(u.Host)) throw new Exception("Indirizzo non valido");
            string host = u.Host.ToLowerInvariant();
            var perche = new List<string>();
            int sc = 0;
            if (Firme.DominioPericoloso(host)) { sc += 100; perche.Add("Il sito è nell'elenco dei siti di phishing e truffa (aggiornato ogni giorno)"); }
            // il sito ufficiale del marchio citato
            string ufficiale = Ufficiali.FirstOrDefault(o => host == o || host.EndsWith("." + o));
            if (ufficiale == null)
            {
                // Hyphens become dots so the name can match as a whole label; for example
                // "login-name.example.xyz" matches the name "name".
                string copia = Marchi.FirstOrDefault(x => Regex.IsMatch(host.Replace("-", "."), "(^|\\.)" + Regex.Escape(x) + "(\\.|$)") || host.Contains(x + "-") || host.Contains("-" + x));
                if (copia != null) { sc += 45; perche.Add("Usa il nome «" + copia + "» ma non è il sito ufficiale"); }
            }
            // Only a four-part dotted number counts as an IP here; an IPv6 host does not match.
            if (Regex.IsMatch(host, "^\\d{1,3}(\\.\\d{1,3}){3}$")) { sc += 35; perche.Add("Al posto del nome c'è un numero (indirizzo IP)"); }
            if (host.Contains("xn--")) { sc += 35; perche.Add("Contiene lettere straniere che imitano quelle normali"); }
            if (TldRischio.Any(t => host.EndsWith(t))) { sc += 20; perche.Add("Finisce con " + TldRischio.First(t => host.EndsWith(t)) + ", molto usato dai siti truffa"); }
            // Four or more dots are needed, for example "a.b.c.example.com".
            if (host.Count(c => c == '.') >= 4) { sc += 15; perche.Add("Ha molti sottodomini (trucco per sembrare un sito vero)"); }
            if (u.Scheme == "http" && ufficiale == null) { sc += 10; perche.Add("Non usa una connessione protetta (https)"); }
            // Text before an @ that comes ahead of the host is user info, not the site; Uri has
            // already taken the host from after it.
            if (url.Contains("@") && url.IndexOf('@') < url.IndexOf(host, StringComparison.OrdinalIgnoreCase)) { sc += 40; perche.Add("Contiene una @ prima del sito: il vero indirizzo è nascosto"); }
            if (Regex.IsMatch(u.AbsolutePath, "\\.(exe|scr|msi|bat|cmd|js|vbs|hta|apk|iso)$", RegexOptions.IgnoreCase)) { sc += 25; perche.Add("Scarica direttamente un programma"); }
            // The official-site note appears only when the other checks scored under 30.
            if (ufficiale != null && sc < 30) perche.Insert(0, "È il sito ufficiale di " + ufficiale);
            return new { url = u.ToString(), host = host, punti = Math.Min(100, sc), esito = sc >= 60 ? "pericoloso" : (sc >= 25 ? "sospetto" : "ok"), perche = perche, domini = Firme.Domini.Count };
        }
    }
}
