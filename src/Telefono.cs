/*
 * Drives the Android Debug Bridge (adb.exe) kept under the app's data folder to check and clean
 * Android phones over USB. Installa downloads and extracts the platform-tools before anything else
 * can run. Stato lists the connected phones. Controlla reads a phone's properties and settings,
 * scores each third-party app with points and collects the suspicious ones. Rimuovi uninstalls an
 * app or, failing that, disables it. Every command goes through Esegui, which refuses to run until
 * adb.exe exists, and Controlla loads Firme first because the scoring reads its lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SeldeZa
{
    /// <summary>Controllo dei telefoni Android via USB. Usa gli strumenti ufficiali di Google
    /// (la stessa connessione di Android Studio): niente app scaricate per controllare.</summary>
    public static class Telefono
    {
        /// <summary>
        /// Installa extracts the archive into App.DirDati and then looks for adb.exe here, so the
        /// archive's top folder must be named platform-tools.
        /// </summary>
        static string Dir { get { return Path.Combine(App.DirDati, "platform-tools"); } }
        static string Adb { get { return Path.Combine(Dir, "adb.exe"); } }

        static string Esegui(string serial, string args, int timeout = 60000)
        {
            if (!File.Exists(Adb)) throw new Exception("Strumenti Android non installati");
            // Quotes are stripped from the serial so it stays one argument; a null or empty serial
            // drops -s, leaving adb to pick its default device.
            string s = string.IsNullOrEmpty(serial) ? "" : "-s \"" + serial.Replace("\"", "") + "\" ";
            return Cmd.Esegui(Adb, s + args, timeout);
        }
        static string Shell(string serial, string cmd, int timeout = 60000)
        { return Esegui(serial, "shell \"" + cmd.Replace("\"", "\\\"") + "\"", timeout); }

        public static object Stato()
        {
            if (!File.Exists(Adb)) return new { installato = false, telefoni = new object[0] };
            // Skip(1) drops adb's header line that precedes the device list.
            string o = Esegui(null, "devices -l", 15000);
            var lista = new List<object>();
            foreach (string r in Cmd.Righe(o).Skip(1))
            {
                // For example "ABC123 device usb:1-1 model:Pixel_7" gives serial ABC123, state
                // device and model "Pixel 7"; lines in any other state are skipped.
                Match m = Regex.Match(r, @"^(\S+)\s+(device|unauthorized|offline|no permissions)\b(.*)$");
                if (!m.Success) continue;
                Match nm = Regex.Match(m.Groups[3].Value, @"model:(\S+)");
                lista.Add(new { serial = m.Groups[1].Value, stato = m.Groups[2].Value,
                    modello = nm.Success ? nm.Groups[1].Value.Replace('_', ' ') : "Telefono Android" });
            }
            return new { installato = true, telefoni = lista };
        }

        // ---------- download strumenti ufficiali ----------
        public static void Installa(Lavoro l)
        {
            l.Msg = "Scarico gli strumenti Android ufficiali di Google (circa 7 MB)…";
            // TLS 1.2 is forced for the download connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string zip = Path.Combine(App.DirDati, "platform-tools.zip");
            using (var wc = new WebClient())
            {
                // The download fills only 0 to 0.9 of the job's progress, so 50% downloaded shows
                // 0.45; extraction covers the rest.
                wc.DownloadProgressChanged += (s, e) => l.Prog = e.ProgressPercentage / 100.0 * 0.9;
                // The URL comes from the urlStrumentiAndroid setting and falls back to Google's
                // address when that is null; Wait blocks and rethrows download failures.
                wc.DownloadFileTaskAsync(Convert.ToString(Imp.Leggi("urlStrumentiAndroid") ?? "https://dl.google.com/android/repository/platform-tools-latest-windows.zip"), zip).Wait();
            }
            l.Msg = "Estraggo…";
            // The old folder is removed before extraction because ExtractToDirectory fails on
            // files that already exist; the adb server started earlier is stopped first, since
            // its running adb.exe cannot be deleted.
            if (File.Exists(Adb)) Esegui(null, "kill-server", 30000);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, App.DirDati);
            File.Delete(zip);
            // A finished extraction without adb.exe means the archive was not the expected one.
            if (!File.Exists(Adb)) throw new Exception("Download non riuscito, riprova");
            // The server is restarted here so the next Stato or Controlla finds it running.
            Esegui(null, "start-server", 30000);
            l.Risultato = new { ok = true };
        }

        // ---------- controllo ----------
        static string Prop(string s, string p)
        { return Shell(s, "getprop " + p, 15000).Trim(); }

        /// <summary>Estrae i nomi dei pacchetti da un elenco di componenti android.</summary>
        static HashSet<string> Pacchetti(string testo)
        {
            var set = new HashSet<string>();
            // Takes every dotted name that ends with a slash, so
            // "com.a.app/com.a.app.Svc:org.b/.X" yields com.a.app and org.b; null text gives an
            // empty set.
            foreach (Match m in Regex.Matches(testo ?? "", @"([a-zA-Z][\w]*(?:\.[\w]+)+)/"))
                set.Add(m.Groups[1].Value);
            return set;
        }

        public static object Controlla(Lavoro l, string serial)
        {
            // Must run before Firme.Pup and Firme.Hash are read below.
            Firme.Carica();
            l.Msg = "Leggo le informazioni del telefono…";
            string telefono = Prop(serial, "ro.product.manufacturer") + " " + Prop(serial, "ro.product.model");
            string android = Prop(serial, "ro.build.version.release");
            string patch = Prop(serial, "ro.build.version.security_patch");

            var rep = new List<object>();
            // aggiornamenti di sicurezza
            DateTime data;
            if (DateTime.TryParse(patch, out data))
            {
                // Months are counted as 30-day blocks: 100 days gives 3 (ok), 200 gives 6 (warn),
                // 300 gives 10 (bad). If the patch date does not parse, no row is added.
                int mesi = (int)((DateTime.Now - data).TotalDays / 30);
                rep.Add(new { intesta = "Aggiornamento di sicurezza di Android",
                    stato = mesi <= 3 ? "ok" : (mesi <= 9 ? "warn" : "bad"),
                    dettaglio = "Patch del " + data.ToString("dd/MM/yyyy") + (mesi > 3 ? " ("+mesi+" mesi fa): cerca aggiornamenti in Impostazioni → Sistema." : ".") });
            }
            // Play Protect
            string pp = Shell(serial, "settings get global package_verifier_enable", 15000).Trim();
            // Only the exact output "0" counts as off; empty or "null" output is reported as
            // active.
            rep.Add(new { intesta = "Google Play Protect",
                stato = pp == "0" ? "bad" : "ok",
                dettaglio = pp == "0" ? "Disattivato: le app non vengono controllate. Riaccendilo dal Play Store → Profilo → Play Protect." : "Attivo." });

            // privilegi che spiano o comandano
            l.Msg = "Leggo le app con permessi speciali…";
            l.Prog = 0.15;
            var accessibilita = Pacchetti(Shell(serial, "settings get secure enabled_accessibility_services", 15000));
            var notifiche     = Pacchetti(Shell(serial, "settings get secure enabled_notification_listeners", 15000));
            // Removing "ComponentInfo{" turns "admin=ComponentInfo{com.x/com.x.R}" into a form the
            // slash pattern in Pacchetti can match.
            var admin         = Pacchetti(Shell(serial, "dumpsys device_policy | grep -i 'admin='", 20000).Replace("ComponentInfo{", ""));
            var installaDaAlt = new HashSet<string>();
            foreach (string r in Cmd.Righe(Shell(serial, "appops query-op REQUEST_INSTALL_PACKAGES allow", 20000)))
            {
                // Only lines holding a bare package name are kept, which drops headers and error
                // text.
                string p = r.Trim(); if (Regex.IsMatch(p, @"^[\w.]+$")) installaDaAlt.Add(p);
            }

            l.Msg = "Controllo le app installate…"; l.Prog = 0.3;
            // -3 keeps third-party apps, -i adds the installer and -f the APK path, giving lines
            // like "package:/data/app/x/base.apk=com.x installer=com.android.vending".
            var elenco = Cmd.Righe(Shell(serial, "pm list packages -3 -i -f", 60000)).ToList();
            var sospette = new List<object>();
            // Known Android entries are keyed by name ignoring case; two entries whose names
            // differ only by case make ToDictionary throw.
            var noti = Firme.Pup.Where(x => new Req(x).S("tipo") == "android")
                      .ToDictionary(x => new Req(x).S("nome"), x => new Req(x).S("motivo"), StringComparer.OrdinalIgnoreCase);

            int fatti = 0;
            foreach (string riga in elenco)
            {
                fatti++;
                // Progress runs from 0.3 to 0.95; with 10 apps, the fifth gives 0.3 + 0.325 =
                // 0.625. Lines that fail the pattern still advance it.
                l.Prog = 0.3 + 0.65 * fatti / Math.Max(1, elenco.Count);
                Match m = Regex.Match(riga, @"^package:(.+?\.apk)=(\S+)\s+installer=(\S+)");
                if (!m.Success) continue;
                string path = m.Groups[1].Value, pkg = m.Groups[2].Value, installer = m.Groups[3].Value;
                l.Msg = "Controllo " + pkg;
                var motivi = new List<string>(); int punti = 0;
                bool daStore = installer == "com.android.vending" || installer == "com.sec.android.app.samsungapps" ||
                               installer == "com.huawei.appmarket" || installer == "com.xiaomi.market" || installer == "com.amazon.venezia";
                // An installer of "null" means the APK was installed by hand; any installer
                // outside the store list adds 20.
                if (!daStore) { punti += 20; motivi.Add(installer == "null" ? "Installata fuori dagli store (file APK)" : "Installata da " + installer); }
                if (accessibilita.Contains(pkg)) { punti += 40; motivi.Add("Ha il permesso Accessibilità: può leggere lo schermo e premere pulsanti al posto tuo"); }
                if (admin.Contains(pkg))         { punti += 35; motivi.Add("È amministratore del dispositivo: è difficile da disinstallare"); }
                if (notifiche.Contains(pkg))     { punti += 15; motivi.Add("Legge tutte le notifiche (anche i codici delle banche)"); }
                if (installaDaAlt.Contains(pkg)) { punti += 15; motivi.Add("Può installare altre app"); }
                string noto;
                // A known-bad name adds 100 and its reason goes first in the list.
                if (noti.TryGetValue(pkg, out noto)) { punti += 100; motivi.Insert(0, noto); }

                if (!daStore)
                {
                    // Permissions are read only for apps outside the stores, and only when the
                    // name is plain enough to put into the shell command.
                    string perm = Regex.IsMatch(pkg, @"^[\w.]+$") ? Shell(serial, "dumpsys package " + pkg + " | grep 'granted=true'", 20000) : "";
                    if (Regex.IsMatch(perm, @"READ_SMS|RECEIVE_SMS|SEND_SMS")) { punti += 25; motivi.Add("Legge gli SMS (usato dai virus bancari)"); }
                    if (perm.Contains("READ_CALL_LOG") || perm.Contains("RECORD_AUDIO")) { punti += 10; motivi.Add("Accede a chiamate o microfono"); }
                    // controlla la firma
                    string o = Shell(serial, "sha256sum '" + path.Replace("'", "") + "'", 30000);
                    // The hash is the first 64-hex-digit run at a line start, which matches the
                    // output format of sha256sum.
                    Match fm = Regex.Match(o, @"^([0-9a-f]{64})", RegexOptions.Multiline);
                    string nf;
                    if (fm.Success && Firme.Hash.TryGetValue(fm.Groups[1].Value, out nf)) { punti += 100; motivi.Insert(0, "Virus conosciuto: " + nf); }
                }
                // Any app outside the stores reaches 20, while a store app needs a privilege worth
                // at least 20. For example, a sideloaded app with Accessibility scores 20+40=60
                // (medio), and adding device admin gives 95 (alto). The level uses the uncapped
                // score.
                if (punti >= 20)
                    sospette.Add(new { pkg = pkg, daStore = daStore, punti = Math.Min(100, punti),
                        livello = punti >= 70 ? "alto" : (punti >= 40 ? "medio" : "basso"), motivi = motivi,
                        bloccata = admin.Contains(pkg) });
            }
            l.Prog = 1;
            // The event counts only apps rated medio or alto.
            Eventi.Aggiungi("scansione", "Telefono controllato: " + telefono.Trim(),
                elenco.Count + " app, " + sospette.Count(x => { return ((dynamic)x).livello != "basso"; }) + " da controllare", "info");
            return new { telefono = telefono.Trim(), android = android, patch = patch, problemi = rep,
                sospette = sospette.OrderByDescending(x => (int)((dynamic)x).punti).ToList(), tutte = elenco.Count };
        }

        // ---------- rimozione (le app amministratore vengono disattivate) ----------
        public static object Rimuovi(string serial, string pkg)
        {
            // The name is checked before it is joined into the adb command line.
            if (!Regex.IsMatch(pkg ?? "", @"^[\w.]+$")) throw new Exception("Pacchetto non valido");
            string o = Esegui(serial, "uninstall " + pkg, 60000);
            // Success is detected only by the word "Success" in adb's output.
            if (o.Contains("Success")) { Eventi.Aggiungi("protezione", "App rimossa dal telefono", pkg, "ok"); return new { ok = true, messaggio = "App disinstallata" }; }
            // se è amministratore non si può: la congeliamo (resta sul telefono ma non gira)
            string f = Shell(serial, "pm disable-user --user 0 " + pkg, 30000);
            if (f.Contains("disabled"))
            {
                Eventi.Aggiungi("protezione", "App disattivata sul telefono", pkg, "ok");
                return new { ok = true, messaggio = "Non si può disinstallare (è amministratore del dispositivo): l'ho disattivata. Per toglierla: Impostazioni → Sicurezza → App di amministrazione del dispositivo, togli la spunta, poi disinstallala." };
            }
            // This result has no ok field and carries the raw output of both attempts.
            return new { messaggio = "Non riesco a toglierla: " + (o + " " + f).Trim() };
        }
    }
}
