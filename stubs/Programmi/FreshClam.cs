// Sostituto: freshclam.exe di ClamAV. Al posto dei server di ClamAV usa l'elenco di impronte
// (clamav.hsb) che sta accanto a sé e lo scrive come main.cld nella cartella di --datadir.
using System;
using System.IO;

namespace Sostituti
{
    static class FreshClam
    {
        static int Main(string[] args)
        {
            string db = ClamScan.Valore(args, "--datadir");
            var righe = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clamav.hsb"));
            File.WriteAllLines(Path.Combine(db, "main.cld"), righe);
            Console.WriteLine("main.cld updated (sigs: " + righe.Length + ")");
            return 0;
        }
    }
}
