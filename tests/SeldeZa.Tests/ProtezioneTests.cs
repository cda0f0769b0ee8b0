/*
 * Exercises real-time protection with real file-system events and checks the outcome through the
 * same JSON calls the page makes. Accendi starts protection as at program launch and turns
 * tempoReale on; Spegni, run in finally, turns it off, clears the saved setting and deletes the
 * folder under Documents. This keeps the watchers from acting on other tests' files. The watchers
 * react asynchronously, so assertions wait through Attendi. Counts of alarms and blocks are
 * compared before and after, because events from earlier tests remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SeldeZa.Tests
{
    public class ProtezioneTests : Prova
    {
        /// <summary>
        /// Polls every 200 ms until the condition holds or the deadline passes. With the default 60
        /// s that is about 300 checks. It returns false instead of throwing, so Assert.True reports
        /// the failure.
        /// </summary>
        static bool Attendi(Func<bool> fatto, int secondi = 60)
        {
            var fine = DateTime.Now.AddSeconds(secondi);
            while (!fatto()) { if (DateTime.Now > fine) return false; Thread.Sleep(200); }
            return true;
        }

        /// <summary>Come all'avvio del programma, con la protezione accesa; i test la spengono alla fine,
        /// perché le guardie non tocchino i file degli altri test.</summary>
        internal static void Accendi()
        {
            Protezione.Avvia();
            // il primo avvio scrive il menu nel registro e l'attività all'accesso: non restano
            Integrazione.MenuContestuale(false); Integrazione.AvvioConWindows(false);
            // Turns real-time protection on through the API, the same route the page uses.
            Ambiente.Chiama("protezione/imposta", new { chiave = "tempoReale", valore = true });
        }
        internal static void Spegni()
        {
            Protezione.Imposta("tempoReale", false);
            Imp.Scrivi("tempoReale", null); // come prima del test: acceso per impostazione, senza guardie
            // Deletes the folder with its contents; any error, such as the folder being absent, is
            // ignored so cleanup never fails the test.
            try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "!MIBEVO-esca-non-toccare"), true); } catch { }
        }
        // un rename vero, come quello di un ransomware: File.Move sotto Mono copia e cancella
        static void Rinomina(string f) { Directory.Move(f, f + ".locked"); }
        /// <summary>
        /// Counts every alarm ever logged; tests compare it with the count taken before.
        /// </summary>
        static int Allarmi() { return Eventi.Tutti().Count(e => (string)e["titolo"] == "ALLARME RANSOMWARE"); }

        /// <summary>
        /// Convert.ToInt64 accepts whichever integer type the JSON deserializer produced.
        /// </summary>
        static long Bloccati() { return Convert.ToInt64(Ambiente.Chiama("protezione")["bloccati"]); }

        [Fact]
        public void TempoRealeMetteInQuarantenaLaDoppiaEstensioneSalvoInPausa()
        {
            Accendi();
            try
            {
                // The temporary folder, where Ambiente.Cartella creates test folders, must be
                // among the watched ones.
                Assert.Contains(Path.GetTempPath(), ((System.Collections.IEnumerable)Ambiente.Chiama("protezione")["cartelle"]).Cast<string>());
                string dir = Ambiente.Cartella("tempo-reale"), f = Path.Combine(dir, "fattura.pdf.exe");
                long prima = Bloccati();
                File.WriteAllText(f, "MZ prova");
                Assert.True(Attendi(() => !File.Exists(f)));
                Assert.True(Attendi(() => Bloccati() == prima + 1));
                Assert.Contains(Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]), q => (string)q["originale"] == f);

                // While paused, a new dangerous file must survive 3 s.
                Assert.True((bool)Ambiente.Chiama("protezione/pausa", new { minuti = 15 })["inPausa"]);
                string g = Path.Combine(dir, "bolletta.pdf.exe");
                File.WriteAllText(g, "MZ prova");
                Thread.Sleep(3000);
                Assert.True(File.Exists(g));
                Assert.False((bool)Ambiente.Chiama("protezione/pausa", new { minuti = 0 })["inPausa"]);
                // Resuming does not recheck g by itself; the append makes a fresh change event,
                // and that is what must send the file to quarantine.
                File.AppendAllText(g, " di nuovo");
                Assert.True(Attendi(() => !File.Exists(g)));

                var s = Ambiente.Chiama("protezione/imposta", new { chiave = "tempoReale", valore = false });
                Assert.Empty((System.Collections.IEnumerable)s["cartelle"]);
                Assert.Equal("Protezione in tempo reale SPENTA", Eventi.Tutti().First()["titolo"]);
                // An unknown key makes the call throw, and Chiama lets the exception reach the
                // test.
                Assert.Equal("Impostazione sconosciuta", Assert.Throws<Exception>(() => Ambiente.Chiama("protezione/imposta", new { chiave = "licenza", valore = true })).Message);
            }
            finally { Spegni(); }
        }

        [Fact]
        public void EicarNeiDownloadFinisceTraISospetti()
        {
            // Remembers whether the Downloads folder existed, so finally removes it only when the
            // test created it.
            bool nuova = !Directory.Exists(Scansione.Download);
            Directory.CreateDirectory(Scansione.Download);
            string f = Path.Combine(Scansione.Download, "eicar-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
            Accendi();
            try
            {
                File.WriteAllText(f, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
                Dictionary<string, object> s = null;
                Assert.True(Attendi(() => (s = Ambiente.Elenco(Ambiente.Chiama("protezione")["sospetti"]).FirstOrDefault(x => (string)x["File"] == f)) != null));
                // The EICAR test string must only be listed as a suspect at level "medio", not
                // quarantined straight away.
                Assert.Equal("medio", s["Livello"]);
                Assert.Contains(Eventi.Tutti(), e => (string)e["titolo"] == "File sospetto: " + Path.GetFileName(f));

                Assert.Equal(1, Ambiente.Chiama("sospetti/agisci", new { id = new[] { s["Id"] }, azione = "quarantena" })["fatti"]);
                Assert.False(File.Exists(f));
                Assert.DoesNotContain(Ambiente.Elenco(Ambiente.Chiama("protezione")["sospetti"]), x => (string)x["File"] == f);
            }
            finally
            {
                Spegni();
                // File.Delete does not throw when the file is already gone, as it is after a
                // successful quarantine.
                File.Delete(f);
                if (nuova) Directory.Delete(Scansione.Download, true);
            }
        }

        [Fact]
        public void ChiavettaConAutorunOCollegamentiAlPromptFinisconoInQuarantena()
        {
            string usb = Ambiente.Cartella("usb");
            File.WriteAllText(Path.Combine(usb, "autorun.inf"), "[autorun]\r\nopen=setup.exe\r\n");
            Directory.CreateDirectory(Path.Combine(usb, ".Documenti"));
            File.WriteAllText(Path.Combine(usb, "Documenti.lnk"), @"C:\Windows\System32\cmd.exe /c start .Documenti\x.exe", System.Text.Encoding.Unicode);
            long prima = Bloccati();
            // Checks the drive directly, without turning protection on.
            Protezione.Chiavetta(usb);
            // Both files in the root must be gone, with bloccati up by exactly 2; the .Documenti
            // folder is not counted.
            Assert.Empty(Directory.GetFiles(usb));
            Assert.Equal(prima + 2, Bloccati());
            var q = Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]).Where(x => ((string)x["originale"]).StartsWith(usb)).Select(x => (string)x["minaccia"]);
            Assert.Equal(new[] { "Autorun che avvia un programma", "Virus dei collegamenti (USB)" }, q.OrderBy(x => x));

            // senza cartelle nascoste il collegamento a cmd.exe non basta
            string pulita = Ambiente.Cartella("usb-pulita");
            File.WriteAllText(Path.Combine(pulita, "Prompt.lnk"), "cmd.exe");
            Protezione.Chiavetta(pulita);
            Assert.True(File.Exists(Path.Combine(pulita, "Prompt.lnk")));
            // The clean drive must still be logged as checked.
            Assert.StartsWith("Chiavetta controllata: ", (string)Eventi.Tutti().First()["titolo"]);
        }

        [Fact]
        public void RansomwareEscheERinominePoiCartellaEImpostazioni()
        {
            Accendi();
            try
            {
                string dir = Ambiente.Cartella("documenti");
                // The returned state must list the new folder and give the path of the bait
                // folder.
                var st = Ambiente.Json(Ransomware.AggiungiCartella(dir));
                Assert.Contains(dir, ((System.Collections.IEnumerable)st["cartelle"]).Cast<string>());
                int n = Allarmi();
                File.WriteAllText(Path.Combine((string)st["esca"], "Password banca.txt"), "cifrato");
                Assert.True(Attendi(() => Allarmi() == n + 1));
                Assert.Contains("file esca", (string)Eventi.Tutti().First(e => (string)e["titolo"] == "ALLARME RANSOMWARE")["dettaglio"]);
                var dopo = DateTime.Now;

                // le rinomine: 24 non bastano, la 25ª entro 20 secondi sì (passati i 30 secondi dall'ultimo allarme)
                for (int i = 0; i < 25; i++) File.WriteAllText(Path.Combine(dir, "f" + i + ".txt"), "x");
                // Sleeps until 31 s after the first alarm. For example, if creating the files took
                // 500 ms, it sleeps 30500 ms.
                Thread.Sleep(Math.Max(0, 31000 - (int)(DateTime.Now - dopo).TotalMilliseconds));
                for (int i = 0; i < 24; i++) Rinomina(Path.Combine(dir, "f" + i + ".txt"));
                // After 2 s with 24 renames, the alarm count must still be n + 1.
                Thread.Sleep(2000);
                Assert.Equal(n + 1, Allarmi());
                Rinomina(Path.Combine(dir, "f24.txt"));
                Assert.True(Attendi(() => Allarmi() == n + 2));
                Assert.Contains("Molti file rinominati", (string)Eventi.Tutti().First(e => (string)e["titolo"] == "ALLARME RANSOMWARE")["dettaglio"]);

                // tempoReale is not a ransomware setting, so the ransomware endpoint must reject
                // it.
                Assert.Equal("Impostazione sconosciuta", Assert.Throws<Exception>(() => Ambiente.Chiama("ransomware/imposta", new { chiave = "tempoReale", valore = false })).Message);
            }
            finally { Spegni(); }
        }
    }
}
