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
        static bool Attendi(Func<bool> fatto, int secondi = 20)
        {
            var fine = DateTime.Now.AddSeconds(secondi);
            while (!fatto()) { if (DateTime.Now > fine) return false; Thread.Sleep(200); }
            return true;
        }

        /// <summary>Come all'avvio del programma, con la protezione accesa; i test la spengono alla fine,
        /// perché le guardie non tocchino i file degli altri test.</summary>
        static void Accendi()
        {
            Protezione.Avvia();
            Integrazione.MenuContestuale(false); // le chiavi del primo avvio non restano nel registro
            Ambiente.Chiama("protezione/imposta", new { chiave = "tempoReale", valore = true });
        }
        static void Spegni() { Protezione.Imposta("tempoReale", false); }

        static long Bloccati() { return Convert.ToInt64(Ambiente.Chiama("protezione")["bloccati"]); }

        [Fact]
        public void TempoRealeMetteInQuarantenaLaDoppiaEstensioneSalvoInPausa()
        {
            Accendi();
            try
            {
                Assert.Contains(Path.GetTempPath(), ((System.Collections.IEnumerable)Ambiente.Chiama("protezione")["cartelle"]).Cast<string>());
                string dir = Ambiente.Cartella("tempo-reale"), f = Path.Combine(dir, "fattura.pdf.exe");
                long prima = Bloccati();
                File.WriteAllText(f, "MZ prova");
                Assert.True(Attendi(() => !File.Exists(f)));
                Assert.True(Attendi(() => Bloccati() == prima + 1));
                Assert.Contains(Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]), q => (string)q["originale"] == f);

                Assert.True((bool)Ambiente.Chiama("protezione/pausa", new { minuti = 15 })["inPausa"]);
                string g = Path.Combine(dir, "bolletta.pdf.exe");
                File.WriteAllText(g, "MZ prova");
                Thread.Sleep(3000);
                Assert.True(File.Exists(g));
                Assert.False((bool)Ambiente.Chiama("protezione/pausa", new { minuti = 0 })["inPausa"]);
                File.AppendAllText(g, " di nuovo");
                Assert.True(Attendi(() => !File.Exists(g)));

                var s = Ambiente.Chiama("protezione/imposta", new { chiave = "tempoReale", valore = false });
                Assert.Empty((System.Collections.IEnumerable)s["cartelle"]);
                Assert.Equal("Protezione in tempo reale SPENTA", Eventi.Tutti().First()["titolo"]);
                Assert.Equal("Impostazione sconosciuta", Assert.Throws<Exception>(() => Ambiente.Chiama("protezione/imposta", new { chiave = "licenza", valore = true })).Message);
            }
            finally { Spegni(); }
        }
    }
}
