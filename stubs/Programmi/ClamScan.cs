// Sostituto: clamscan.exe di ClamAV (motore esterno le cui basi di dati qui non si possono avere).
// Legge le impronte "sha256:byte:nome" (come i file .hsb) dei file .cvd/.cld di --database, calcola l'impronta di ogni
// file di --file-list e scrive "<percorso>: <nome> FOUND"; esce con 1 se ha trovato qualcosa, se no 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Sostituti
{
    static class ClamScan
    {
        static int Main(string[] args)
        {
            string db = Valore(args, "--database"), lista = Valore(args, "--file-list");
            var firme = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Directory.GetFiles(db).Where(x => x.EndsWith(".cvd") || x.EndsWith(".cld")))
                foreach (var r in File.ReadAllLines(f))
                {
                    var p = r.Split(':');
                    if (p.Length == 3) firme[p[0] + ":" + p[1]] = p[2];
                }
            int trovati = 0;
            foreach (var file in File.ReadAllLines(lista).Where(File.Exists))
            {
                string sha, nome;
                using (var s = SHA256.Create()) using (var fs = File.OpenRead(file)) sha = BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "");
                if (firme.TryGetValue(sha + ":" + new FileInfo(file).Length, out nome)) { Console.WriteLine(file + ": " + nome + " FOUND"); trovati++; }
            }
            return trovati > 0 ? 1 : 0;
        }

        /// <summary>Il valore di un'opzione scritta come --nome=valore.</summary>
        public static string Valore(string[] args, string nome)
        {
            return args.Where(a => a.StartsWith(nome + "=")).Select(a => a.Substring(nome.Length + 1)).FirstOrDefault();
        }
    }
}
