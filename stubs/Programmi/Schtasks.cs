// Sostituto di schtasks.exe (Utilità di pianificazione di Windows): /Create (/TN /TR /SC /D /ST /RL /F),
// /Delete /TN /F, /Change /TN /DISABLE o /ENABLE e /Query /XML ONE, su un solo elenco di attività
// salvato in attivita.xml nella cartella dello stato, nello stesso XML che scrive Windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Sostituti
{
    static class Schtasks
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        static readonly string[] ConValore = { "/TN", "/TR", "/SC", "/D", "/ST", "/RL" };

        static int Main(string[] args)
        {
            var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < args.Length; i++)
                o[args[i]] = ConValore.Contains(args[i], StringComparer.OrdinalIgnoreCase) && i + 1 < args.Length ? args[++i] : "";
            string file = Path.Combine(Programma.Dati, "attivita.xml"), verbo = args.Length > 0 ? args[0].ToUpperInvariant() : "";
            var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("Tasks"));
            string tn = o.ContainsKey("/TN") ? o["/TN"] : null, nome = "\\" + (tn ?? "").TrimStart('\\');
            // il commento col nome e, subito dopo, il suo <Task>
            var commento = doc.Root.Nodes().OfType<XComment>().FirstOrDefault(c => c.Value.Trim().Equals(nome, StringComparison.OrdinalIgnoreCase));
            var task = commento == null ? null : commento.NextNode as XElement;

            // With /TN, the real schtasks /Query /XML prints only that task, and /Query without
            // /XML lists the tasks. This stub always prints every task for /XML and answers any
            // other /Query with the syntax error.
            if (verbo == "/QUERY" && o.ContainsKey("/XML"))
            {
                Console.WriteLine(doc.Root.ToString());
                return 0;
            }
            if (tn == null) return Errore("Invalid syntax. Type \"SCHTASKS /?\" for usage.");
            if (verbo == "/DELETE" || verbo == "/CHANGE")
            {
                if (task == null) return Errore("The system cannot find the file specified.");
                // Unlike the real schtasks, which asks for confirmation on /Delete without /F,
                // this stub deletes at once.
                if (verbo == "/DELETE") { task.Remove(); commento.Remove(); }
                else if (o.ContainsKey("/DISABLE") || o.ContainsKey("/ENABLE")) task.Element(Ns + "Settings").Element(Ns + "Enabled").Value = o.ContainsKey("/ENABLE") ? "true" : "false";
                else return Errore("Invalid syntax. Type \"SCHTASKS /?\" for usage.");
                doc.Save(file);
                Console.WriteLine(verbo == "/DELETE" ? "SUCCESS: The scheduled task \"" + tn + "\" was successfully deleted." : "SUCCESS: The parameters of scheduled task \"" + tn + "\" have been changed.");
                return 0;
            }
            if (verbo != "/CREATE" || !o.ContainsKey("/TR") || !o.ContainsKey("/SC")) return Errore("Invalid syntax. Type \"SCHTASKS /?\" for usage.");

            // l'ora di partenza: HH:mm, se data; altrimenti adesso
            DateTime ora = DateTime.Now;
            if (o.ContainsKey("/ST") && !DateTime.TryParseExact(o["/ST"], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out ora)) return Errore("Invalid Start Time value.");
            string giorno = o.ContainsKey("/D") ? o["/D"].ToUpperInvariant() : null, inizio = ora.ToString("yyyy-MM-ddTHH:mm:00");
            XElement trigger, orario = null;
            switch (o["/SC"].ToUpperInvariant())
            {
                case "ONLOGON": trigger = new XElement(Ns + "LogonTrigger"); break;
                case "ONSTART": trigger = new XElement(Ns + "BootTrigger"); break;
                case "DAILY": trigger = new XElement(Ns + "CalendarTrigger"); orario = new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", 1)); break;
                case "WEEKLY":
                    trigger = new XElement(Ns + "CalendarTrigger");
                    string g = Enum.GetNames(typeof(DayOfWeek)).FirstOrDefault(x => x.Substring(0, 3).ToUpperInvariant() == (giorno ?? ora.DayOfWeek.ToString().Substring(0, 3).ToUpperInvariant()));
                    if (g == null) return Errore("Invalid value for /D option.");
                    orario = new XElement(Ns + "ScheduleByWeek", new XElement(Ns + "DaysOfWeek", new XElement(Ns + g)), new XElement(Ns + "WeeksInterval", 1));
                    break;
                case "MONTHLY":
                    trigger = new XElement(Ns + "CalendarTrigger");
                    int d;
                    if (!int.TryParse(giorno ?? "1", out d) || d < 1 || d > 31) return Errore("Invalid value for /D option.");
                    orario = new XElement(Ns + "ScheduleByMonth", new XElement(Ns + "DaysOfMonth", new XElement(Ns + "Day", d)),
                        new XElement(Ns + "Months", CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Where(m => m != "").Select(m => new XElement(Ns + m))));
                    break;
                default: return Errore("Invalid Schedule Type specified.");
            }
            if (trigger.Name.LocalName == "CalendarTrigger") trigger.Add(new XElement(Ns + "StartBoundary", inizio));
            trigger.Add(new XElement(Ns + "Enabled", "true"), orario);

            // /TR: il programma tra virgolette o fino al primo spazio, poi gli argomenti
            string tr = o["/TR"].Trim(), prog, arg;
            int fine = tr.StartsWith("\"") ? tr.IndexOf('"', 1) : tr.IndexOf(' ');
            if (fine < 0) { prog = tr.Trim('"'); arg = ""; }
            else { prog = tr.Substring(0, fine).Trim('"'); arg = tr.Substring(fine + 1).Trim(); }

            // Unlike the real schtasks, which asks before replacing an existing task unless /F is
            // given, this stub replaces it whether /F is present or not.
            if (task != null) { task.Remove(); commento.Remove(); }
            doc.Root.Add(new XComment(" " + nome + " "), new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", new XElement(Ns + "URI", nome)),
                new XElement(Ns + "Triggers", trigger),
                new XElement(Ns + "Principals", new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                    new XElement(Ns + "RunLevel", o.ContainsKey("/RL") && o["/RL"].Equals("HIGHEST", StringComparison.OrdinalIgnoreCase) ? "HighestAvailable" : "LeastPrivilege"))),
                new XElement(Ns + "Settings", new XElement(Ns + "Enabled", "true")),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"),
                    new XElement(Ns + "Exec", new XElement(Ns + "Command", prog), arg == "" ? null : new XElement(Ns + "Arguments", arg)))));
            doc.Save(file);
            Console.WriteLine("SUCCESS: The scheduled task \"" + tn + "\" has successfully been created.");
            return 0;
        }

        static int Errore(string messaggio)
        {
            Console.Error.WriteLine("ERROR: " + messaggio);
            return 1;
        }
    }
}
