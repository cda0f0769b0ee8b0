/*
 * A local update server runs as a child process for as long as the `ServerTests` class runs. The
 * fixture chooses a free port, waits until the server answers, and points the three download-URL
 * settings at it. The tests then drive updates, signature-based scans, file reports, the ClamAV
 * install and the phone check against that server. Each test removes what it downloaded or created
 * and reloads the signatures, so the next test starts from the included ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SeldeZa.Tests
{
    /// <summary>Il server sostituto (stubs/bin/server.exe) su una porta libera, per tutta la classe;
    /// le tre impostazioni del programma puntano a lui.</summary>
    public class ServerSostituto : IDisposable
    {
        /// <summary>
        /// Base URL ending in "/", to which each test appends a resource name.
        /// </summary>
        public readonly string Url;
        readonly Process p;

        /// <summary>
        /// Prepares the environment first, then starts the server, and writes the settings only
        /// once the server answers.
        /// </summary>
        public ServerSostituto()
        {
            Ambiente.Prepara();
            // Binding to port 0 lets the system choose a free port; the listener is stopped right
            // away so the server process can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // Goes up five folders from the test output folder to reach the repository root, where
            // the server binary is.
            string radice = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(radice, "stubs/bin/server.exe") + "\" " + porta) { UseShellExecute = false });
            Url = "http://127.0.0.1:" + porta + "/";
            // Tries to download the manifest up to 51 times, 200 ms apart; after the 51st failure
            // the exception filter no longer matches and the error ends the fixture.
            for (int i = 0; ; i++)
                try { using (var w = new WebClient()) w.DownloadString(Url + "manifest.json"); break; }
                catch when (i < 50) { Thread.Sleep(200); }
            Imp.Scrivi("urlAggiornamenti", Url);
            Imp.Scrivi("urlClamAV", Url + "clamav/releases/latest");
            Imp.Scrivi("urlStrumentiAndroid", Url + "platform-tools-latest-windows.zip");
        }

        /// <summary>
        /// Kills the server and waits for it to exit, so the port and its files are released.
        /// </summary>
        public void Dispose() { p.Kill(); p.WaitForExit(); }
    }

    public class ServerTests : Prova, IClassFixture<ServerSostituto>
    {
        readonly ServerSostituto s;
        /// <summary>
        /// xUnit creates the fixture once and passes the same instance to every test in this class.
        /// </summary>
        public ServerTests(ServerSostituto s) { this.s = s; }

        /// <summary>
        /// Casts a nested response value to a dictionary.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        [Fact]
        public void AggiornamentoPortaFirmeSitiVersioneEProgrammiIndesiderati()
        {
            string chiave = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ProvaServerSeldeZa";
            try
            {
                // A single update run fetches the signatures, the scam-site list and the app
                // version, and reports each of them as a line in the job text.
                var j = Ambiente.Lavoro("aggiornamenti/ora");
                Assert.Contains("Firme MIBEVO: aggiornate alla 2026.11.02.0 · siti truffa 2026.11.02", (string)j["testo"]);
                // The newer version and its download page are saved as settings rather than being
                // installed.
                Assert.Equal("1.1.0", Imp.Leggi("nuovaVersione"));
                Assert.Equal("https://seldeza.example/scarica/", Imp.Leggi("nuovaVersioneUrl"));
                // The domain list just downloaded marks this site as dangerous.
                Assert.Equal("pericoloso", Ambiente.Chiama("web/link", new { url = "https://www.pacchi-in-giacenza.example/traccia" })["esito"]);

                // le firme e le regole scaricate si usano nella scansione
                string dir = Ambiente.Cartella("firme-server");
                File.WriteAllText(Path.Combine(dir, "prova.bin"), "SeldeZa: file di prova per le firme MIBEVO");
                File.WriteAllText(Path.Combine(dir, "copia.ps1"), "Copy-Item \"$env:LOCALAPPDATA\\Google\\Chrome\\User Data\\Default\\Login Data\" x; Invoke-WebRequest -Method Post");
                // The scan uses the MIBEVO engine only, so both findings must come from the
                // downloaded signatures: one by file content match, one by a script rule.
                var r = D(Ambiente.Lavoro("scansione/avvia", new { tipo = "personalizzata", percorsi = new[] { dir }, motori = new[] { "mibevo" } })["risultato"]);
                var t = Ambiente.Elenco(r["trovati"]).ToDictionary(x => Path.GetFileName((string)x["File"]));
                Assert.Equal("Trojan.Prova.SeldeZa (file di prova)", t["prova.bin"]["Minaccia"]);
                Assert.Equal("Ruba le password salvate nel browser", t["copia.ps1"]["Motivo"]);

                // A program registered under the current user's Uninstall key whose display name
                // matches a PUP entry in the downloaded signatures.
                using (var k = Registry.CurrentUser.CreateSubKey(chiave)) k.SetValue("DisplayName", "BarraCerca Plus 3.2");
                // `Single` also checks that no other installed program is reported.
                var pup = Ambiente.Elenco(D(Ambiente.Lavoro("pup")["risultato"])["trovati"]).Single();
                Assert.Equal("BarraCerca Plus 3.2", pup["nome"]);
                Assert.Equal("Cambia il motore di ricerca del browser e mostra pubblicità", pup["motivo"]);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(chiave, false);
                // Removing the signature file, the domain file and its ".ver" companion, then
                // reloading, brings the included signatures back.
                foreach (var f in new[] { Firme.FileFirme, Firme.FileDomini, Firme.FileDomini + ".ver" }) File.Delete(f);
                Firme.Carica();
            }
        }

        [Fact]
        public void FirmeDanneggiateLascianoLeVecchie()
        {
            // un server le cui firme non hanno l'impronta che il manifesto dichiara
            string dir = Ambiente.Cartella("server-guasto");
            // A local folder serves as the update source; its manifest declares a hash that does
            // not match the signature file next to it.
            File.WriteAllText(Path.Combine(dir, "mibevo.json"), "{\"versione\":\"9\"}");
            File.WriteAllText(Path.Combine(dir, "manifest.json"), "{\"versione\":\"9\",\"firme\":\"mibevo.json\",\"firmeSha256\":\"" + new string('0', 64) + "\"}");
            Directory.CreateDirectory(App.DirFirme);
            File.WriteAllText(Firme.FileFirme, "{\"versione\":\"vecchia\"}");
            // The update URL can be a file URI, so no server is needed for this test.
            Imp.Scrivi("urlAggiornamenti", new Uri(dir + "/").AbsoluteUri);
            try
            {
                var j = Ambiente.Lavoro("aggiornamenti/ora");
                Assert.Contains("Firme MIBEVO: file firme danneggiato (impronta diversa)", (string)j["testo"]);
                // The old signature file stays byte for byte as it was.
                Assert.Equal("{\"versione\":\"vecchia\"}", File.ReadAllText(Firme.FileFirme));
            }
            finally { Imp.Scrivi("urlAggiornamenti", s.Url); File.Delete(Firme.FileFirme); Firme.Carica(); }
        }

        [Fact]
        public void SegnalaFileArrivaAlServer()
        {
            string f = Path.Combine(Ambiente.Cartella("segnala"), "strano.exe");
            File.WriteAllText(f, "MZ strano");
            // The report response carries the file's SHA-256, and the server writes the user's
            // note into "segnalazioni.txt" in the folder named by the "STUB_DATI" environment
            // variable.
            var r = Ambiente.Chiama("segnala-file", new { path = f, nota = "arrivato per posta" });
            Assert.True((bool)r["ok"]);
            Assert.Equal(Impronta.Sha256(f), r["sha256"]);
            Assert.Contains("\"nota\":\"arrivato per posta\"", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUB_DATI"), "segnalazioni.txt")));
        }

        [Fact]
        public void ClamAVSiInstallaTrovaEsiRimuove()
        {
            try
            {
                // Installing downloads the ClamAV release from the server, and afterwards the
                // engine reports itself ready.
                Assert.Equal("ok", Ambiente.Lavoro("clamav/installa")["cosa"]);
                Assert.True(Motori.ClamPronto);

                string dir = Ambiente.Cartella("clam");
                File.WriteAllText(Path.Combine(dir, "virus.dat"), "SeldeZa: file di prova per ClamAV");
                File.WriteAllText(Path.Combine(dir, "pulito.dat"), "niente");
                // Only the ClamAV engine runs, so the one finding is the file whose content
                // matches, reported at level "alto".
                var r = D(Ambiente.Lavoro("scansione/avvia", new { tipo = "personalizzata", percorsi = new[] { dir }, motori = new[] { "clamav" } })["risultato"]);
                var t = Ambiente.Elenco(r["trovati"]).Single();
                Assert.Equal(Path.Combine(dir, "virus.dat"), t["File"]);
                Assert.Equal("Win.Trojan.ProvaSeldeZa-1", t["Minaccia"]);
                Assert.Equal("alto", t["Livello"]);
            }
            finally
            {
                // Removal runs even if the test fails, and it clears the scanner path.
                Assert.True((bool)Ambiente.Chiama("clamav/rimuovi")["ok"]);
                Assert.Null(Motori.ClamScan);
            }
        }

        [Fact]
        public void TelefonoSiControllaESiTolgonoLeApp()
        {
            Directory.CreateDirectory(App.DirFirme);
            // The phone check takes known Android threats and fake apps from the server's
            // signatures, so they are copied into the local signature file before the check.
            using (var w = new WebClient()) w.DownloadFile(s.Url + "mibevo.json", Firme.FileFirme);
            try
            {
                // Installing fetches the Android tools; after that exactly one phone is connected,
                // identified by its serial.
                Assert.Equal("ok", Ambiente.Lavoro("telefono/installa")["cosa"]);
                var tel = Ambiente.Elenco(Ambiente.Chiama("telefono")["telefoni"]).Single();
                Assert.Equal("Galaxy A52", tel["modello"]);
                string serial = (string)tel["serial"];

                var r = D(Ambiente.Lavoro("telefono/controlla", new { serial })["risultato"]);
                Assert.Equal("samsung Galaxy A52", r["telefono"]);
                // Play Protect turned off shows up as a problem with status "bad".
                Assert.Contains(Ambiente.Elenco(r["problemi"]), p => (string)p["intesta"] == "Google Play Protect" && (string)p["stato"] == "bad");
                var app = Ambiente.Elenco(r["sospette"]).ToDictionary(x => (string)x["pkg"]);
                // The suspect apps, sorted by package name; each one gets a level and reasons, and
                // an app can also be marked as not removable.
                Assert.Equal(new[] { "com.aiuto.lettura", "com.banca.sicura", "com.gestione.telefono", "com.lettore.pdf", "com.pulizia.turbo" }, app.Keys.OrderBy(x => x));
                Assert.Equal("basso", app["com.lettore.pdf"]["livello"]);
                Assert.Equal("medio", app["com.aiuto.lettura"]["livello"]);
                Assert.Equal("medio", app["com.gestione.telefono"]["livello"]);
                Assert.True((bool)app["com.gestione.telefono"]["bloccata"]);
                Assert.Equal("alto", app["com.banca.sicura"]["livello"]);
                Assert.Equal("Virus conosciuto: Android.Banker.Prova (ruba gli SMS della banca)", ((System.Collections.IList)app["com.banca.sicura"]["motivi"])[0]);
                Assert.Equal("Finto pulitore: mostra pubblicità a tutto schermo", ((System.Collections.IList)app["com.pulizia.turbo"]["motivi"])[0]);

                // The first removal succeeds, and the second attempt on the same package reports
                // that it cannot remove it.
                Assert.Equal("App disinstallata", Ambiente.Chiama("telefono/rimuovi", new { serial, pacchetto = "com.lettore.pdf" })["messaggio"]);
                Assert.StartsWith("Non riesco a toglierla", (string)Ambiente.Chiama("telefono/rimuovi", new { serial, pacchetto = "com.lettore.pdf" })["messaggio"]);
                // An app flagged as blocked is refused with its own message.
                Assert.StartsWith("Non si può disinstallare", (string)Ambiente.Chiama("telefono/rimuovi", new { serial, pacchetto = "com.gestione.telefono" })["messaggio"]);
            }
            finally { File.Delete(Firme.FileFirme); Firme.Carica(); }
        }
    }
}
