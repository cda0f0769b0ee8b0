/*
 * Gathers the security state of a Windows PC and applies repairs for it. Autostart entries come
 * from the Run and RunOnce registry keys, the two Startup folders and scheduled tasks with logon
 * or boot triggers; Avvio scores each with Euristica and Firma, and AvvioDisattiva finds one again
 * by the Id a fresh VociAvvio call rebuilds, then disables it. Installed programs are matched
 * against Firme.Pup, the firewall is read and changed through PowerShell, and Controllo builds a
 * checklist whose repairable items Ripara handles. Failures come back as anonymous objects with an
 * errore property, which Errore reads by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;

namespace SeldeZa
{
    // Il controllo del PC: firewall, Defender, UAC, SmartScreen, hosts, programmi indesiderati
    // e ciò che parte da solo con Windows.
    public static class Sicurezza
    {
        /// <summary>
        /// Despite its name, this is the CurrentVersion prefix shared by the Run, RunOnce,
        /// Uninstall and Policies\System paths.
        /// </summary>
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\";
        /// <summary>
        /// The path is relative, so it is opened under HKCU or HKLM, with the group name "Run" or
        /// "StartupFolder" appended.
        /// </summary>
        const string Approvati = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        const string Admin = "Serve avviare il programma come amministratore";

        public static string NomeOs()
        {
            try
            {
                // This yields for example "ProductName DisplayVersion (build CurrentBuild)". A
                // missing DisplayVersion concatenates as empty text. A missing key, a missing
                // ProductName or any read error falls back to Environment.OSVersion.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null && k.GetValue("ProductName") != null)
                        return k.GetValue("ProductName") + " " + k.GetValue("DisplayVersion") + " (build " + k.GetValue("CurrentBuild") + ")";
            }
            catch { }
            return Environment.OSVersion.ToString();
        }

        /// <summary>Il programma di una riga di comando: tra virgolette, fino a ".exe" o fino al primo spazio.</summary>
        static string Programma(string comando, out string argomenti)
        {
            string c = Environment.ExpandEnvironmentVariables(comando ?? "").Trim();
            // A leading quote with no closing quote gives -1 here, so the text is split as
            // unquoted and the stray quote is trimmed on return.
            int fine = c.StartsWith("\"") ? c.IndexOf('"', 1) : -1;
            // For "\"C:\Program Files\A\a.exe\" /x", the closing quote is found and the result is
            // C:\Program Files\A\a.exe with arguments "/x".
            if (fine > 0) { argomenti = c.Substring(fine + 1).Trim(); return c.Substring(1, fine - 1); }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // An existing file is checked first, so a path with spaces and no ".exe" (such as a
            // shortcut in a Startup folder) stays whole. Otherwise "C:\Program Files\A\a.exe /x"
            // is cut after ".exe", and anything else is cut at the first space.
            fine = File.Exists(c) ? c.Length : exe > 0 ? exe + 4 : c.IndexOf(' ') > 0 ? c.IndexOf(' ') : c.Length;
            argomenti = c.Substring(fine).Trim();
            return c.Substring(0, fine).Trim('"');
        }

        /// <summary>Disattivata in Gestione attività: il primo byte del valore in StartupApproved è dispari.</summary>
        static bool Approvata(RegistryKey radice, string gruppo, string nome)
        {
            using (var k = radice.OpenSubKey(Approvati + gruppo))
            {
                var b = k == null ? null : k.GetValue(nome) as byte[];
                // A missing or empty value counts as enabled. A first byte of 02 reads as enabled
                // and 03 as disabled.
                return b == null || b.Length == 0 || (b[0] & 1) == 0;
            }
        }

        public static List<VoceAvvio> VociAvvio()
        {
            var r = new List<VoceAvvio>();
            // Each registry key, folder and the task query sit in their own try, so one failing
            // source is logged and the others are still listed.
            foreach (var radice in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (var chiave in new[] { "Run", "RunOnce" })
                {
                    try
                    {
                        // For example "HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run". The Id
                        // appends "\" and the value name, and AvvioDisattiva later matches on that
                        // Id.
                        string dove = (radice == Registry.CurrentUser ? "HKCU\\" : "HKLM\\") + Run + chiave;
                        using (var k = radice.OpenSubKey(Run + chiave))
                            if (k != null)
                                foreach (var n in k.GetValueNames())
                                {
                                    string cmd = Convert.ToString(k.GetValue(n)), arg;
                                    // RunOnce entries are looked up under the same "Run" approval
                                    // group as Run entries.
                                    r.Add(new VoceAvvio { Id = dove + "\\" + n, Tipo = "registro", Nome = n, Comando = cmd, Exe = Programma(cmd, out arg), Dove = dove, Attiva = Approvata(radice, "Run", n) });
                                }
                    }
                    catch (Exception e) { App.Log("Avvio " + chiave + ": " + e.Message); }
                }
            foreach (var cartella in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                try
                {
                    string dir = Environment.GetFolderPath(cartella);
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    // The per-user Startup folder pairs with HKCU and CommonStartup with HKLM for
                    // the approval lookup. The Id of a folder entry is its full file path.
                    var radice = cartella == Environment.SpecialFolder.Startup ? Registry.CurrentUser : Registry.LocalMachine;
                    foreach (var f in Directory.GetFiles(dir).Where(x => !Path.GetFileName(x).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                        r.Add(new VoceAvvio { Id = f, Tipo = "cartella", Nome = Path.GetFileName(f), Comando = f, Exe = f, Dove = dir, Attiva = Approvata(radice, "StartupFolder", Path.GetFileName(f)) });
                }
                catch (Exception e) { App.Log("Avvio " + cartella + ": " + e.Message); }
            }
            try
            {
                // Le attività in XML: i nomi dei trigger non dipendono dalla lingua di Windows.
                var x = new XmlDocument();
                // "/XML ONE" returns all tasks in a single XML document, each Task element
                // preceded by a comment holding the task's name. The output is decoded with
                // Cmd.Oem.
                x.LoadXml(Cmd.Esegui("schtasks.exe", "/Query /XML ONE", 60000, null, Cmd.Oem));
                string nome = null;
                foreach (XmlNode n in x.DocumentElement.ChildNodes)
                {
                    // The name from a comment carries over to the following Task element. Any Task
                    // before the first comment is skipped.
                    if (n is XmlComment) { nome = n.Value.Trim(); continue; }
                    if (n.LocalName != "Task" || nome == null) continue;
                    // local-name() ignores the task-schema namespace. Only tasks with a logon or
                    // boot trigger are kept.
                    if (n.SelectSingleNode("*[local-name()='Triggers']/*[local-name()='LogonTrigger' or local-name()='BootTrigger']") == null) continue;
                    var es = n.SelectSingleNode("*[local-name()='Actions']/*[local-name()='Exec']");
                    if (es == null) continue;
                    string prog = Testo(es, "Command"), arg;
                    // The command line is rebuilt so Programma can split it again. Command
                    // C:\Program Files\X\x.exe with Arguments -a gives "\"C:\Program
                    // Files\X\x.exe\" -a".
                    string cmd = (prog.Contains(" ") ? "\"" + prog + "\"" : prog) + (Testo(es, "Arguments") == "" ? "" : " " + Testo(es, "Arguments"));
                    // A task counts as disabled only when Settings/Enabled reads exactly "false";
                    // a missing element counts as enabled.
                    r.Add(new VoceAvvio { Id = "attivita:" + nome, Tipo = "attivita", Nome = nome, Comando = cmd, Exe = Programma(cmd, out arg), Dove = "Utilità di pianificazione", Attiva = Testo(n, "Settings", "Enabled") != "false" });
                }
            }
            catch (Exception e) { App.Log("Avvio attività: " + e.Message); }
            return r;
        }
        static string Testo(XmlNode n, params string[] percorso)
        {
            var t = n.SelectSingleNode(string.Join("/", percorso.Select(p => "*[local-name()='" + p + "']")));
            return t == null ? "" : t.InnerText.Trim();
        }

        public static object Avvio(Lavoro l)
        {
            var voci = VociAvvio();
            var r = new List<object>();
            foreach (var v in voci)
            {
                // Progress is the share of entries already done. Math.Max keeps an empty list from
                // dividing by zero.
                l.Msg = "Controllo " + v.Nome; l.Prog = (double)r.Count / Math.Max(1, voci.Count);
                var t = string.IsNullOrEmpty(v.Exe) ? null : Euristica.Valuta(v.Exe, "avvio");
                // Euristica runs on any non-empty path, but the signature check runs only on files
                // that exist.
                var f = string.IsNullOrEmpty(v.Exe) || !File.Exists(v.Exe) ? null : Firma.Verifica(v.Exe);
                r.Add(new { id = v.Id, tipo = v.Tipo, nome = v.Nome, comando = v.Comando, exe = v.Exe, dove = v.Dove, attiva = v.Attiva,
                    livello = t == null ? null : t.Livello, punti = t == null ? 0 : t.Punti, motivo = t == null ? null : t.Motivo, editore = f == null ? null : f.Editore });
            }
            return new { voci = r };
        }

        public static object AvvioDisattiva(string id)
        {
            // The list is rebuilt, so an entry removed since it was shown is reported as not
            // found.
            var v = VociAvvio().FirstOrDefault(x => x.Id == id);
            if (v == null) return new { errore = "Voce di avvio non trovata" };
            if (v.Tipo == "attivita")
            {
                // The task name is passed quoted. A nonzero exit code returns schtasks' own output
                // as the error.
                int code; string o = Cmd.Esegui("schtasks.exe", "/Change /TN \"" + v.Nome + "\" /DISABLE", out code, 30000, null, Cmd.Oem);
                if (code != 0) return new { errore = o.Trim() };
            }
            else
            {
                // The entry is machine-wide when a registry entry sits under HKLM or a folder
                // entry lies in CommonStartup. These need administrator rights.
                bool macchina = v.Tipo == "registro" ? v.Dove.StartsWith("HKLM") : v.Dove.Equals(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StringComparison.OrdinalIgnoreCase);
                if (macchina && !App.IsAdmin()) return new { errore = Admin };
                // Come Gestione attività: 3 nel primo byte, poi l'ora della modifica.
                var b = new byte[12]; b[0] = 3;
                BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc()).CopyTo(b, 4);
                // CreateSubKey also creates the approval group key when it does not exist yet.
                using (var k = (macchina ? Registry.LocalMachine : Registry.CurrentUser).CreateSubKey(Approvati + (v.Tipo == "cartella" ? "StartupFolder" : "Run")))
                    k.SetValue(v.Nome, b, RegistryValueKind.Binary);
            }
            Eventi.Aggiungi("protezione", "Avvio automatico disattivato: " + v.Nome, v.Comando, "info");
            return new { ok = true };
        }

        public static object Pup(Lavoro l)
        {
            // The signatures must be loaded before Firme.Pup is read. Entries of type android and
            // entries with an empty name are dropped.
            Firme.Carica();
            var noti = Firme.Pup.Select(x => new Req(x)).Where(x => x.S("tipo") != "android" && x.S("nome") != "").ToList();
            var trovati = new List<object>(); int letti = 0;
            // The three lists are 64-bit machine-wide, 32-bit machine-wide (WOW6432Node) and
            // per-user programs.
            var chiavi = new[] { Tuple.Create(Registry.LocalMachine, Run + "Uninstall"), Tuple.Create(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"), Tuple.Create(Registry.CurrentUser, Run + "Uninstall") };
            foreach (var c in chiavi)
            {
                l.Msg = "Leggo i programmi installati…";
                try
                {
                    using (var k = c.Item1.OpenSubKey(c.Item2))
                        if (k != null)
                            foreach (var s in k.GetSubKeyNames())
                                using (var p = k.OpenSubKey(s))
                                {
                                    string nome = p == null ? "" : Convert.ToString(p.GetValue("DisplayName"));
                                    if (nome == "") continue;
                                    // Only subkeys with a DisplayName are counted in programmi.
                                    letti++;
                                    // The match is a case-insensitive substring and the first
                                    // known entry wins: a known name "Toolbar" matches "Acme
                                    // Toolbar 2.0".
                                    var n = noti.FirstOrDefault(x => nome.IndexOf(x.S("nome"), StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (n != null)
                                        trovati.Add(new { nome = nome, editore = Convert.ToString(p.GetValue("Publisher")), motivo = n.S("motivo"), tipo = n.S("tipo"), comando = Convert.ToString(p.GetValue("UninstallString")) });
                                }
                }
                catch (Exception e) { App.Log("Programmi installati: " + e.Message); }
            }
            return new { trovati = trovati, programmi = letti };
        }

        public static object Disinstalla(string comando)
        {
            if (string.IsNullOrWhiteSpace(comando)) return new { errore = "Manca il comando di disinstallazione" };
            string arg, exe = Programma(comando, out arg);
            // The runas verb asks for elevation. If the prompt is refused, Process.Start throws
            // and the message is returned as the error. The uninstaller is not waited for.
            try { Process.Start(new ProcessStartInfo(exe, arg) { UseShellExecute = true, Verb = "runas" }); }
            catch (Exception e) { return new { errore = e.Message }; }
            Eventi.Aggiungi("protezione", "Disinstallazione avviata", comando, "info");
            return new { ok = true, messaggio = "Disinstallazione avviata: segui le finestre del programma" };
        }

        static string Errore(object r)
        {
            // Success results have no errore property (a Dictionary has none either), so they give
            // null here.
            var p = r.GetType().GetProperty("errore");
            return p == null ? null : Convert.ToString(p.GetValue(r));
        }

        public static object Firewall()
        {
            // Each profile becomes a name and a true/false attivo. bloccati lists the descriptions
            // of rules in the SeldeZa group, where FirewallBlocca stores the program path.
            string o = Cmd.PowerShell(
                "[pscustomobject]@{profili=@(Get-NetFirewallProfile|%{[pscustomobject]@{nome=[string]$_.Name;attivo=[string]$_.Enabled -eq 'True'}});" +
                "bloccati=@(Get-NetFirewallRule -Group 'SeldeZa' -ErrorAction SilentlyContinue|%{[string]$_.Description})}|ConvertTo-Json -Compress -Depth 4", 60000);
            Dictionary<string, object> d = null;
            try { d = App.Json.Deserialize<Dictionary<string, object>>(Motori.EstraiJson(o)); } catch { }
            // Unreadable output or a missing profili key gives empty lists, and attivo then comes
            // out false.
            if (d == null || !d.ContainsKey("profili")) d = new Dictionary<string, object> { { "profili", new object[0] }, { "bloccati", new object[0] } };
            var profili = ((System.Collections.IEnumerable)d["profili"]).OfType<Dictionary<string, object>>().ToList();
            // The firewall counts as on only when at least one profile was read and every profile
            // is enabled.
            d["attivo"] = profili.Count > 0 && profili.All(p => new Req(p).B("attivo"));
            d["admin"] = App.IsAdmin();
            return d;
        }

        public static object FirewallAttiva()
        {
            if (!App.IsAdmin()) return new { errore = Admin };
            // 'ok' is printed only after Set-NetFirewallProfile succeeds; otherwise the exception
            // message is printed instead.
            string end = Cmd.PowerShell("try{Set-NetFirewallProfile -Profile Domain,Public,Private -Enabled True -ErrorAction Stop;'ok'}catch{$_.Exception.Message}", 60000);
            if (!end.Trim().EndsWith("ok")) return new { errore = end.Trim() };
            Eventi.Aggiungi("protezione", "Firewall di Windows attivato", "", "ok");
            return Firewall();
        }

        public static object FirewallBlocca(string exe, bool blocca)
        {
            if (!App.IsAdmin()) return new { errore = Admin };
            if (string.IsNullOrEmpty(exe)) return new { errore = "Scegli il programma" };
            // Single quotes are doubled so the path stays inside PowerShell single-quoted strings.
            // The rule name is "SeldeZa blocca " followed by the path.
            string q = exe.Replace("'", "''"), nome = "'SeldeZa blocca " + q + "'";
            // Any previous rule with the same name is removed first, so blocking twice leaves a
            // single rule. With blocca false, only the removal runs.
            string end = Cmd.PowerShell("try{Remove-NetFirewallRule -DisplayName " + nome + " -ErrorAction SilentlyContinue;" +
                (blocca ? "New-NetFirewallRule -DisplayName " + nome + " -Group 'SeldeZa' -Direction Outbound -Action Block -Program '" + q + "' -Description '" + q + "' -ErrorAction Stop|Out-Null;" : "") +
                "'ok'}catch{$_.Exception.Message}", 60000);
            if (!end.Trim().EndsWith("ok")) return new { errore = end.Trim() };
            Eventi.Aggiungi("protezione", (blocca ? "Internet bloccato per " : "Internet sbloccato per ") + Path.GetFileName(exe), exe, "info");
            return Firewall();
        }

        public static object Controllo(Lavoro l)
        {
            var voci = new List<object>();
            Action<string, string, bool, string, bool> voce = (id, titolo, ok, dettaglio, riparabile) =>
                voci.Add(new { id, titolo, ok, dettaglio, riparabile });
            l.Msg = "Controllo il firewall…"; l.Prog = 0.1;
            // Firewall() returns a Dictionary here, so the cast holds. An error object is returned
            // only by FirewallAttiva and FirewallBlocca.
            bool fw = new Req((Dictionary<string, object>)Firewall()).B("attivo");
            voce("firewall", "Firewall di Windows", fw, fw ? "Attivo su tutte le reti" : "Spento su almeno una rete", true);
            l.Msg = "Controllo Microsoft Defender…"; l.Prog = 0.4;
            var d = new Req(Motori.DefenderStato(true) as Dictionary<string, object>);
            var altri = Motori.AltriAntivirus();
            // Protection counts as on when Defender's real-time monitoring is on or any other
            // antivirus is reported.
            bool def = d.B("tempoReale") || altri.Count > 0;
            voce("defender", "Protezione in tempo reale di Windows", def, altri.Count > 0 ? "Protegge " + string.Join(", ", altri) : def ? "Microsoft Defender attivo" : "Microsoft Defender è spento", true);
            l.Msg = "Controllo le impostazioni di Windows…"; l.Prog = 0.7;
            // UAC counts as on when the EnableLUA value is missing or cannot be read.
            bool uac = true;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(Run + @"Policies\System"))
                    if (k != null && k.GetValue("EnableLUA") != null) uac = Convert.ToInt32(k.GetValue("EnableLUA")) != 0;
            }
            catch { }
            voce("uac", "Controllo dell'account utente (UAC)", uac, uac ? "Attivo" : "Spento: i programmi possono cambiare il PC senza chiedere", true);
            // Only the exact text "Off" counts as disabled; a null value becomes "" and counts as
            // on.
            string smart = Convert.ToString(((dynamic)Web.Stato()).smartscreen);
            voce("smartscreen", "SmartScreen", smart != "Off", smart != "Off" ? "Avvisa prima di aprire programmi sconosciuti" : "Spento", true);
            var hosts = Web.HostsModificato();
            // The hosts item is marked not repairable, matching the exception Ripara throws for
            // it.
            voce("hosts", "File hosts", hosts.Count == 0, hosts.Count == 0 ? "Nessuna modifica" : string.Join("; ", hosts), false);
            l.Prog = 1;
            return new { os = NomeOs(), voci };
        }

        public static void Ripara(Lavoro l, string id)
        {
            l.Msg = "Riparo…";
            // The id is checked before admin rights, so hosts and unknown ids fail even for an
            // administrator.
            if (id == "hosts") throw new Exception("Il file hosts va corretto a mano: cancella le righe segnalate");
            if (id != "firewall" && id != "defender" && id != "uac" && id != "smartscreen") throw new Exception("Controllo sconosciuto");
            if (!App.IsAdmin()) throw new Exception(Admin);
            string err = null;
            if (id == "firewall") err = Errore(FirewallAttiva());
            else if (id == "smartscreen") err = Errore(Web.Imposta("smartscreen", true));
            else if (id == "uac")
                using (var k = Registry.LocalMachine.CreateSubKey(Run + @"Policies\System")) k.SetValue("EnableLUA", 1, RegistryValueKind.DWord);
            else
            {
                string end = Cmd.PowerShell("try{Set-MpPreference -DisableRealtimeMonitoring $false -ErrorAction Stop;'ok'}catch{$_.Exception.Message}", 60000);
                if (!end.Trim().EndsWith("ok")) err = end.Trim();
            }
            if (err != null) throw new Exception(err);
            Eventi.Aggiungi("protezione", "Riparato: " + id, "", "ok");
            // After a repair, the full check runs again and becomes the job's result, resetting
            // its progress along the way.
            l.Risultato = Controllo(l);
        }
    }
}
