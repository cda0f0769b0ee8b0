/*
 * Keeps three signature sources current: the program's own signatures and scam-site list, fetched
 * from a web manifest, then Microsoft Defender and ClamAV through Motori. Esegui runs one update
 * pass and reports progress and result lines through the Lavoro it is given. AvviaAutomatico
 * drives it from a timer and AvviaOra from a pool thread. The inCorso flag, set under lkCorso,
 * stops passes from overlapping. Each pass records timestamps with Imp; the timer reads them back
 * to decide when the next pass is due, and Stato reports them. Confronta orders dotted version
 * strings, and SegnalaFile posts a file's fingerprint to the same server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SeldeZa
{
    public static class Aggiornamenti
    {
        /// <summary>
        /// Base address for every download and upload, with the stored setting taking priority.
        /// Manifest file names are appended to it directly, so it has to end with a slash.
        /// </summary>
        static string UrlAgg { get { return Convert.ToString(Imp.Leggi("urlAggiornamenti") ?? "https://aggiornamenti.example/antivirus/"); } }
        const string Versione = App.Versione;

        // --- aggiornamento automatico: ogni 10 minuti controlla se è ora ---
        static Timer timer;
        /// <summary>
        /// Volatile so the timer thread and manual runs see the flag the moment another run sets
        /// it; Esegui checks and sets it under lkCorso, so of two runs starting together only one
        /// passes.
        /// </summary>
        static volatile bool inCorso;
        static readonly object lkCorso = new object();
        public static void AvviaAutomatico()
        {
            // The first check runs one minute after start, then every ten minutes. The static
            // field keeps the timer referenced so it is not collected while the program runs.
            timer = new Timer(_ =>
            {
                try
                {
                    // Each tick returns early while a pass is running or the licence is blocked.
                    // With aggiornaOre at 4 and the last pass three hours ago, 3 < 4, so nothing
                    // happens. A missing or unreadable aggUltimo lets the pass run.
                    if (inCorso || Licenza.Scaduta()) return;
                    int ore = Convert.ToInt32(Imp.Leggi("aggiornaOre") ?? 4);
                    DateTime u;
                    if (DateTime.TryParse(Convert.ToString(Imp.Leggi("aggUltimo")), out u) && (DateTime.Now - u).TotalHours < ore) return;
                    // Exceptions, including the one Esegui throws when another pass got in first,
                    // are only logged, so the timer keeps firing.
                    Esegui(new Lavoro(), false);
                }
                catch (Exception e) { App.Log("Aggiornamento automatico: " + e.Message); }
            }, null, 60 * 1000, 10 * 60 * 1000);
        }

        public static void AvviaOra()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The success notice follows any pass that does not throw, even if one source
                    // failed inside it, because Esegui records those failures instead of throwing.
                    // The failure notice shows, for example, the message when a pass is already
                    // running.
                    Esegui(new Lavoro(), true);
                    Tray.Avviso("Firme aggiornate", "MIBEVO " + Firme.Versione + " · Defender e ClamAV controllati.", false, null);
                }
                catch (Exception e)
                {
                    Tray.Avviso("Aggiornamento non riuscito", e.Message, false, null);
                }
            });
        }

        static WebClient Client()
        {
            // Sets TLS 1.2 for the whole process on each call, before the client is built.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var c = new WebClient { Encoding = Encoding.UTF8 };
            c.Headers["User-Agent"] = "SeldeZa/" + Versione;
            c.Headers["Cache-Control"] = "no-cache";        // niente copia vecchia dal cache
            return c;
        }
        /// <summary>
        /// Lowercase hex SHA-256 with no dashes, the form compared against the manifest
        /// fingerprints once they are lowercased too.
        /// </summary>
        static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        public static void Esegui(Lavoro l, bool manuale)
        {
            // The check and set happen under the lock and before the try. A caller refused here
            // therefore leaves the running pass's flag untouched; only the pass that set it clears
            // it in finally.
            lock (lkCorso) { if (inCorso) throw new Exception("Aggiornamento già in corso"); inCorso = true; }
            // Outcome per source: "ok", an error message, or "non presente".
            var esito = new Dictionary<string, object>();
            try
            {
                Directory.CreateDirectory(App.DirFirme);
                l.Msg = "Firme MIBEVO: controllo il server…"; l.Prog = .05;
                // Any failure in the manifest, signature or site-list steps is caught below and
                // stored as the MIBEVO outcome, so Defender and ClamAV are still updated.
                try
                {
                    // url col numero di versione: niente file vecchi nel cache
                    Dictionary<string, object> man;
                    using (var c = Client())
                        man = App.Json.Deserialize<Dictionary<string, object>>(
                            c.DownloadString(UrlAgg + "manifest.json?v=" + Versione + "&t=" + DateTime.Now.Ticks));
                    var m = new Req(man);
                    // Loaded before comparing, so Firme.Versione and DominiVersione reflect the
                    // files on disk.
                    Firme.Carica();
                    string resoconto = "già aggiornate";

                    // 1) le firme MIBEVO
                    if (m.S("firme") != "" && m.S("versione") != Firme.Versione)
                    {
                        byte[] buono;
                        // Downloaded only when the manifest names a file and its version differs
                        // from the loaded one. The fingerprint check is skipped when the manifest
                        // gives no fingerprint.
                        using (var c = Client()) buono = c.DownloadData(UrlAgg + m.S("firme") + "?v=" + m.S("versione"));
                        if (m.S("firmeSha256") != "" && Sha(buono) != m.S("firmeSha256").ToLowerInvariant())
                            throw new Exception("file firme danneggiato (impronta diversa)");
                        App.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buono));    // controllo che sia JSON valido
                        // All checks run before anything is written, so a failed download,
                        // fingerprint or parse leaves the existing file as it was. The new data
                        // goes to a .tmp file that then replaces the old one.
                        File.WriteAllBytes(Firme.FileFirme + ".tmp", buono);
                        if (File.Exists(Firme.FileFirme)) File.Delete(Firme.FileFirme);
                        File.Move(Firme.FileFirme + ".tmp", Firme.FileFirme);
                        resoconto = "aggiornate alla " + m.S("versione");
                    }
                    l.Prog = .15;

                    // 2) l'elenco dei siti truffa
                    if (m.S("domini") != "" && m.S("dominiVersione") != Firme.DominiVersione)
                    {
                        l.Msg = "Elenco dei siti truffa: scarico la versione " + m.S("dominiVersione") + "…";
                        byte[] zip;
                        using (var c = Client()) zip = c.DownloadData(UrlAgg + m.S("domini") + "?v=" + m.S("dominiVersione"));
                        if (m.S("dominiSha256") != "" && Sha(zip) != m.S("dominiSha256").ToLowerInvariant())
                            throw new Exception("elenco siti danneggiato (impronta diversa)");
                        // The list arrives gzip-compressed and is expanded straight into the .tmp
                        // file, then swapped in the same way. The .ver file records the list
                        // version for the next comparison.
                        using (var ms = new MemoryStream(zip))
                        using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                        using (var outF = new FileStream(Firme.FileDomini + ".tmp", FileMode.Create))
                            gz.CopyTo(outF);
                        if (File.Exists(Firme.FileDomini)) File.Delete(Firme.FileDomini);
                        File.Move(Firme.FileDomini + ".tmp", Firme.FileDomini);
                        File.WriteAllText(Firme.FileDomini + ".ver", m.S("dominiVersione"));
                        resoconto += " · siti truffa " + m.S("dominiVersione");
                    }
                    // Reloaded so the new files take effect and Stato reports them.
                    Firme.Carica();
                    esito["mibevo"] = "ok";
                    Imp.Scrivi("aggMibevo", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    l.Riga("Firme MIBEVO: " + resoconto);

                    // 3) è uscita una versione nuova del programma?
                    string prog = m.S("programmaVersione");
                    // A manifest saying 2.10 against 2.9 compares greater, so the new version is
                    // stored. An equal or older version clears nuovaVersione.
                    if (prog != "" && Confronta(prog, Versione) > 0)
                    {
                        // The notice and event fire only when this version differs from the one
                        // already stored, so later passes that see the same release stay quiet.
                        if (Convert.ToString(Imp.Leggi("nuovaVersione")) != prog)
                        {
                            Tray.Avviso("Nuova versione di " + App.Nome, "È disponibile la versione " + prog + ". Apri il programma per scaricarla.", false, "aggiornamenti");
                            Eventi.Aggiungi("aggiornamento", "Disponibile la versione " + prog + " del programma", m.S("programmaUrl"), "medio");
                        }
                        Imp.Scrivi("nuovaVersione", prog);
                        Imp.Scrivi("nuovaVersioneUrl", m.S("programmaUrl"));
                    }
                    else Imp.Scrivi("nuovaVersione", null);
                }
                catch (Exception e)
                {
                    esito["mibevo"] = e.Message;
                    l.Riga("Firme MIBEVO: " + e.Message);
                }
                // Cancelling between stages returns at once. Finally still clears the flag and
                // sets progress to 1, but aggUltimo, the event and Risultato are not written, so
                // aggUltimo keeps its previous time.
                if (l.Annulla) return;

                // 4) Microsoft Defender
                l.Msg = "Microsoft Defender: scarico le firme nuove di Microsoft…"; l.Prog = .3;
                // Defender is updated only when its command-line tool was found. "ok" means
                // success; any other string is shown as the error.
                if (Motori.MpCmdRun != null)
                {
                    string r = Motori.DefenderAggiorna(null);
                    esito["defender"] = r;
                    if (r == "ok") Imp.Scrivi("aggDefender", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    l.Riga("Microsoft Defender: " + (r == "ok" ? "aggiornato" : r));
                }
                else esito["defender"] = "non presente";
                if (l.Annulla) return;

                // 5) ClamAV
                if (Motori.ClamScan != null)
                {
                    l.Msg = "ClamAV: scarico le firme nuove di Cisco Talos…"; l.Prog = .6;
                    // Unlike Defender, an absent ClamAV adds no outcome entry, so it never counts
                    // as an error.
                    string r = Motori.ClamAggiorna(l);
                    esito["clamav"] = r;
                    if (r == "ok") Imp.Scrivi("aggClam", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    l.Riga("ClamAV: " + (r == "ok" ? "aggiornato" : r));
                }

                // Written whenever the pass gets this far, even if some sources failed. The timer
                // measures its interval from this value.
                Imp.Scrivi("aggUltimo", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Anything other than "ok" or "non presente" is an error and lowers the event
                // level from "ok" to "medio".
                var errori = esito.Where(x => Convert.ToString(x.Value) != "ok" && Convert.ToString(x.Value) != "non presente").ToList();
                Eventi.Aggiungi("aggiornamento",
                    manuale ? "Aggiornamento delle firme" : "Aggiornamento automatico delle firme",
                    "MIBEVO " + Firme.Versione + " · " + string.Join(" · ", esito.Select(x => x.Key + ": " + x.Value)),
                    errori.Count == 0 ? "ok" : "medio");
                l.Risultato = Stato();
            }
            finally { inCorso = false; l.Prog = 1; }
        }

        /// <summary>
        /// Compares dotted versions part by part as integers, padding the shorter one with zeros
        /// and reading null or non-numeric parts as 0. "1.10" against "1.9" compares 10 with 9 and
        /// is positive; "1.2" against "1.2.0" returns 0.
        /// </summary>
        public static int Confronta(string a, string b)
        {
            int[] x = (a ?? "0").Split('.').Select(s => { int n; int.TryParse(s, out n); return n; }).ToArray();
            int[] y = (b ?? "0").Split('.').Select(s => { int n; int.TryParse(s, out n); return n; }).ToArray();
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        /// <summary>
        /// Builds the snapshot the update page shows, reloading the signature files and querying
        /// Defender on each call. prossimo is the last pass plus aggiornaOre hours; with no
        /// recorded pass, a fixed text is returned instead.
        /// </summary>
        public static object Stato()
        {
            Firme.Carica();      // rilegge i file
            var d = Motori.DefenderStato(false) as Dictionary<string, object>;
            var m = new Req(d);
            DateTime c;
            int ore = Convert.ToInt32(Imp.Leggi("aggiornaOre") ?? 4);
            string ultimo = Convert.ToString(Imp.Leggi("aggUltimo"));
            return new
            {
                aggiornaOre = ore,
                aggiornamentoInCorso = inCorso,
                aggUltimo = ultimo,
                prossimo = DateTime.TryParse(ultimo, out c) ? c.AddHours(ore).ToString("yyyy-MM-dd HH:mm") : "tra un minuto",
                mibevo = new
                {
                    versione = Firme.Versione,
                    data = Firme.Data,
                    virusCopiaEsatta = Firme.Hash.Count,
                    regole = Firme.Regole.Count + 7,
                    pup = Firme.Pup.Count,
                    siti = Firme.Domini.Count,
                    dominiVersione = Firme.DominiVersione,
                    aggiornamento = Convert.ToString(Imp.Leggi("aggMibevo")),
                },
                defender = new
                {
                    presente = m.B("ok"),
                    pronto = Motori.DefenderUsabile(),
                    versione = m.S("firme"),
                    versioneData = m.S("firmeData"),
                    eta = m.N("firmeEta", -1),
                    motore = m.S("motore"),
                    modo = m.S("modo"),
                    altriAntivirus = d != null && d.ContainsKey("altri") ? d["altri"] : null,
                },
                clamav = new
                {
                    presente = Motori.ClamScan != null,
                    pronto = Motori.ClamPronto,
                    firme = Motori.ClamVersioneFirme(),
                    aggiornamento = Convert.ToString(Imp.Leggi("aggClam")),
                },
                nuovaVersione = Imp.Leggi("nuovaVersione"),
                nuovaVersioneUrl = Imp.Leggi("nuovaVersioneUrl"),
                versioneProgramma = Versione,
            };
        }

        /// <summary>
        /// Sends the file's SHA-256, name, size and note as JSON and returns the server's parsed
        /// reply. The note is cut to 500 characters, with null treated as empty. A missing file
        /// throws before anything is sent, and the event is logged only after the upload returns.
        /// </summary>
        public static object SegnalaFile(string path, string nota)
        {
            if (!File.Exists(path)) throw new Exception("File non trovato");
            var fi = new FileInfo(path);
            var dati = new Dictionary<string, object>
            {
                { "sha256", Impronta.Sha256(path) },
                { "nome", fi.Name }, { "byte", fi.Length },
                { "nota", (nota ?? "").Length > 500 ? nota.Substring(0, 500) : (nota ?? "") },
                { "versione", Versione },
                { "firme", Firme.Versione },
            };
            using (var c = Client())
            {
                c.Headers["Content-Type"] = "application/json";
                string r = c.UploadString(UrlAgg + "segnala.php", App.Json.Serialize(dati));
                Eventi.Aggiungi("info", "File segnalato al laboratorio MIBEVO", fi.Name + " · " + dati["sha256"], "info");
                return App.Json.Deserialize<Dictionary<string, object>>(r);
            }
        }
    }
}
