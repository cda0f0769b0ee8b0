/*
 * These tests cover features that go through Windows tools: Defender and firewall settings through
 * PowerShell, Defender scans and updates through MpCmdRun, and scheduled tasks through schtasks.
 * The helpers write the EICAR test string to a file, pick one entry of a security check by id, and
 * find a scheduled task in schtasks' XML output. Tests that turn a protection off switch it back
 * on in `finally`, or repair it as part of the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace SeldeZa.Tests
{
    // I lavori che passano per i programmi di Windows (qui i sostituti di stubs/): PowerShell con Defender
    // e firewall, MpCmdRun, schtasks. Ogni chiamata a PowerShell costa circa un secondo.
    public class WindowsTests : Prova
    {
        /// <summary>
        /// XML namespace of Task Scheduler task definitions, needed to find elements in a task's
        /// XML.
        /// </summary>
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        static string Eicar(string dir)
        {
            string f = Path.Combine(dir, "eicar.com");
            // The standard EICAR antivirus test string, which Defender reports as
            // Virus:DOS/EICAR_Test_File.
            File.WriteAllText(f, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
            return f;
        }

        static Dictionary<string, object> Voce(Dictionary<string, object> controllo, string id)
        {
            // `Single` throws if the id is missing or appears more than once among the check's
            // entries.
            return Ambiente.Elenco(((Dictionary<string, object>)controllo["risultato"])["voci"]).Single(v => (string)v["id"] == id);
        }

        static XElement Attivita(string nome)
        {
            // schtasks lists every task in one XML document, with each task's name in a comment
            // placed just before its element; a task that does not exist gives null.
            var x = XElement.Parse(Cmd.Esegui("schtasks.exe", "/Query /XML ONE"));
            var c = x.Nodes().OfType<XComment>().FirstOrDefault(n => n.Value.Trim() == nome);
            return c == null ? null : (XElement)c.NextNode;
        }

        [Fact]
        public void PanoramicaSegnalaDefenderSpento()
        {
            // Real-time protection is turned off so the overview reports the risk; `finally` turns
            // it back on and asks `Motori` for the Defender state again.
            Cmd.PowerShell("Set-MpPreference -DisableRealtimeMonitoring $true");
            try
            {
                Ambiente.Chiama("defender");
                var p = Ambiente.Chiama("panoramica");
                var d = (Dictionary<string, object>)p["defender"];
                Assert.True((bool)d["presente"]);
                Assert.True((bool)d["pronto"]);
                Assert.False((bool)d["tempoReale"]);
                // With Defender present and ready but real-time protection off, the overall state
                // is "rischio", with a serious "defender" problem.
                Assert.Equal("rischio", p["stato"]);
                Assert.Contains(Ambiente.Elenco(p["problemi"]), x => (string)x["id"] == "defender" && (bool)x["grave"]);
            }
            finally { Cmd.PowerShell("Set-MpPreference -DisableRealtimeMonitoring $false"); Motori.DefenderStato(true); }
        }

        [Fact]
        public void DefenderStatoAggiornamentoOfflineEStorico()
        {
            var d = Ambiente.Chiama("defender");
            Assert.True((bool)d["ok"]);
            Assert.Equal("Normal", d["modo"]);
            Assert.True((bool)d["mpcmdrun"]);
            // After an update the reported signature value differs from the one read before it.
            Assert.Equal("ok", Motori.DefenderAggiorna(null));
            Assert.NotEqual(d["firme"], Ambiente.Chiama("defender")["firme"]);

            Assert.True((bool)Ambiente.Chiama("defender/offline")["ok"]);

            string f = Eicar(Ambiente.Cartella("storico"));
            Assert.Single(Motori.DefenderScansiona(new[] { Path.GetDirectoryName(f) }));
            // una cartella scritta con la barra in fondo, come C:\
            Assert.Single(Motori.DefenderScansiona(new[] { Path.GetDirectoryName(f) + "\\" }));
            var s = (Dictionary<string, object>)Ambiente.Lavoro("defender/storico")["risultato"];
            // Defender's history lists the file found by the scans above, under Defender's threat
            // name.
            var v = Ambiente.Elenco(s["voci"]).First(x => (string)x["file"] == f);
            Assert.Equal("Virus:DOS/EICAR_Test_File", v["nome"]);
        }

        [Fact]
        public void WebAttivaLaProtezioneDellaRete()
        {
            // The response reports the network protection setting as 1 once it is on.
            Assert.Equal(1, Ambiente.Chiama("web/imposta", new { chiave = "rete", valore = true })["rete"]);
            Assert.Equal(1, Ambiente.Chiama("web")["rete"]);
        }

        [Fact]
        public void RansomwareAttivaLAccessoControllato()
        {
            var r = Ambiente.Chiama("ransomware/imposta", new { chiave = "accessoControllato", valore = true });
            Assert.Equal(1, r["windowsAttivo"]);
            // Controlled folder access also allows the app's own executable, so the app can still
            // write to protected folders.
            Assert.Contains(Application.ExecutablePath, Cmd.PowerShell("(Get-MpPreference).ControlledFolderAccessAllowedApplications"));
        }

        [Fact]
        public void ScansionePersonalizzataConDueMotori()
        {
            string dir = Ambiente.Cartella("scansione"), f = Eicar(dir);
            File.WriteAllText(Path.Combine(dir, "lettera.txt"), "Cara zia, tutto bene.");
            var j = Ambiente.Lavoro("scansione/avvia", new { tipo = "personalizzata", percorsi = new[] { dir }, motori = new[] { "mibevo", "defender" } });
            var r = (Dictionary<string, object>)j["risultato"];
            // Both files are counted, but the EICAR file found by both engines is reported only
            // once, under the MIBEVO engine, with Defender's name added at the end of the reason.
            Assert.Equal(2, r["file"]);
            var t = Ambiente.Elenco(r["trovati"]).Single();
            Assert.Equal(f, t["File"]);
            Assert.Equal("Firme MIBEVO", t["Motore"]);
            Assert.EndsWith("anche Microsoft Defender: Virus:DOS/EICAR_Test_File", (string)t["Motivo"]);
        }

        [Fact]
        public void PianificaCreaECancellaLAttivita()
        {
            // A weekly schedule creates a task that runs the app with "/scan completa" every
            // Monday at 21:30.
            var r = Ambiente.Chiama("pianifica/imposta", new { frequenza = "settimana", ora = "21:30", tipo = "completa" });
            Assert.Equal("settimana", r["freq"]);
            var a = Attivita(@"\SeldeZa - scansione");
            Assert.Equal(Application.ExecutablePath, a.Descendants(Ns + "Command").Single().Value);
            Assert.Equal("/scan completa", a.Descendants(Ns + "Arguments").Single().Value);
            Assert.Single(a.Descendants(Ns + "Monday"));
            Assert.EndsWith("T21:30:00", a.Descendants(Ns + "StartBoundary").Single().Value);

            // l'ora si controlla solo nella forma: 25:99 arriva a schtasks, che la rifiuta
            Assert.StartsWith("ERROR:", (string)Ambiente.Chiama("pianifica/imposta", new { frequenza = "giorno", ora = "25:99" })["errore"]);
            Assert.Equal("settimana", Ambiente.Chiama("pianifica")["freq"]);

            // Setting the frequency to "off" deletes the task.
            Assert.Equal("off", Ambiente.Chiama("pianifica/imposta", new { frequenza = "off" })["freq"]);
            Assert.Null(Attivita(@"\SeldeZa - scansione"));
        }

        [Fact]
        public void AvvioConWindowsCreaLAttivitaAllAccesso()
        {
            // Turning on start with Windows creates a logon task named "\SeldeZa" that starts the
            // app with "/tray"; it is listed as a startup entry of type "attivita", and turning
            // the setting off removes it.
            Ambiente.Chiama("impostazioni/salva", new { chiave = "avvioWindows", valore = true });
            var v = Sicurezza.VociAvvio().Single(x => x.Nome == @"\SeldeZa");
            Assert.Equal("attivita", v.Tipo);
            Assert.Equal(Application.ExecutablePath, v.Exe);
            Assert.EndsWith(" /tray", v.Comando);
            Assert.True(v.Attiva);

            Ambiente.Chiama("impostazioni/salva", new { chiave = "avvioWindows", valore = false });
            Assert.DoesNotContain(Sicurezza.VociAvvio(), x => x.Nome == @"\SeldeZa");
        }

        [Fact]
        public void AvvioDisattivaUnAttivitaAllAccesso()
        {
            // One logon task and one daily task; only the logon task should count as a startup
            // entry.
            Cmd.Esegui("schtasks.exe", "/Create /TN \"Prova accesso\" /TR \"/bin/true --avvio\" /SC ONLOGON /F");
            Cmd.Esegui("schtasks.exe", "/Create /TN \"Prova giornaliera\" /TR /bin/true /SC DAILY /ST 10:00 /F");
            try
            {
                var voci = Sicurezza.VociAvvio();
                // solo le attività che partono all'accesso o all'avvio sono voci di avvio
                Assert.DoesNotContain(voci, x => x.Nome == @"\Prova giornaliera");
                var v = voci.Single(x => x.Nome == @"\Prova accesso");
                // The executable is taken from the task's command without its argument.
                Assert.Equal("/bin/true", v.Exe);

                Assert.True((bool)Ambiente.Chiama("avvio/disattiva", new { id = v.Id })["ok"]);
                // The disabled task stays listed under the same id, now as inactive.
                Assert.False(Sicurezza.VociAvvio().Single(x => x.Id == v.Id).Attiva);
            }
            finally
            {
                Cmd.Esegui("schtasks.exe", "/Delete /TN \"Prova accesso\" /F");
                Cmd.Esegui("schtasks.exe", "/Delete /TN \"Prova giornaliera\" /F");
            }
        }

        [Fact]
        public void FirewallBloccaESbloccaUnProgramma()
        {
            // The apostrophe in the name tests the quoting of the path passed to the firewall
            // commands.
            string exe = Path.Combine(Ambiente.Cartella("firewall"), "l'altro gioco.exe");
            var r = Ambiente.Chiama("firewall/blocca", new { exe });
            Assert.Contains(exe, ((System.Collections.IEnumerable)r["bloccati"]).Cast<string>());
            // With "sblocca" the same request removes the rule, and the returned list no longer
            // has the program.
            r = Ambiente.Chiama("firewall/blocca", new { exe, sblocca = true });
            Assert.DoesNotContain(exe, ((System.Collections.IEnumerable)r["bloccati"]).Cast<string>());
        }

        [Fact]
        public void SicurezzaTrovaIlFirewallSpentoERiparaLoAccende()
        {
            // Turning off a single profile is enough for the check to report the firewall as off
            // on at least one network.
            Cmd.PowerShell("Set-NetFirewallProfile -Profile Public -Enabled False");
            var v = Voce(Ambiente.Lavoro("sicurezza"), "firewall");
            Assert.False((bool)v["ok"]);
            Assert.Equal("Spento su almeno una rete", v["dettaglio"]);

            // Repairing runs the check again, and the firewall entry is now "ok".
            v = Voce(Ambiente.Lavoro("sicurezza/ripara", new { id = "firewall" }), "firewall");
            Assert.True((bool)v["ok"]);
        }
    }
}
