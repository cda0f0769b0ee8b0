using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

namespace SeldeZa
{
    public static class Scansione
    {
        /// <summary>Una scansione alla volta in tutto il programma: l'interfaccia e l'avvio pianificato
        /// non possono eseguirne due insieme (durerebbe il doppio e mescolerebbe i risultati).</summary>
        public static volatile bool InCorso;

        static readonly object lk = new object();
        static Dictionary<string, object> ultima; // risultato in memoria per la pagina del programma

        static string FileUltima { get { return Path.Combine(App.DirDati, "ultima-scansione.json"); } }

        // ---------- ciò che si controlla: percorsi, non impronte ----------

        static string Cartella(Environment.SpecialFolder f)
        {
            try { return Environment.GetFolderPath(f); } catch { return null; }
        }
        /// <summary>La cartella dei download, leggendola dal suo identificatore globale,
        /// perché la si può spostare o mettere su un altro disco.</summary>
        public static string Download
        {
            get
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                    {
                        // Under this value Windows stores the user's chosen Downloads location. An
                        // empty or missing value falls back to the profile's Downloads folder.
                        var v = k == null ? null : k.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
        /// <summary>I posti dove arriva di solito ciò che offende il computer: da qui passa quasi
        /// ogni virus, anche quando viene scaricato o salvato "normalmente".</summary>
        public static List<string> CartelleRapide()
        {
            var r = new List<string> {
                Download,
                Cartella(Environment.SpecialFolder.DesktopDirectory),
                Path.GetTempPath(),
                Cartella(Environment.SpecialFolder.Startup),
                Cartella(Environment.SpecialFolder.CommonStartup),
                Cartella(Environment.SpecialFolder.ApplicationData),
                Cartella(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetEnvironmentVariable("PUBLIC"),
                Cartella(Environment.SpecialFolder.CommonApplicationData),
                Path.Combine(Cartella(Environment.SpecialFolder.Windows) ?? @"C:\Windows", "Temp")
            };
            // Missing folders and duplicates are removed. Desktop or AppData can resolve to the
            // same path as another entry, and a null from Cartella would otherwise reach
            // Directory.Exists.
            return r.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        static readonly string[] Salta = {
            @"\windows\winsxs\", @"\windows\installer\", @"\$recycle.bin\s-1-5-18\",
            @"\system volume information\", @"\windows\softwaredistribution\",
            @"\seldeza\quarantena\", @"\seldeza\clamav\", @"\windows defender\",
            @"\windowsapps\"
        };
        static void Elenca(string dir, List<string> r, int prof, bool soloRischio, Lavoro l, HashSet<string> visti)
        {
            if (l != null && l.Annulla) return;
            // The trailing backslash lets a folder match its own skip entry. For example,
            // "...\Windows\Installer" becomes "...\windows\installer\".
            var low = dir.ToLowerInvariant() + @"\";
            if (Salta.Any(s => low.Contains(s))) return;
            try
            {
                var di = new DirectoryInfo(dir);
                // A reparse point is skipped unless it is a drive root. This stops junctions
                // looping back into folders already walked.
                if ((di.Attributes & FileAttributes.ReparsePoint) != 0 && di.Parent != null) return; // niente giri a vuoto
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    if (!soloRischio || Euristica.DaControllare(f))
                    {
                        // visti is shared across every root and every phase, so a file reached
                        // twice is listed once.
                        if (visti.Add(f)) r.Add(f);
                    }
                    // Counting goes by r.Count, so the message changes only when the total lands
                    // on a multiple of 500. When soloRischio filters files out, the same count can
                    // repeat the message.
                    if (l != null && r.Count % 500 == 0) l.Msg = "Cerco i file da controllare… " + r.Count.ToString("N0");
                }
                // Depth counts down to zero. A negative depth never reaches zero, so -1 means the
                // whole tree.
                if (prof == 0) return;
                foreach (var d in Directory.EnumerateDirectories(dir)) Elenca(d, r, prof - 1, soloRischio, l, visti);
            }
            catch { }
        }
        /// <summary>Ciò che gira adesso: il controllo più prezioso, perché un virus in memoria
        /// è già attivo.</summary>
        public static List<string> ProgrammiInEsecuzione()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process"))
                    foreach (ManagementObject m in s.Get())
                    {
                        var p = Convert.ToString(m["ExecutablePath"]);
                        if (!string.IsNullOrEmpty(p) && File.Exists(p)) set.Add(p);
                    }
            }
            catch { }
            return set.ToList();
        }

        // ---------- esecuzione (gira in un filo di sfondo del programma) ----------

        public static void Esegui(Lavoro l, string tipo, List<string> percorsi, List<string> motori)
        {
            // The check and the set happen together under the lock; the finally block always clears
            // the flag, even when the scan throws.
            lock (lk) { if (InCorso) throw new Exception("C'è già una scansione in corso"); InCorso = true; }
            try { EseguiDentro(l, tipo, percorsi, motori); } finally { InCorso = false; }
        }
        static void EseguiDentro(Lavoro l, string tipo, List<string> percorsi, List<string> motori)
        {
            var inizio = DateTime.Now;
            Firme.Carica();
            if (motori == null || motori.Count == 0) motori = new List<string> { "mibevo", "defender", "clamav" };
            bool conDef = motori.Contains("defender") && Motori.DefenderUsabile();
            bool conClam = motori.Contains("clamav") && Motori.ClamPronto;
            var file = new List<string>();
            var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var motivi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // percorso → perché è stato preso
            var bersagli = new List<string>(); // le radici da dare a Defender per la sua scansione
            var trovati = new List<Trovato>();

            l.Msg = "Preparo l'elenco dei file…";
            if (tipo == "rapida")
            {
                foreach (var f in ProgrammiInEsecuzione())
                    if (visti.Add(f)) { file.Add(f); motivi[f] = "processo"; }
                foreach (var a in Sicurezza.VociAvvio())
                {
                    var exe = a.Exe; if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
                    if (visti.Add(exe)) file.Add(exe);
                    // The reason is set even when the file was already listed as a running
                    // process, so "avvio" overrides "processo" for the heuristic.
                    motivi[exe] = "avvio";
                }
                foreach (var c in CartelleRapide())
                {
                    // Downloads and Desktop get one more level of depth than the other quick
                    // folders.
                    bool scarichiOUfficio = c.Equals(Download, StringComparison.OrdinalIgnoreCase) || c.Equals(Cartella(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase);
                    Elenca(c, file, scarichiOUfficio ? 3 : 2, true, l, visti);
                }
                // Either entry can be null. The quick Defender pass keeps only entries that exist.
                bersagli.Add(Download); bersagli.Add(Cartella(Environment.SpecialFolder.DesktopDirectory));
            }
            else if (tipo == "completa")
            {
                foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
                {
                    Elenca(d.RootDirectory.FullName, file, -1, true, l, visti);
                    bersagli.Add(d.RootDirectory.FullName);
                }
            }
            else
            {
                // A null path list is treated as empty, which leads to the error below.
                foreach (var p in percorsi ?? new List<string>())
                {
                    if (File.Exists(p)) { if (visti.Add(p)) file.Add(p); bersagli.Add(p); }
                    else if (Directory.Exists(p)) { Elenca(p, file, -1, false, l, visti); bersagli.Add(p); }
                }
                // An error is raised only when no given path exists. An existing empty folder adds
                // a Defender target and is accepted.
                if (file.Count == 0 && bersagli.Count == 0) throw new Exception("Scegli almeno un file o una cartella che esiste");
            }
            // If cancelled during listing, nothing is saved and no result is set.
            if (l.Annulla) return;

            long byte_ = 0; int fatti = 0;
            foreach (var f in file)
            {
                if (l.Annulla) break;
                fatti++;
                // The UI is updated every 25 files and on the last one, not on every file.
                if (fatti % 25 == 0 || fatti == file.Count)
                {
                    // Local checks fill the progress range from 0.05 to 0.5. For example, after
                    // 250 of 1,000 files the bar shows 0.05 + 0.45 × 0.25 = 0.1625. Defender then
                    // starts at 0.5 and ClamAV at 0.8. Math.Max keeps an empty list from dividing
                    // by zero.
                    l.Prog = 0.05 + 0.45 * fatti / Math.Max(1, file.Count);
                    l.Msg = "Controllo " + fatti.ToString("N0") + " di " + file.Count.ToString("N0") + " · " + Path.GetFileName(f);
                }
                try
                {
                    var fi = new FileInfo(f);
                    if (!fi.Exists) continue;
                    byte_ += fi.Length;
                    // Firme MIBEVO dalle impronte, solo per i file sotto i 150 MB
                    string sha = null;
                    // Files of 150 MB or more, or any file when no signatures are loaded, are
                    // never hashed, so only the heuristic and the other engines see them.
                    if (fi.Length < 150L * 1024 * 1024 && Firme.Hash.Count > 0)
                    {
                        try { sha = Impronta.Sha256(f); } catch { }
                        if (sha != null && Firme.Hash.TryGetValue(sha, out var nome))
                        {
                            trovati.Add(new Trovato { File = f, Minaccia = nome, Motore = "Firme MIBEVO",
                                Livello = nome.IndexOf("EICAR", StringComparison.OrdinalIgnoreCase) >= 0 ? "medio" : "alto",
                                Punti = 100, Motivo = "L'impronta del file è nell'elenco dei virus conosciuti", Sha256 = sha, Byte_ = fi.Length });
                            // Signature hits skip the heuristic entirely, so a file reaches the
                            // merge at most once from this loop.
                            continue; // per un file sicuramente infetto non serve più il parere dell'euristica
                        }
                    }
                    motivi.TryGetValue(f, out var mot);
                    var t = Euristica.Valuta(f, mot);
                    if (t != null)
                    {
                        // anche l'impronta, perché si possa metterlo in eccezione
                        t.Sha256 = sha; // null se il file era troppo grande o non si è potuto leggere
                        trovati.Add(t);
                    }
                }
                catch { }
            }

            var usati = new List<object>();
            usati.Add(new { nome = "Firme MIBEVO + controllo del comportamento", attivo = true, nota = "Firme " + Firme.Versione + " · " + Firme.Hash.Count.ToString("N0") + " impronte" });

            if (conDef && !l.Annulla)
            {
                l.Prog = 0.5;
                if (tipo == "rapida")
                {
                    l.Msg = "Microsoft Defender: scansione rapida di memoria e avvio…";
                    // The numbers passed to DefenderScansiona pick its scan mode. The quick scan
                    // runs one call with no paths, then one over the existing folders.
                    trovati.AddRange(Motori.DefenderScansiona(null, l, 1));
                    trovati.AddRange(Motori.DefenderScansiona(bersagli.Where(Directory.Exists).ToList(), l, 3));
                }
                else if (tipo == "completa")
                {
                    l.Msg = "Microsoft Defender: controllo completo dei dischi (può richiedere più di un'ora)…";
                    trovati.AddRange(Motori.DefenderScansiona(null, l, 2));
                }
                else trovati.AddRange(Motori.DefenderScansiona(bersagli, l, 3));
                usati.Add(new { nome = "Microsoft Defender", attivo = true, nota = "" });
            }
            else usati.Add(new { nome = "Microsoft Defender", attivo = false, nota = motori.Contains("defender") ? "Non disponibile (spento o sostituito da un altro antivirus)" : "Escluso" });

            if (conClam && !l.Annulla)
            {
                l.Prog = 0.8;
                // ClamAV receives the locally built list, not the Defender targets.
                trovati.AddRange(Motori.ClamScansiona(file, l));
                usati.Add(new { nome = "ClamAV", attivo = true, nota = "Firme del " + Motori.ClamVersioneFirme() });
            }
            else usati.Add(new { nome = "ClamAV", attivo = false, nota = Motori.ClamScan == null ? "Non installato (si aggiunge da Aggiornamenti)" : motori.Contains("clamav") ? "Firme non ancora scaricate" : "Escluso" });

            // ciò che sta nelle eccezioni (per impronta o per percorso) non si segnala
            var esclusi = Imp.Lista("eccezioni");
            // A finding is dropped when its hash equals an exclusion entry or its path starts with
            // one. A null hash is compared as an empty string, and entries of two characters or
            // fewer never match by path, so a drive letter such as "C:" cannot exclude a whole
            // disk.
            var conEsclusi = trovati.Where(t => !esclusi.Any(e => e.Equals(t.Sha256 ?? "", StringComparison.OrdinalIgnoreCase) || (e.Length > 2 && t.File.StartsWith(e, StringComparison.OrdinalIgnoreCase)))).ToList();
            // lo stesso file segnalato da due motori diversi finisce una sola volta, col giudizio più grave
            var perFile = new Dictionary<string, Trovato>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in conEsclusi)
            {
                if (perFile.TryGetValue(t.File, out var prima))
                {
                    // Only the heavier finding stays in the dictionary; the other engine's name
                    // and threat are appended to its reason, so nothing reported by a second
                    // engine is lost. On equal weight the one seen first is kept.
                    if (Peso(t) > Peso(prima)) { t.Motivo = t.Motivo + " · anche " + prima.Motore + ": " + prima.Minaccia; perFile[t.File] = t; }
                    else prima.Motivo = prima.Motivo + " · anche " + t.Motore + ": " + t.Minaccia;
                }
                else perFile[t.File] = t;
            }
            var ordinati = perFile.Values.OrderByDescending(Peso).ToList();
            var durata = DateTime.Now - inizio;
            var risultato = new Dictionary<string, object> {
                { "tipo", tipo }, { "data", inizio.ToString("yyyy-MM-dd HH:mm") }, { "durata", (int)durata.TotalSeconds },
                { "file", file.Count }, { "byte_", byte_ }, { "trovati", ordinati }, { "motori", usati }, { "annullata", l.Annulla }
            };
            // The in-memory copy and the file are replaced under the same lock that Ultima and
            // TogliDaUltima use, so readers never see one without the other.
            lock (lk) { ultima = risultato; try { File.WriteAllText(FileUltima, App.Json.Serialize(risultato), Encoding.UTF8); } catch { } }
            // i numeri che la pagina del programma mostra anche quando non ha finestre aperte
            int gravi = ordinati.Count(x => x.Livello == "alto");
            Imp.Scrivi("ultimaScansione", inizio.ToString("yyyy-MM-dd HH:mm"));
            Imp.Scrivi("ultimaScansioneTipo", tipo);
            // The counter is cumulative across scans and counts listed files, including those that
            // were skipped.
            Imp.Scrivi("fileControllati", Convert.ToInt64(Imp.Leggi("fileControllati") ?? 0L) + file.Count);
            Eventi.Aggiungi(
                "scansione",
                "Scansione " + tipo + (l.Annulla ? " interrotta" : " completata"),
                file.Count.ToString("N0") + " file controllati in " + Durata(durata) + " · " + (ordinati.Count == 0 ? "nessuna minaccia" : ordinati.Count + " elementi trovati (" + gravi + " gravi)"),
                gravi > 0 ? "alto" : ordinati.Count > 0 ? "medio" : "ok"
            );
            l.Prog = 1; l.Risultato = risultato;
        }
        /// <summary>
        /// Level dominates the ranking: levels step by 100 and the engine bonus is 50. For example,
        /// "alto" from the heuristic with 40 points gives 340, while "medio" from Defender with 40
        /// points gives 290. Punti values of 50 or more can still cross a level step.
        /// </summary>
        static int Peso(Trovato t) { return (t.Livello == "alto" ? 300 : t.Livello == "medio" ? 200 : 100) + t.Punti + (t.Motore == "Euristica" ? 0 : 50); }

        public static string Durata(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return (int)t.TotalSeconds + " secondi";
            if (t.TotalHours < 1) return (int)t.TotalMinutes + " minuti";
            return t.ToString(@"h\:mm") + " ore";
        }

        /// <summary>L'ultimo risultato per la pagina del programma, anche dopo un riavvio.</summary>
        public static object Ultima()
        {
            lock (lk)
            {
                if (ultima == null)
                {
                    // After a restart, the deserialized "trovati" entries are dictionaries rather
                    // than Trovato objects. TrovatiUltima handles both forms.
                    try { if (File.Exists(FileUltima)) ultima = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(FileUltima, Encoding.UTF8)); }
                    catch { }
                }
                return ultima ?? new Dictionary<string, object>();
            }
        }
        /// <summary>Da ciò che il programma ha tenuto in memoria o letto dal file, li rende sempre trovabili per id.</summary>
        static List<Trovato> TrovatiUltima()
        {
            var d = Ultima() as Dictionary<string, object>;
            var r = new List<Trovato>();
            object v;
            if (d == null || !d.TryGetValue("trovati", out v) || v == null) return r;
            foreach (var x in (System.Collections.IEnumerable)v)
            {
                // Entries kept in memory are still Trovato objects. Entries read back from JSON
                // are rebuilt field by field, and the type defaults to "file".
                if (x is Trovato t) { r.Add(t); continue; }
                var m = x as Dictionary<string, object>;
                if (m == null) continue;
                var q = new Req(m);
                r.Add(new Trovato { Id = q.S("Id"), File = q.S("File"), Minaccia = q.S("Minaccia"), Motore = q.S("Motore"), Livello = q.S("Livello"), Punti = (int)q.N("Punti"), Motivo = q.S("Motivo"), Sha256 = q.S("Sha256"), Byte_ = q.N("Byte_"), Tipo = q.S("Tipo", "file") });
            }
            return r;
        }
        /// <summary>Toglie dall'elenco dell'ultima scansione ciò che l'utente ha appena chiuso col bottone.</summary>
        static void TogliDaUltima(IEnumerable<string> ids)
        {
            lock (lk)
            {
                // Runs under lk, and Ultima re-enters the same lock, which is allowed because C#
                // locks are reentrant for the same thread.
                var rimasti = TrovatiUltima().Where(t => !new HashSet<string>(ids).Contains(t.Id)).ToList();
                if (ultima != null)
                {
                    ultima["trovati"] = rimasti;
                    try { File.WriteAllText(FileUltima, App.Json.Serialize(ultima), Encoding.UTF8); } catch { }
                }
            }
        }
        /// <summary>quarantena | eccezione | ignora, applicato ai trovati scelti nella pagina del programma.</summary>
        public static object Agisci(List<string> ids, string azione)
        {
            var scelti = TrovatiUltima().Where(t => ids.Contains(t.Id)).ToList();
            int fatti = 0; var errori = new List<string>();
            foreach (var t in scelti)
            {
                try
                {
                    if (azione == "quarantena") { Quarantena.Metti(t); fatti++; }
                    else if (azione == "eccezione")
                    {
                        // l'impronta vale per quel preciso contenuto: un virus aggiornato non passa per furbo
                        var e = Imp.Lista("eccezioni");
                        var chiave = t.Sha256; if (string.IsNullOrEmpty(chiave)) { try { chiave = Impronta.Sha256(t.File); } catch { } }
                        // Duplicate entries are removed before saving, so marking the same file
                        // twice leaves one exclusion.
                        e.Add(string.IsNullOrEmpty(chiave) ? t.File : chiave); Imp.Scrivi("eccezioni", e.Distinct().ToList());
                        Eventi.Aggiungi("info", "Aggiunto alle eccezioni", t.File, "info"); fatti++;
                    }
                    else if (azione == "ignora") fatti++;
                }
                catch (Exception ex) { errori.Add(Path.GetFileName(t.File) + ": " + ex.Message); }
            }
            // A finding leaves the list only if no error message starts with its file name. Two
            // findings with the same name in different folders share that test.
            TogliDaUltima(scelti.Where(t => !errori.Any(e => e.StartsWith(Path.GetFileName(t.File) + ":"))).Select(t => t.Id));
            return new { fatti, errori };
        }

        /// <summary>Scansione avviata dal Task Scheduler: l'utente non c'è.</summary>
        public static void Pianificata(string tipo)
        {
            // An expired licence skips the run and leaves only a log line, with no notification.
            if (Licenza.Scaduta()) { App.Log("Scansione pianificata saltata: licenza scaduta"); return; }
            var l = new Lavoro();
            // Throws if a scan is already running. The scheduled run then stops here.
            Esegui(l, tipo, null, null); // Esegui rifà l'elenco dei file con le impronte attuali e salva il risultato
            int messe = 0;
            if (Imp.Si("quarantenaAutomatica", true))
                // i "gravi" li sposta; i "verificare" restano da vedere di persona
                foreach (var t in TrovatiUltima().Where(x => x.Livello == "alto"))
                {
                    try { Quarantena.Metti(t); messe++; TogliDaUltima(new[] { t.Id }); }
                    catch (Exception ex) { App.Log("Quarantena automatica: " + ex.Message); }
                }
            // Quarantined items have already been removed from the list, so they are added back to
            // count every finding.
            int tutti = TrovatiUltima().Count + messe;
            if (tutti > 0) Notifica.Scrivi($"Scansione pianificata: {tutti} minacce trovate", messe > 0 ? $"{messe} messe in quarantena. Apri il programma per i dettagli." : "Apri il programma per decidere cosa fare.", "scansione");
        }
    }

    /// <summary>La scansione pianificata non ha una finestra: scrive un file e il programma,
    /// quando lo trova, lo legge, lo cancella e ne mostra l'avviso.</summary>
    public static class Notifica
    {
        static string FileNotifica { get { return Path.Combine(App.DirDati, "notifica.json"); } }
        public static void Scrivi(string titolo, string testo, string pagina)
        {
            try { File.WriteAllText(FileNotifica, App.Json.Serialize(new { titolo, testo, pagina }), Encoding.UTF8); } catch { }
        }
        public static void Controlla()
        {
            try
            {
                if (!File.Exists(FileNotifica)) return;
                var d = new Req(App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(FileNotifica, Encoding.UTF8)));
                // The file is deleted before the alert is shown, so a failing alert is not
                // repeated on the next check.
                File.Delete(FileNotifica);
                Tray.Avviso(d.S("titolo"), d.S("testo"), true, d.S("pagina"));
            }
            catch { }
        }
    }
}
