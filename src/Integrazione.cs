/*
 * Adds or removes the Explorer context-menu entry and the logon start task, both pointing at this
 * executable.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace SeldeZa
{
    // Voci di sistema: menu di Esplora risorse e avvio del programma.
    public static class Integrazione
    {
        /// <summary>
        /// Writes the same verb under the current user's classes for all files, folders and drives;
        /// it runs the executable with /scanfile and the clicked path. Turning it off deletes each
        /// tree without failing when it is absent. An error on one key is logged and the other keys
        /// are still handled.
        /// </summary>
        public static void MenuContestuale(bool on)
        {
            string exe = Application.ExecutablePath;
            foreach (string chiave in new string[] {
                @"Software\Classes\*\shell\SeldeZa",
                @"Software\Classes\Directory\shell\SeldeZa",
                @"Software\Classes\Drive\shell\SeldeZa" })
            {
                try
                {
                    if (!on) { Registry.CurrentUser.DeleteSubKeyTree(chiave, false); continue; }
                    using (var k = Registry.CurrentUser.CreateSubKey(chiave))
                    {
                        k.SetValue("MUIVerb", "Controlla con " + App.Nome);
                        k.SetValue("Icon", "\"" + exe + "\",0");
                        using (var cmd = k.CreateSubKey("command"))
                            cmd.SetValue("", "\"" + exe + "\" /scanfile \"%1\"");
                    }
                }
                catch (Exception e) { App.Log("Menu contestuale: " + e.Message); }
            }
        }

        public static void AvvioConWindows(bool on)
        {
            int code;
            // Removal ignores the exit code. Creation is refused without administrator rights, and
            // the task starts the executable with /tray at each logon at the highest run level. A
            // nonzero exit code throws with the tool's output.
            if (!on) { Cmd.Esegui("schtasks.exe", @"/Delete /TN ""SeldeZa"" /F", out code, 30000, null, Cmd.Oem); return; }
            if (!App.IsAdmin()) throw new Exception("Serve avviare il programma come amministratore");
            string cmd = Cmd.Esegui("schtasks.exe",
                @"/Create /TN ""SeldeZa"" /TR ""\""" + Application.ExecutablePath + @"\"" /tray"" /SC ONLOGON /RL HIGHEST /F",
                out code, 30000, null, Cmd.Oem);
            if (code != 0) throw new Exception(cmd.Trim());
        }
    }
}
