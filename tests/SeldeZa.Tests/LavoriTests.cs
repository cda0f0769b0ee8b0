/*
 * Tests the program's long jobs and its local HTTP server through the same JSON round trip the
 * page uses. Single calls go through Ambiente.Chiama, and jobs are polled through Ambiente.Lavoro.
 * The checks cover the token-guarded server, the one-shot hand-off of richiesta.txt, cancelling a
 * scan, rereading the last scan after its cached field is cleared, restoring and deleting from
 * quarantine, what a blocked licence stops, and how a scheduled scan treats severe and mild
 * findings. The class derives from Prova, so the temporary data folder is set before any read, and
 * tests run one at a time over shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Xunit;

namespace SeldeZa.Tests
{
    public class LavoriTests : Prova
    {
        /// <summary>
        /// Returns the status code and body. Non-2xx answers raise WebException, so the response is
        /// taken from the exception, which lets 403 and 404 be asserted. The token goes in the X-T
        /// header, and a POST sends an explicit empty body.
        /// </summary>
        static Tuple<int, string> Http(string metodo, string via, string token = null, string host = null)
        {
            // Proxy is cleared so the request reaches the loopback listener directly, not through
            // any system proxy.
            var q = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + App.Porta + via);
            q.Method = metodo; q.Proxy = null;
            // Overriding Host lets the test send a host without the port, which the server must
            // refuse.
            if (host != null) q.Host = host;
            if (token != null) q.Headers["X-T"] = token;
            if (metodo == "POST") q.ContentLength = 0;
            HttpWebResponse r;
            try { r = (HttpWebResponse)q.GetResponse(); } catch (WebException e) { r = (HttpWebResponse)e.Response; }
            using (r) using (var s = new StreamReader(r.GetResponseStream())) return Tuple.Create((int)r.StatusCode, s.ReadToEnd());
        }

        /// <summary>
        /// A finished job carries its payload under "risultato"; this is null when the job was
        /// cancelled.
        /// </summary>
        static Dictionary<string, object> Risultato(Dictionary<string, object> j) { return (Dictionary<string, object>)j["risultato"]; }

        /// <summary>
        /// Runs a custom scan with the mibevo engine only and waits for the job, so the caller gets
        /// the result only if the job ended with cosa "ok".
        /// </summary>
        static Dictionary<string, object> Scansione_(params string[] percorsi)
        {
            var j = Ambiente.Lavoro("scansione/avvia", new { tipo = "personalizzata", percorsi, motori = new[] { "mibevo" } });
            Assert.Equal("ok", j["cosa"]);
            return Risultato(j);
        }

        /// <summary>
        /// A new token each run keeps the page check independent of earlier values. The server is
        /// stopped in finally so its port is free for later tests.
        /// </summary>
        [Fact]
        public void IlServerDaLaPaginaColTokenESoloAlleRichiesteGiuste()
        {
            App.Token = Guid.NewGuid().ToString("N");
            Server.Avvia();
            try
            {
                // The page is expected to have its boot placeholder replaced by the token script.
                var p = Http("GET", "/");
                Assert.Equal(200, p.Item1);
                Assert.Contains("window.MIBEVO_LOCALE={t:'" + App.Token + "'", p.Item2);
                Assert.DoesNotContain("<!--MIBEVO-BOOT-->", p.Item2);
                Assert.Equal(403, Http("GET", "/", host: "127.0.0.1").Item1);
                // An API call is accepted only as POST to /api/<name> with the token; each of the
                // three wrong variants gets 404.
                Assert.Equal(404, Http("POST", "/api/info").Item1);
                Assert.Equal(404, Http("GET", "/api/info", App.Token).Item1);
                Assert.Equal(404, Http("POST", "/altro", App.Token).Item1);
                var i = Http("POST", "/api/info", App.Token);
                Assert.Equal(200, i.Item1);
                Assert.Contains("\"versione\":\"1.0.0\"", i.Item2);
                // An unknown function still returns a JSON body, with the error message.
                Assert.Contains("\"errore\":\"Funzione sconosciuta: nulla\"", Http("POST", "/api/nulla", App.Token).Item2);
            }
            finally { Server.Ferma(); }
        }

        /// <summary>
        /// The file ends with CRLF; info must return the path without it, delete the file, and
        /// return null on the next call.
        /// </summary>
        [Fact]
        public void InfoConsegnaLaRichiestaDaScanfileUnaVolta()
        {
            string f = Path.Combine(App.DirDati, "richiesta.txt");
            File.WriteAllText(f, @"C:\prova\file.exe" + "\r\n");
            Assert.Equal(@"C:\prova\file.exe", Ambiente.Chiama("info")["apri"]);
            Assert.False(File.Exists(f));
            Assert.Null(Ambiente.Chiama("info")["apri"]);
        }

        [Fact]
        public void UnaScansioneAnnullataFinisceAnnullataENonSalvaNulla()
        {
            string f = Path.Combine(Ambiente.Cartella("annulla"), "a.scr");
            File.WriteAllText(f, "x");
            string prima = App.Json.Serialize(Scansione.Ultima());
            // tanti percorsi da controllare: l'annullamento arriva mentre fa l'elenco
            var percorsi = Enumerable.Range(0, 20000).Select(i => f + i).Concat(new[] { f }).ToList();
            string id = Convert.ToString(Ambiente.Chiama("scansione/avvia", new { tipo = "personalizzata", percorsi, motori = new[] { "mibevo" } })["valore"]);
            Assert.True((bool)Ambiente.Chiama("job/annulla", new { id })["ok"]);
            Dictionary<string, object> j;
            while ((string)(j = Ambiente.Chiama("job", new { id }))["cosa"] == "run") System.Threading.Thread.Sleep(100);
            Assert.Equal("annullato", j["cosa"]);
            Assert.Null(j["risultato"]);
            // The stored last scan is compared as serialized JSON, so any change to it fails the
            // test.
            Assert.Equal(prima, App.Json.Serialize(Scansione.Ultima()));
            Assert.DoesNotContain(Eventi.Tutti(), e => (string)e["titolo"] == "Scansione personalizzata interrotta");
            // An id that was never issued must give the error, not an exception.
            Assert.Equal("Lavoro non trovato", Ambiente.Chiama("job", new { id = "nessuno" })["errore"]);
        }

        [Fact]
        public void UltimaScansioneDopoIlRiavvioEAzioniSuiTrovati()
        {
            string dir = Ambiente.Cartella("agisci");
            // A GUID in each file makes the three hashes differ; with equal contents, the
            // exception for b's hash would also cover a and c.
            foreach (var n in new[] { "a", "b", "c" }) File.WriteAllText(Path.Combine(dir, n + ".scr"), n + Guid.NewGuid());
            var r = Scansione_(dir);
            Assert.Equal(3, Ambiente.Elenco(r["trovati"]).Count());

            // come dopo un riavvio: il risultato si rilegge da ultima-scansione.json
            typeof(Scansione).GetField("ultima", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Maps file name to finding Id so each action below targets one known file.
            var t = Ambiente.Elenco(Ambiente.Chiama("scansione/ultima")["trovati"]).ToDictionary(x => Path.GetFileName((string)x["File"]), x => (string)x["Id"]);
            Assert.Equal(new[] { "a.scr", "b.scr", "c.scr" }, t.Keys.OrderBy(x => x));

            // Each action must report exactly one item done: quarantine removes a.scr and lists
            // its original path, the exception adds b's SHA-256 while the file stays, and ignore
            // drops c from the stored result.
            Assert.Equal(1, Ambiente.Chiama("scansione/agisci", new { id = new[] { t["a.scr"] }, azione = "quarantena" })["fatti"]);
            Assert.False(File.Exists(Path.Combine(dir, "a.scr")));
            Assert.Contains(Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]), q => (string)q["originale"] == Path.Combine(dir, "a.scr"));
            Assert.Equal(1, Ambiente.Chiama("scansione/agisci", new { id = new[] { t["b.scr"] }, azione = "eccezione" })["fatti"]);
            Assert.Contains(Impronta.Sha256(Path.Combine(dir, "b.scr")), Imp.Lista("eccezioni"));
            Assert.Equal(1, Ambiente.Chiama("scansione/agisci", new { id = new[] { t["c.scr"] }, azione = "ignora" })["fatti"]);
            Assert.Empty(Ambiente.Elenco(Ambiente.Chiama("scansione/ultima")["trovati"]));

            // l'eccezione resta, "ignora" no
            Assert.Equal(new[] { "c.scr" }, Ambiente.Elenco(Scansione_(dir)["trovati"]).Select(x => Path.GetFileName((string)x["File"])));
        }

        /// <summary>
        /// Quarantines directly, then checks that a restore never overwrites a file that has since
        /// reappeared at the original path.
        /// </summary>
        [Fact]
        public void QuarantenaRipristinaAccantoEdElimina()
        {
            string dir = Ambiente.Cartella("quarantena");
            string f = Path.Combine(dir, "virus.exe");
            File.WriteAllText(f, "contenuto " + Guid.NewGuid());
            string sha = Impronta.Sha256(f);
            string id = Quarantena.Metti(new Trovato { File = f, Minaccia = "Prova", Motore = "Euristica", Livello = "alto", Byte_ = 42 });
            Assert.False(File.Exists(f));
            var q = Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]).Single(x => (string)x["id"] == id);
            Assert.Equal(sha, q["sha256"]);

            File.WriteAllText(f, "nuovo");
            // With a new file at the path, the restore must land in "virus (ripristinato).exe"
            // with the old hash, and eccezione = true must add that hash to the exceptions.
            var r = Ambiente.Chiama("quarantena/ripristina", new { id = new[] { id }, eccezione = true });
            Assert.Equal(1, r["fatti"]);
            Assert.Equal("nuovo", File.ReadAllText(f));
            Assert.Equal(sha, Impronta.Sha256(Path.Combine(dir, "virus (ripristinato).exe")));
            Assert.Contains(sha, Imp.Lista("eccezioni"));
            Assert.DoesNotContain(Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]), x => (string)x["id"] == id);

            string id2 = Quarantena.Metti(new Trovato { File = f, Minaccia = "Prova", Motore = "Euristica", Livello = "alto" });
            string fuori = Path.Combine(App.DirDati, "fuori.json");
            File.WriteAllText(fuori, "{}");
            // "../fuori" must not reach fuori.json outside the quarantine folder; only id2 counts,
            // so fatti is 1 and its .q file is gone.
            Assert.Equal(1, Ambiente.Chiama("quarantena/elimina", new { id = new[] { "../fuori", id2 } })["fatti"]);
            Assert.True(File.Exists(fuori));
            Assert.False(File.Exists(Path.Combine(App.DirQuarantena, id2 + ".q")));
        }

        [Fact]
        public void LaLicenzaBloccataFermaProtezioneScansionePianificataEAggiornamento()
        {
            ProtezioneTests.Accendi();
            try
            {
                // l'aggiornamento automatico, se partisse, resterebbe su questo computer
                Ambiente.Chiama("impostazioni/salva", new { chiave = "urlAggiornamenti", valore = "http://127.0.0.1:9/" });
                Ambiente.Chiama("impostazioni/salva", new { chiave = "aggUltimo", valore = (string)null });
                Ambiente.Chiama("licenza/stato", new { bloccata = true, stato = "scaduta", scade = "2026-01-01" });
                var p = Ambiente.Chiama("protezione");
                // With the licence blocked, protection must report scaduta and watch no folder,
                // and the overview must put "licenza" first among the problems.
                Assert.True((bool)p["scaduta"]);
                Assert.Empty((System.Collections.IEnumerable)p["cartelle"]);
                var o = Ambiente.Chiama("panoramica");
                Assert.Equal("rischio", o["stato"]);
                Assert.Equal("licenza", Ambiente.Elenco(o["problemi"]).First()["id"]);

                Scansione.Pianificata("rapida");
                Assert.Contains("Scansione pianificata saltata: licenza scaduta", File.ReadAllText(Path.Combine(App.DirDati, "registro.log")));
                Aggiornamenti.AvviaAutomatico(); // il primo giro è dopo un minuto
                // 65 s covers the one-minute first round plus 5 s of margin.
                System.Threading.Thread.Sleep(65000);
                Assert.Null(Imp.Leggi("aggUltimo"));

                Ambiente.Chiama("licenza/stato", new { bloccata = false, stato = "attiva", scade = "2027-01-01" });
                p = Ambiente.Chiama("protezione");
                Assert.False((bool)p["scaduta"]);
                Assert.NotEmpty((System.Collections.IEnumerable)p["cartelle"]);
                // The test reads the first event as the newest one.
                Assert.Equal("Licenza attiva: protezione ripartita", Eventi.Tutti().First()["titolo"]);
            }
            finally
            {
                // Restores an active licence even when an assertion failed, so later tests do not
                // start blocked.
                Ambiente.Chiama("licenza/stato", new { bloccata = false, stato = "attiva", scade = "2027-01-01" });
                ProtezioneTests.Spegni();
            }
        }

        /// <summary>
        /// The test relies on the quick scan reaching the temporary test folder. A double extension
        /// with MZ content must go to quarantine and out of the last result, while the .scr stays
        /// and is only reported.
        /// </summary>
        [Fact]
        public void LaScansionePianificataMetteInQuarantenaIGraviEAvvisa()
        {
            string dir = Ambiente.Cartella("pianificata"), grave = Path.Combine(dir, "fattura.pdf.exe"), lieve = Path.Combine(dir, "salvaschermo.scr");
            File.WriteAllText(grave, "MZ " + Guid.NewGuid());
            File.WriteAllText(lieve, "x " + Guid.NewGuid());
            Scansione.Pianificata("rapida");
            Assert.False(File.Exists(grave));
            Assert.True(File.Exists(lieve));
            Assert.Contains(Ambiente.Elenco(Ambiente.Chiama("quarantena")["lista"]), q => (string)q["originale"] == grave);
            var u = Ambiente.Elenco(Ambiente.Chiama("scansione/ultima")["trovati"]).Select(x => (string)x["File"]).ToList();
            Assert.Contains(lieve, u);
            Assert.DoesNotContain(grave, u);

            string avviso = Path.Combine(App.DirDati, "notifica.json");
            var n = App.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(avviso));
            Assert.StartsWith("Scansione pianificata: ", (string)n["titolo"]);
            Assert.Contains("messe in quarantena", (string)n["testo"]);
            // Controlla must consume notifica.json, so the file is gone afterwards.
            Notifica.Controlla();
            Assert.False(File.Exists(avviso));
        }
    }
}
