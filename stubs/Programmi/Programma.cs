// Sostituto: un solo eseguibile per i programmi di Windows e i server che su questa macchina mancano.
// Ogni copia in stubs/bin porta il nome del programma che sostituisce; qui si sceglie la classe
// con lo stesso nome (MpCmdRun.exe → MpCmdRun.Main) e le si passano gli argomenti.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Sostituti
{
    static class Programma
    {
        /// <summary>La cartella dello stato dei sostituti: STUB_DATI, altrimenti stubs/dati.</summary>
        public static string Dati
        {
            get
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
                if (Path.GetFileName(bin) == "Windows Defender") bin = Path.GetDirectoryName(bin);
                string d = Environment.GetEnvironmentVariable("STUB_DATI") ?? Path.Combine(Path.GetDirectoryName(bin), "dati");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        static int Main(string[] args)
        {
            string nome = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            var tipo = typeof(Programma).Assembly.GetTypes().FirstOrDefault(t => t.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
            if (tipo == null) { Console.Error.WriteLine(nome + ": sostituto sconosciuto"); return 2; }
            return (int)tipo.GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }
    }
}
