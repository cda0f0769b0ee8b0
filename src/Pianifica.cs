/*
 * Turns the periodic scan into a Windows scheduled task and keeps its frequency, time and type in
 * the settings, which Stato reads back with defaults.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SeldeZa
{
    public static class Pianifica
    {
        const string Nome = "SeldeZa - scansione";

        public static object Stato()
        {
            return new
            {
                freq = Convert.ToString(Imp.Leggi("pianFreq") ?? "off"),       // off / giorno / settimana / mese
                ora = Convert.ToString(Imp.Leggi("pianOra") ?? "13:00"),
                tipo = Convert.ToString(Imp.Leggi("pianTipo") ?? "rapida"),
                admin = App.IsAdmin(),
            };
        }

        public static object Imposta(string freq, string ora, string tipo)
        {
            // A time that does not match two digits, a colon and two digits becomes 13:00, and any
            // type other than completa becomes rapida.
            if (!Regex.IsMatch(ora ?? "", @"^\d\d:\d\d$")) ora = "13:00";
            if (tipo != "completa") tipo = "rapida";

            int code;
            // Turning it off deletes the task and ignores the exit code. Other frequencies need
            // administrator rights, and an unknown one returns an error.
            if (freq == "off")
            {
                Cmd.Esegui("schtasks.exe", "/Delete /TN \"" + Nome + "\" /F", out code, 30000, null, Cmd.Oem);
            }
            else
            {
                if (!App.IsAdmin()) return new { errore = "Serve avviare il programma come amministratore" };
                string fr;
                // giorno runs daily, settimana on Mondays and mese on the first of the month, all
                // at the given time.
                switch (freq)
                {
                    case "giorno": fr = "/SC DAILY"; break;
                    case "settimana": fr = "/SC WEEKLY /D MON"; break;
                    case "mese": fr = "/SC MONTHLY /D 1"; break;
                    default: return new { errore = "Frequenza non valida" };
                }
                string cmd = Cmd.Esegui("schtasks.exe",
                    "/Create /TN \"" + Nome + "\" /TR \"\\\"" + Application.ExecutablePath + "\\\" /scan " + tipo + "\" " + fr + " /ST " + ora + " /RL HIGHEST /F",
                    out code, 30000, null, Cmd.Oem);
                if (code != 0) return new { errore = cmd.Trim() };
            }
            // Reached only after a deletion or a successful creation, so an error result leaves
            // the previous schedule recorded.
            Imp.Scrivi("pianFreq", freq);
            Imp.Scrivi("pianOra", ora);
            Imp.Scrivi("pianTipo", tipo);
            Eventi.Aggiungi("info", freq == "off" ? "Scansione pianificata spenta" : "Scansione " + tipo + " pianificata ogni " + freq + " alle " + ora, "", "info");
            return Stato();
        }
    }
}
