/*
 * Runs real-time malware protection: file-system watchers on user folders and a WMI watcher for
 * newly mounted volumes feed candidate paths into a bounded queue, which one background thread
 * drains. Each file is checked against known hashes, then heuristics, and for Download/Desktop
 * also Microsoft Defender. Every finding goes through Reagisci, which either quarantines it or
 * records it as suspicious and notifies. Riavvia rebuilds all watchers from the current settings,
 * so Avvia must run first to start the consumer thread and load signatures. Settings changes made
 * through Imposta call Riavvia again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SeldeZa {
    public static class Protezione {
        /// <summary>
        /// Active folder watchers; the list also serves as the lock that keeps Riavvia and Ferma
        /// from interleaving.
        /// </summary>
        static readonly List<FileSystemWatcher> guardie = new List<FileSystemWatcher>();
        /// <summary>
        /// Bounded to 5000 pending paths; Accoda uses TryAdd, so once the queue is full new events
        /// are dropped instead of blocking the watcher thread.
        /// </summary>
        static readonly BlockingCollection<string> coda = new BlockingCollection<string>(new ConcurrentQueue<string>(), 5000);
        /// <summary>
        /// Last time each path was queued, compared case-insensitively, used by Accoda to debounce
        /// repeated events.
        /// </summary>
        static readonly ConcurrentDictionary<string, DateTime> recenti = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        static ManagementEventWatcher usb;
        static Timer timer;
        /// <summary>
        /// Session counters, updated with Interlocked; the persistent blocked total lives in the
        /// "minacceBloccate" setting instead.
        /// </summary>
        public static int Bloccati, Controllati;
        /// <summary>
        /// DateTime.MinValue means no pause; InPausa compares against the current time, so a pause
        /// expires by itself.
        /// </summary>
        static DateTime pausaFino = DateTime.MinValue;
        static bool avviata;

        /// <summary>
        /// Protection counts as active only when the setting is on (default true) and the licence
        /// has not expired.
        /// </summary>
        public static bool Attiva => Imp.Si("tempoReale", true) && !Licenza.Scaduta();
        public static bool InPausa => DateTime.Now < pausaFino;

        /// <summary>
        /// Starts everything once; signatures are loaded and the consumer thread started before
        /// Riavvia creates watchers that begin filling the queue.
        /// </summary>
        public static void Avvia() {
            if (avviata) return;
            avviata = true;
            Firme.Carica();
            var lavoratore = new Thread(Lavora) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            lavoratore.Start();
            Riavvia();
            // First tick after 5 seconds, then every 30 seconds, refreshing notifications and the
            // tray text.
            timer = new Timer(_ => { Notifica.Controlla(); AggiornaIcona(); }, null, 5000, 30000);

            // First-run setup happens only as administrator and only while "primoAvvio" is unset;
            // each integration has its own try so one failing does not skip the other, and its
            // flag is written only on success.
            if (App.IsAdmin() && Imp.Leggi("primoAvvio") == null) {
                Imp.Scrivi("primoAvvio", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                try { Integrazione.AvvioConWindows(true); Imp.Scrivi("avvioWindows", true); } catch { }
                try { Integrazione.MenuContestuale(true); Imp.Scrivi("menuContestuale", true); } catch { }
                Eventi.Aggiungi("protezione", App.Nome + " installato", "Protezione in tempo reale attiva, avvio con Windows e menu «Controlla con " + App.Nome + "» sul tasto destro.", "ok");
            }
        }
        public static void AggiornaIcona() => Tray.Testo(App.Nome + " — " + (!Attiva ? "protezione SPENTA" : InPausa ? "protezione in pausa" : "protetto"));

        /// <summary>
        /// Disposes all existing watchers, then recreates them according to the current settings;
        /// when protection is inactive it leaves none running.
        /// </summary>
        public static void Riavvia() {
            lock (guardie) {
                foreach (var g in guardie) { try { g.EnableRaisingEvents = false; g.Dispose(); } catch { } }
                guardie.Clear();
                try { if (usb != null) { usb.Stop(); usb.Dispose(); usb = null; } } catch { }
                if (!Attiva) { AggiornaIcona(); Ransomware.Riavvia(false); return; }
                // The bool says whether subdirectories are watched; the two Startup folders are
                // watched at top level only.
                var dir = new List<Tuple<string, bool>> {
                    Tuple.Create(Scansione.Download, true),
                    Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true),
                    Tuple.Create(Path.GetTempPath(), true),
                    Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.Startup), false),
                    Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), false),
                    Tuple.Create(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), true),
                    Tuple.Create(Environment.GetEnvironmentVariable("PUBLIC") ?? "", true)
                };
                foreach (var d in dir) {
                    if (string.IsNullOrEmpty(d.Item1) || !Directory.Exists(d.Item1)) continue;
                    try {
                        // A 64 KB internal buffer lowers the chance of overflow when many files
                        // change at once.
                        var w = new FileSystemWatcher(d.Item1) {
                            IncludeSubdirectories = d.Item2, InternalBufferSize = 65536,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                        };
                        // Created, Changed and Renamed all go to Accoda, which runs on the
                        // watcher's own thread.
                        w.Created += (s, e) => Accoda(e.FullPath);
                        w.Changed += (s, e) => Accoda(e.FullPath);
                        w.Renamed += (s, e) => Accoda(e.FullPath);
                        w.EnableRaisingEvents = true;
                        guardie.Add(w);
                    } catch (Exception e) { App.Log("Guardia " + d.Item1 + ": " + e.Message); }
                }
                if (Imp.Si("usb", true)) AvviaUsb();
                Ransomware.Riavvia(true);
                AggiornaIcona();
            }
        }

        /// <summary>
        /// Drops events while paused or for paths the heuristic does not select, then debounces per
        /// path. Example: writes at 0 s, 5 s and 25 s queue the file at 0 s and 25 s only, because
        /// the timestamp is refreshed only when a path is queued.
        /// </summary>
        static void Accoda(string path) {
            if (InPausa || !Euristica.DaControllare(path)) return;
            // stesso file riscritto in rapida successione: tutto dopo la prima segnalazione è rumore
            // (i programmi scrivono i file a pezzi, e il reale si prende comunque alla prima lettura)
            if (recenti.TryGetValue(path, out DateTime ultimo) && (DateTime.Now - ultimo).TotalSeconds < 20) return;
            recenti[path] = DateTime.Now;
            // Past 5000 entries the whole map is cleared, which also resets debouncing for every
            // path.
            if (recenti.Count > 5000) recenti.Clear();
            coda.TryAdd(path);
        }
        /// <summary>
        /// Single consumer, so files are checked one at a time; each failure is logged and the loop
        /// continues.
        /// </summary>
        static void Lavora() {
            foreach (var p in coda.GetConsumingEnumerable()) {
                try { Controlla(p); } catch (Exception e) { App.Log("Tempo reale " + p + ": " + e.Message); }
            }
        }
        /// <summary>
        /// Polls up to 60 times, one second apart, until the file can be opened for reading while
        /// sharing only read access. That fails while another process still writes it, so it
        /// returns true once writing ends and false if the file vanishes or about a minute passes.
        /// </summary>
        static bool Pronto(string p) {
            for (var i = 0; i < 60; i++) {
                if (!File.Exists(p)) return false;
                try { using (new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read)) return true; }
                catch { Thread.Sleep(1000); }
            }
            return false;
        }
        static void Controlla(string p) {
            // Partial browser downloads and temporary files are ignored; the final renamed file
            // raises its own event.
            if (p.IndexOf(".crdownload", StringComparison.OrdinalIgnoreCase) >= 0 || p.EndsWith(".part", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return;
            Thread.Sleep(800);          // lascia finire la scrittura
            if (!Pronto(p)) return;
            var fi = new FileInfo(p);
            // Empty files and files over 314572800 bytes (300 × 1024 × 1024) are skipped.
            if (fi.Length == 0 || fi.Length > 314572800) return;
            var eccezioni = Imp.Lista("eccezioni");
            // The exception list mixes path prefixes and hashes; entries of two characters or
            // fewer are not used as prefixes.
            if (eccezioni.Any(e => e.Length > 2 && p.StartsWith(e, StringComparison.OrdinalIgnoreCase))) return;
            // Counted only after size, readiness and path exceptions have let the file through.
            Interlocked.Increment(ref Controllati);
            Trovato t = null;
            string sha = null;
            try { sha = Impronta.Sha256(p); } catch { }
            // A hashing failure leaves sha null, which skips both the hash exception and the
            // signature lookup.
            if (sha != null && eccezioni.Contains(sha, StringComparer.OrdinalIgnoreCase)) return;
            if (sha != null && Firme.Hash.TryGetValue(sha, out string nome)) {
                // A signature whose name contains EICAR is rated medium; every other signature
                // match is rated high.
                t = new Trovato { File = p, Minaccia = nome, Motore = "Firme MIBEVO", Livello = nome.IndexOf("EICAR", StringComparison.OrdinalIgnoreCase) >= 0 ? "medio" : "alto", Punti = 100, Motivo = "L'impronta del file è nell'elenco dei virus conosciuti", Sha256 = sha, Byte_ = fi.Length };
            }
            if (t == null) t = Euristica.Valuta(p);
            // in Download/Desktop, se non basta l'euristica, consultiamo anche Microsoft Defender
            var minu = p.ToLowerInvariant();
            // Defender is consulted only when nothing high was found and the lowercased path
            // starts with the Download or Desktop folder; a Defender result replaces the heuristic
            // one.
            if ((t == null || t.Livello != "alto") && Motori.DefenderUsabile() &&
                (minu.StartsWith(Scansione.Download.ToLowerInvariant()) || minu.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).ToLowerInvariant()))) {
                var d = Motori.DefenderScansiona(new[] { p }).FirstOrDefault();
                if (d != null) t = d;
            }
            if (t == null) return;
            // Keeps a hash the engine already set, otherwise uses the one computed here.
            t.Sha256 = t.Sha256 ?? sha;
            Reagisci(t, "Protezione in tempo reale");
        }
        /// <summary>
        /// High findings with automatic quarantine on are quarantined, counted and announced, then
        /// the method returns. If quarantining throws, or the finding is not high, it is logged as
        /// an event, added to recent suspects and shown in a tray notice. That notice gets the
        /// third argument true unless the level is "basso".
        /// </summary>
        public static void Reagisci(Trovato t, string chi) {
            if (t.Livello == "alto" && Imp.Si("quarantenaAutomatica", true)) {
                try {
                    Quarantena.Metti(t);
                    Interlocked.Increment(ref Bloccati);
                    // Persistent total, read from settings with 0 as default and incremented.
                    Imp.Scrivi("minacceBloccate", Convert.ToInt64(Imp.Leggi("minacceBloccate") ?? 0L) + 1);
                    Tray.Avviso("Minaccia bloccata", t.Minaccia + "\n" + Path.GetFileName(t.File) + " è stato messo in quarantena.", true, "quarantena");
                    return;
                } catch (Exception e) { App.Log("Quarantena automatica: " + e.Message); }
            }
            Eventi.Aggiungi("minaccia", (t.Livello == "alto" ? "Minaccia trovata: " : "File sospetto: ") + Path.GetFileName(t.File),
                chi + " · " + t.Minaccia + " · " + t.Motivo + " · " + t.File, t.Livello);
            SospettiRecenti.Aggiungi(t);
            Tray.Avviso(t.Livello == "alto" ? "Minaccia trovata" : "File sospetto", Path.GetFileName(t.File) + "\n" + t.Minaccia + ". Clic per decidere cosa fare.", t.Livello != "basso", "scansione?sospetti=1");
        }
        /// <summary>
        /// Example: Pausa(15) makes Accoda drop events for 15 minutes while the watchers keep
        /// running; zero or a negative value ends the pause at once.
        /// </summary>
        public static void Pausa(int minuti) {
            pausaFino = minuti <= 0 ? DateTime.MinValue : DateTime.Now.AddMinutes(minuti);
            Eventi.Aggiungi("protezione", minuti > 0 ? "Protezione in pausa per " + minuti + " minuti" : "Protezione ripresa", "", minuti > 0 ? "medio" : "ok");
            AggiornaIcona();
        }
        /// <summary>
        /// Disposes the folder watchers but leaves the list, the USB watcher and the consumer
        /// thread as they are.
        /// </summary>
        public static void Ferma() {
            lock (guardie) foreach (var g in guardie) { try { g.Dispose(); } catch { } }
        }

        // ---------------------------- chiavette USB & dischi esterni
        static void AvviaUsb() {
            try {
                usb = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_VolumeChangeEvent WHERE EventType = 2"));
                usb.EventArrived += (s, e) => {
                    var nome = Convert.ToString(e.NewEvent["DriveName"]);
                    if (!string.IsNullOrEmpty(nome)) ThreadPool.QueueUserWorkItem(_ => { try { Chiavetta(nome + "\\"); } catch (Exception ex) { App.Log("USB: " + ex.Message); } });
                };
                usb.Start();
            } catch (Exception e) { App.Log("USB watcher: " + e.Message); }
        }
        /// <summary>
        /// Waits 2.5 seconds for the volume to become ready, then skips it if not ready, or if it
        /// is a fixed disk while "usbDischi" is off.
        /// </summary>
        public static void Chiavetta(string radice) {
            Thread.Sleep(2500);
            DriveInfo d;
            try {
                d = new DriveInfo(radice);
                if (!d.IsReady || (d.DriveType == DriveType.Fixed && !Imp.Si("usbDischi", true))) return;
            } catch { return; }
            var trovati = new List<Trovato>();
            // 1) autorun.inf: puntava sempre a un malware sulle chiavette infette degli anni scorsi
            var inf = Path.Combine(radice, "autorun.inf");
            if (File.Exists(inf)) {
                var txt = ""; try { txt = File.ReadAllText(inf); } catch { }
                // Multiline, case-insensitive match on lines starting with open=, shellexecute= or
                // shell\…\command=.
                if (Regex.IsMatch(txt, @"(?im)^\s*(open|shellexecute|shell\\.+\\command)\s*=")) 
                    trovati.Add(new Trovato { File = inf, Minaccia = "Autorun che avvia un programma", Motore = "Euristica", Livello = "alto", Punti = 80, Motivo = "Le chiavette infette usano autorun.inf per partire da sole" });
            }
            // 2) cartelle nascoste + collegamenti a riga di comando = virus classico delle chiavette
            try {
                // Hidden top-level folders, excluding System Volume Information and names starting
                // with $.
                var cartelleVere = Directory.GetDirectories(radice).Where(x => (new DirectoryInfo(x).Attributes & FileAttributes.Hidden) != 0 && !Path.GetFileName(x).StartsWith("System Volume", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(x).StartsWith("$")).ToList();
                foreach (var l in Directory.GetFiles(radice, "*.lnk")) {
                    // The bytes are decoded both as UTF-16 and as ASCII, so a command name stored
                    // in either encoding is found.
                    var testo = ""; try { testo = Encoding.Unicode.GetString(File.ReadAllBytes(l)) + Encoding.ASCII.GetString(File.ReadAllBytes(l)); } catch { }
                    // A shortcut is flagged only when the drive also has at least one hidden
                    // folder.
                    if (cartelleVere.Count > 0 && Regex.IsMatch(testo, @"(cmd\.exe|wscript|rundll32|powershell)", RegexOptions.IgnoreCase))
                        trovati.Add(new Trovato { File = l, Minaccia = "Virus dei collegamenti (USB)", Motore = "Euristica", Livello = "alto", Punti = 85, Motivo = "Collegamento che avvia un comando mentre le cartelle vere sono nascoste" });
                }
            } catch { }
            // 3) file noti + euristica
            var lista = new List<string>(); Elenca(radice, lista, 3);
            // At most 5000 files are checked per drive.
            foreach (var p in lista.Take(5000)) {
                try {
                    // Files of 150 MiB or more are not hashed but still go through the heuristic.
                    var sha = new FileInfo(p).Length < 157286400 ? Impronta.Sha256(p) : null;
                    if (sha != null && Firme.Hash.TryGetValue(sha, out string nome)) { trovati.Add(new Trovato { File = p, Minaccia = nome, Motore = "Firme MIBEVO", Livello = "alto", Punti = 100, Motivo = "Virus conosciuto", Sha256 = sha }); continue; }
                    var t = Euristica.Valuta(p);
                    if (t != null) { t.Sha256 = sha; trovati.Add(t); }
                } catch { }
            }
            // Defender scans the whole root, so its results may repeat files already found above.
            if (Motori.DefenderUsabile()) trovati.AddRange(Motori.DefenderScansiona(new[] { radice }));
            var etichetta = radice.TrimEnd('\\');
            try { if (!string.IsNullOrEmpty(d.VolumeLabel)) etichetta = d.VolumeLabel + " (" + etichetta + ")"; } catch { }
            if (trovati.Count == 0) {
                Eventi.Aggiungi("scansione", "Chiavetta controllata: " + etichetta, lista.Count + " file, nessuna minaccia", "ok");
                Tray.Avviso("Chiavetta controllata", etichetta + ": nessuna minaccia.");
                return;
            }
            // One finding per file, compared case-insensitively; the first wins, in the order
            // autorun, shortcuts, signatures/heuristic, Defender.
            foreach (var t in trovati.GroupBy(x => x.File, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                Reagisci(t, "Chiavetta " + etichetta);
        }
        /// <summary>
        /// prof is the number of levels still allowed; an unreadable folder ends only its own
        /// branch because errors are swallowed.
        /// </summary>
        static void Elenca(string dir, List<string> r, int prof) {
            try {
                foreach (var f in Directory.EnumerateFiles(dir)) if (Euristica.DaControllare(f)) r.Add(f);
                if (prof > 0) foreach (var d in Directory.EnumerateDirectories(dir)) if (!d.EndsWith("System Volume Information")) Elenca(d, r, prof - 1);
            } catch { }
        }

        /// <summary>
        /// Builds a snapshot of settings, counters, watched folders and recent suspects for
        /// display.
        /// </summary>
        public static object Stato() => new {
            attiva = Imp.Si("tempoReale", true), scaduta = Licenza.Scaduta(), inPausa = InPausa, pausaFino = InPausa ? pausaFino.ToString("HH:mm") : null,
            usb = Imp.Si("usb", true), quarantenaAutomatica = Imp.Si("quarantenaAutomatica", true), controlloDownload = Imp.Si("controlloDownload", true),
            avvioWindows = Imp.Si("avvioWindows", false), menuContestuale = Imp.Si("menuContestuale", false), modalitaGioco = Imp.Si("modalitaGioco", false),
            cartelle = guardie.Select(g => g.Path).ToList(), controllati = Controllati, bloccati = Convert.ToInt64(Imp.Leggi("minacceBloccate") ?? 0L),
            sospetti = SospettiRecenti.Elenco(),
            admin = App.IsAdmin()
        };
        /// <summary>
        /// Only the listed keys can be written. Only tempoReale and usb rebuild the watchers; other
        /// keys, such as quarantenaAutomatica or usbDischi, are read again when next used.
        /// </summary>
        public static object Imposta(string chiave, bool valore) {
            string[] ammessi = { "tempoReale", "usb", "usbDischi", "quarantenaAutomatica", "controlloDownload", "modalitaGioco" };
            if (!ammessi.Contains(chiave)) throw new Exception("Impostazione sconosciuta");
            Imp.Scrivi(chiave, valore);
            if (chiave == "tempoReale" || chiave == "usb") Riavvia();
            if (chiave == "tempoReale") Eventi.Aggiungi("protezione", valore ? "Protezione in tempo reale accesa" : "Protezione in tempo reale SPENTA", "", valore ? "ok" : "alto");
            return Stato();
        }
    }
}
