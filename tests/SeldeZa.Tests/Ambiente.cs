using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Lo stato statico del programma (App.DirDati, Imp, Firme) è uno solo: un test alla volta.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeZa.Tests
{
    /// <summary>Ogni classe di test ne deriva: l'ambiente è pronto prima che il test legga qualcosa.</summary>
    public abstract class Prova
    {
        protected Prova() { Ambiente.Prepara(); }
    }

    /// <summary>Una cartella temporanea nuova per i dati del programma e dei sostituti, prima di ogni lettura.</summary>
    public static class Ambiente
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "seldeza-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        static Ambiente()
        {
            App.DirDati = Path.Combine(Dir, "dati");
            Directory.CreateDirectory(App.DirDati);
            Environment.SetEnvironmentVariable("STUB_DATI", Path.Combine(Dir, "stub"));
        }

        public static void Prepara() { }

        /// <summary>Una cartella vuota per i file di un test.</summary>
        public static string Cartella(string nome)
        {
            string d = Path.Combine(Dir, nome + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Come la pagina: il corpo passa per JSON, la risposta anche.</summary>
        public static Dictionary<string, object> Chiama(string nome, object corpo = null)
        {
            var d = corpo == null ? null : App.Json.Deserialize<Dictionary<string, object>>(App.Json.Serialize(corpo));
            return Json(Api.Chiama(nome, new Req(d)));
        }

        public static Dictionary<string, object> Json(object o)
        {
            string s = App.Json.Serialize(o);
            return s.StartsWith("{") ? App.Json.Deserialize<Dictionary<string, object>>(s) : new Dictionary<string, object> { { "valore", App.Json.DeserializeObject(s) } };
        }

        /// <summary>Un lavoro lungo: chiama, poi interroga "job" finché non è finito.</summary>
        public static Dictionary<string, object> Lavoro(string nome, object corpo = null, int secondi = 180)
        {
            string id = Convert.ToString(Chiama(nome, corpo)["valore"]);
            var fine = DateTime.Now.AddSeconds(secondi);
            while (true)
            {
                var j = Chiama("job", new { id });
                if ((string)j["cosa"] != "run") return j;
                if (DateTime.Now > fine) throw new TimeoutException(nome);
                Thread.Sleep(200);
            }
        }

        public static IEnumerable<Dictionary<string, object>> Elenco(object o)
        {
            foreach (var x in (System.Collections.IEnumerable)o) yield return (Dictionary<string, object>)x;
        }
    }
}
