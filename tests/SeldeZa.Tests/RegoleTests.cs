/*
 * These tests exercise the detection rules and the app's request layer. The file heuristics are
 * driven through `Euristica.Valuta` on files written to a scratch folder, and signature handling
 * through `Firme.Carica` and `Firme.DominioPericoloso`. Other endpoints are reached through
 * `Ambiente.Chiama`. Several tests write signature files, registry keys or settings, and restore
 * them in a `finally` block so later tests see the usual state. Long-running operations start as
 * jobs that are polled until they stop reporting "run".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace SeldeZa.Tests
{
    public class RegoleTests : Prova
    {
        /// <summary>
        /// Turns a list value from a response into a `List&lt;object&gt;` so single items can be
        /// indexed and compared.
        /// </summary>
        static List<object> Lista(object o) { return ((System.Collections.IEnumerable)o).Cast<object>().ToList(); }

        [Fact]
        public void EuristicaPuntiELivelli()
        {
            // The signature folder must exist and the signatures must be loaded before
            // `Euristica.Valuta` runs, because the content rules come from `Firme`.
            Directory.CreateDirectory(App.DirFirme);
            Firme.Carica();
            string dir = Ambiente.Cartella("euristica");
            // Writes the given text to a file with the given name in the scratch folder, then
            // evaluates that path; a null result means the file raised nothing.
            Func<string, string, Trovato> v = (nome, testo) => { string f = Path.Combine(dir, nome); File.WriteAllText(f, testo); return Euristica.Valuta(f); };

            // A hidden double extension such as ".pdf.exe" scores 75, which falls at level "alto",
            // and the reason names the fake type.
            var t = v("fattura.pdf.exe", "x");
            Assert.Equal("alto", t.Livello);
            Assert.Equal(75, t.Punti);
            Assert.Contains("sembra un PDF", t.Motivo);
            // Padding spaces before the extension give 60 points.
            Assert.Equal(60, v("foto      .exe", "x").Punti);
            // A right-to-left override character at the start of the name gives level "medio".
            Assert.Equal("medio", v("\u202Egpj.exe", "x").Livello);
            // A screensaver extension on its own scores 35, which is still only "basso".
            t = v("salvaschermo.scr", "x");
            Assert.Equal("basso", t.Livello);
            Assert.Equal(35, t.Punti);
            // An executable named like a system process scores 70, while an ordinary executable
            // name gives no result at all.
            Assert.Equal(70, v("svchost.exe", "x").Punti);
            Assert.Null(v("programma.exe", "x"));

            // regola di contenuto con "tutti": servono entrambe le parole, e solo per le estensioni in "est"
            t = v("a.ps1", "powershell -enc QQBCAEMA");
            Assert.Equal(45, t.Punti);
            Assert.Equal("medio", t.Livello);
            Assert.Null(v("b.ps1", "powershell -noprofile"));
            Assert.Null(v("c.wsf", "powershell -enc QQBCAEMA"));
            // Several script patterns in one ".js" file add up, here to 80.
            Assert.Equal(80, v("d.js", "var s = new ActiveXObject('WScript.Shell'); s.Run('http://x'); x.DownloadString(u)").Punti);

            // una regola scaricata senza punti vale 30: il minimo per essere segnalati
            File.WriteAllText(Firme.FileFirme, "{\"versione\":\"9\",\"regole\":[{\"nome\":\"Prova\",\"testo\":[\"parola-rara\"],\"est\":[\".bat\"]}]}");
            // The downloaded file replaces the built-in rules only after `Firme.Carica` is called
            // again; the `finally` block deletes it and reloads so the other tests get the
            // built-in rules back.
            try
            {
                Firme.Carica();
                t = v("e.bat", "echo parola-rara");
                Assert.Equal(30, t.Punti);
                Assert.Equal("basso", t.Livello);
                // ".cmd" is not in the rule's "est" list, so the same text gives no result.
                Assert.Null(v("f.cmd", "echo parola-rara"));
            }
            finally { File.Delete(Firme.FileFirme); Firme.Carica(); }
        }

        [Fact]
        public void FirmeRovinateTornanoQuelleIncluseEDominiFinoAlPrincipale()
        {
            Directory.CreateDirectory(App.DirFirme);
            // The signature file holds HTML rather than JSON, so loading must fall back to the
            // included signatures: the version, the system names and the hash table still come
            // from them.
            File.WriteAllText(Firme.FileFirme, "<html>errore 502</html>");
            // The domain list has a bare "example" entry and a "#" line; the assertions show the
            // comment line is ignored and the bare entry never matches.
            File.WriteAllText(Firme.FileDomini, "truffa.example\nexample\n# commento\n");
            try
            {
                Firme.Carica();
                Assert.Equal("2026.10.18.0", Firme.Versione);
                Assert.Contains("svchost.exe", Firme.NomiSistema);
                // `Firme.Hash` maps a lowercase hex digest to the threat name shown to the user.
                Assert.Equal("EICAR-Test-File (file di prova, innocuo)", Firme.Hash["275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f"]);

                Assert.True(Firme.DominioPericoloso("truffa.example"));
                // Matching ignores case and a trailing dot, and it walks up from subdomains until
                // it reaches the listed "truffa.example".
                Assert.True(Firme.DominioPericoloso("WWW.a.b.Truffa.Example."));
                // "example" è nell'elenco, ma ci si ferma al dominio principale
                Assert.False(Firme.DominioPericoloso("altro.example"));
                // An empty host is never dangerous.
                Assert.False(Firme.DominioPericoloso(""));
            }
            finally { File.Delete(Firme.FileFirme); File.Delete(Firme.FileDomini); Firme.Carica(); }
        }

        [Fact]
        public void ConfrontaLeVersioniNumeroPerNumero()
        {
            // Parts are compared as numbers, so 10 is greater than 9 even though "1.10" sorts
            // before "1.9" as text.
            Assert.True(Aggiornamenti.Confronta("1.10.0", "1.9.0") > 0);
            Assert.True(Aggiornamenti.Confronta("1.0.0", "1.0.1") < 0);
            // Missing parts count as zero, a part that is not a number counts as zero, and null
            // compares equal to "0".
            Assert.Equal(0, Aggiornamenti.Confronta("1.2", "1.2.0"));
            Assert.Equal(0, Aggiornamenti.Confronta("1.x", "1.0"));
            Assert.Equal(0, Aggiornamenti.Confronta(null, "0"));
        }

        [Fact]
        public void UnLavoroFinisceOkOErroreConIlSuoMessaggio()
        {
            // Polls the "job" endpoint every 50 ms until "cosa" stops being "run", then returns
            // the final status with its result, text, progress and message.
            Func<Lavoro, Dictionary<string, object>> fine = l =>
            {
                Dictionary<string, object> j;
                while ((string)(j = Ambiente.Chiama("job", new { id = l.Id }))["cosa"] == "run") System.Threading.Thread.Sleep(50);
                return j;
            };
            // The job writes one line and sets its result: it finishes "ok", and the text has a
            // newline after each line.
            var ok = fine(Lavori.Avvia(l => { l.Riga("fatto"); l.Risultato = 7; }));
            Assert.Equal("ok", ok["cosa"]);
            Assert.Equal(7, ok["risultato"]);
            Assert.Equal("fatto" + Environment.NewLine, ok["testo"]);
            // Progress ends at 1 when the job completes.
            Assert.Equal(1, Convert.ToInt32(ok["prog"]));
            // An exception thrown inside the job turns into status "err", with the exception
            // message in "msg".
            var err = fine(Lavori.Avvia(l => { throw new Exception("rotto"); }));
            Assert.Equal("err", err["cosa"]);
            Assert.Equal("rotto", err["msg"]);

            // l'uscita di un programma si legge fino all'ultima riga, anche quando è lunga
            Assert.Equal("300000", Cmd.Righe(Cmd.Esegui("seq", "1 300000")).Last());
        }

        [Fact]
        public void ControlloDeiLink()
        {
            // Sends one URL to the link checker and returns its answer, which has "esito", "punti"
            // and the "perche" reasons.
            Func<string, Dictionary<string, object>> c = u => Ambiente.Chiama("web/link", new { url = u });
            // An official domain gets 0 points and an explanation naming the site.
            var r = c("https://www.paypal.com/it/accedi");
            Assert.Equal("ok", r["esito"]);
            Assert.Equal("È il sito ufficiale di paypal.com", Lista(r["perche"])[0]);
            Assert.Equal(0, r["punti"]);

            r = c("paypal-login.top/conto");
            Assert.Equal(75, r["punti"]); // marchio 45 + .top 20 + senza https 10
            Assert.Equal("pericoloso", r["esito"]);
            Assert.Equal("pericoloso", c("https://a.b.c.poste.com")["esito"]); // 45 + 15 = 60
            // A bare IP address over plain http scores 45, which is still only "sospetto".
            r = c("http://192.168.1.10/");
            Assert.Equal(45, r["punti"]);
            Assert.Equal("sospetto", r["esito"]);
            // A punycode host scores 35, and a user part before "@" scores 40.
            Assert.Equal(35, c("https://xn--pypal-4ve.com/")["punti"]);
            Assert.Equal(40, c("https://accesso.example@sito.example/")["punti"]);
            Assert.Equal("sospetto", c("https://sito.example/setup.exe")["esito"]); // 25
            // With 25 points the answer is already "sospetto", but 20 is still "ok", so the
            // threshold falls between the two.
            Assert.Equal("ok", c("https://sito.xyz/")["esito"]); // 20
            // A blank URL is rejected with an exception instead of getting a score.
            Assert.Throws<Exception>(() => c(" "));
        }

        [Fact]
        public void EccezioniMenuContestualeEdEventi()
        {
            // The exclusions list is saved and read back in the same order, with the entries
            // unchanged.
            Assert.True((bool)Ambiente.Chiama("eccezioni/salva", new { eccezioni = new[] { @"C:\Giochi", "abc" } })["ok"]);
            Assert.Equal(new object[] { @"C:\Giochi", "abc" }, Lista(Ambiente.Chiama("eccezioni")["lista"]));

            // The current user's shell key for all files; turning the context-menu setting on
            // creates it along with a matching key for drives.
            const string chiave = @"Software\Classes\*\shell\SeldeZa";
            try
            {
                Ambiente.Chiama("impostazioni/salva", new { chiave = "menuContestuale", valore = true });
                Assert.Equal(true, Ambiente.Chiama("impostazioni")["menuContestuale"]);
                // l'elenco mentre un'altra richiesta salva un'impostazione
                var salva = new System.Threading.Thread(() => { for (int i = 0; i < 2000; i++) Imp.Scrivi("prova", i); });
                salva.Start();
                while (salva.IsAlive) Ambiente.Chiama("impostazioni");
                using (var k = Registry.CurrentUser.OpenSubKey(chiave + @"\command"))
                    Assert.EndsWith("\" /scanfile \"%1\"", (string)k.GetValue(""));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Drive\shell\SeldeZa"));
                Ambiente.Chiama("impostazioni/salva", new { chiave = "menuContestuale", valore = false });
                // Turning the setting off removes the key; the `finally` block switches the menu
                // off directly, so the keys are cleared even when an assertion fails.
                Assert.Null(Registry.CurrentUser.OpenSubKey(chiave));
            }
            finally { Integrazione.MenuContestuale(false); }

            // Opening the file for reading while allowing only writes means nobody else can read
            // it; adding an event in that state must not lose the entry that was already saved.
            Eventi.Aggiungi("info", "Evento di prova", "");
            // un altro programma tiene il file aperto senza lasciarlo leggere: lo storico resta
            using (new FileStream(Path.Combine(App.DirDati, "eventi.json"), FileMode.Open, FileAccess.Read, FileShare.Write))
                Eventi.Aggiungi("info", "Con il file occupato", "");
            Assert.Equal("Evento di prova", Ambiente.Elenco(Ambiente.Chiama("eventi")["tutti"]).First()["titolo"]);
            // Clearing the events returns "ok" and leaves the list empty.
            Assert.True((bool)Ambiente.Chiama("eventi/svuota")["ok"]);
            Assert.Empty(Lista(Ambiente.Chiama("eventi")["tutti"]));
        }

        [Fact]
        public void OreDegliAggiornamentiTraUnoEVentiquattro()
        {
            // The requested interval is kept between 1 and 24 hours: 100 becomes 24, 0 becomes 1,
            // and 6 stays as it is.
            Assert.Equal(24, Ambiente.Chiama("aggiornamenti/imposta", new { ore = 100 })["aggiornaOre"]);
            Assert.Equal(1, Ambiente.Chiama("aggiornamenti/imposta", new { ore = 0 })["aggiornaOre"]);
            Assert.Equal(6, Ambiente.Chiama("aggiornamenti/imposta", new { ore = 6 })["aggiornaOre"]);
        }
    }
}
