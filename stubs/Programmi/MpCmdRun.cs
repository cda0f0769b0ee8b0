// Sostituto di MpCmdRun.exe di Microsoft Defender (Program Files\Windows Defender\MpCmdRun.exe).
// "-Scan -ScanType 3 -File <percorso> -DisableRemediation" legge i file sotto il percorso (1: Download e
// Desktop dell'utente, 2: tutta la cartella home) e segnala quelli la cui impronta SHA-256 è tra le
// minacce note, con le righe che scrive Defender; i rilevamenti restano in defender.json, che legge
// anche il modulo sostituto stubs/moduli/Defender (Get-MpThreatDetection). "-SignatureUpdate" porta
// avanti versione e data delle firme.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Sostituti
{
    static class MpCmdRun
    {
        // impronta → nome della minaccia come lo scrive Defender e il suo ThreatID
        static readonly Dictionary<string, Tuple<string, long>> Note = new Dictionary<string, Tuple<string, long>>(StringComparer.OrdinalIgnoreCase)
        {
            { "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f", Tuple.Create("Virus:DOS/EICAR_Test_File", 2147519003L) },
        };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static int Main(string[] args)
        {
            var a = args.ToList();
            string file = Path.Combine(Programma.Dati, "defender.json"), adesso = DateTime.Now.ToString("s");
            var stato = File.Exists(file) ? (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file)) : new Dictionary<string, object>();
            Func<string, string> valore = nome => { int i = a.FindIndex(x => x.Equals(nome, StringComparison.OrdinalIgnoreCase)); return i >= 0 && i + 1 < a.Count ? a[i + 1] : null; };

            if (a.Contains("-SignatureUpdate", StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine("Signature update started . . .");
                object v;
                var p = Convert.ToString(stato.TryGetValue("AntivirusSignatureVersion", out v) ? v : "1.421.0.0").Split('.');
                p[2] = (int.Parse(p[2]) + 1).ToString();
                stato["AntivirusSignatureVersion"] = string.Join(".", p);
                stato["AntivirusSignatureLastUpdated"] = adesso;
                File.WriteAllText(file, Json.Serialize(stato));
                Console.WriteLine("Signature update finished.");
                return 0;
            }

            string tipo = valore("-ScanType"), casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A quick scan here reads only the user's Downloads and Desktop and a full scan only
            // the home folder, whereas Defender's scans also cover system locations.
            var radici = tipo == "1" ? new[] { Path.Combine(casa, "Downloads"), Path.Combine(casa, "Desktop") }
                       : tipo == "2" ? new[] { casa }
                       : tipo == "3" && valore("-File") != null ? new[] { valore("-File") } : null;
            if (!a.Contains("-Scan", StringComparer.OrdinalIgnoreCase) || radici == null)
            {
                Console.WriteLine("CmdTool: Invalid command line argument");
                return 2;
            }

            Console.WriteLine("Scan starting...");
            var trovati = new List<Tuple<string, string>>(); // (impronta, file)
            foreach (var r in radici) Controlla(r, trovati);
            Console.WriteLine("Scan finished.");
            if (tipo == "3") Console.WriteLine("Scanning " + radici[0] + (trovati.Count == 0 ? " found no threats." : " found " + trovati.Count + " threats."));
            if (tipo != "3") stato[tipo == "1" ? "QuickScanEndTime" : "FullScanEndTime"] = adesso;

            var rilevamenti = ((object[])(stato.ContainsKey("Rilevamenti") ? stato["Rilevamenti"] : null) ?? new object[0]).ToList();
            if (trovati.Count > 0) Console.WriteLine("<===========================LIST OF DETECTED THREATS==========================>");
            foreach (var g in trovati.GroupBy(t => t.Item1))
            {
                var m = Note[g.Key];
                Console.WriteLine("----------------------------- Threat information ------------------------------");
                Console.WriteLine("Threat                  : " + m.Item1);
                Console.WriteLine("Resources               : " + g.Count() + " total");
                foreach (var t in g) Console.WriteLine("    file                : " + t.Item2);
                Console.WriteLine("-------------------------------------------------------------------------------");
                // -DisableRemediation: nessuna azione (CleaningActionID 9)
                rilevamenti.Add(new Dictionary<string, object> {
                    { "ThreatID", m.Item2 }, { "ThreatName", m.Item1 }, { "InitialDetectionTime", adesso },
                    { "Resources", g.Select(t => "file:_" + t.Item2).ToArray() }, { "CleaningActionID", 9 },
                    { "ProcessName", Assembly.GetEntryAssembly().Location } });
            }
            stato["Rilevamenti"] = rilevamenti;
            File.WriteAllText(file, Json.Serialize(stato));
            return trovati.Count > 0 ? 2 : 0;
        }

        /// <summary>Un file o tutta una cartella: le impronte dei file che si possono leggere.</summary>
        static void Controlla(string percorso, List<Tuple<string, string>> trovati)
        {
            if (File.Exists(percorso))
            {
                try
                {
                    string h;
                    using (var s = File.OpenRead(percorso)) using (var sha = SHA256.Create())
                        h = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    // Detection is only an exact SHA-256 match against the single entry in Note,
                    // without Defender's other signatures or heuristics.
                    if (Note.ContainsKey(h)) trovati.Add(Tuple.Create(h, percorso));
                }
                catch { }
                return;
            }
            try
            {
                var d = new DirectoryInfo(percorso);
                if (!d.Exists || (d.Attributes & FileAttributes.ReparsePoint) != 0) return;
                foreach (var f in d.GetFileSystemInfos()) Controlla(f.FullName, trovati);
            }
            catch { }
        }
    }
}
