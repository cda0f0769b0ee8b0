/*
 * Manages the notification-area icon. Crea builds the icon and a context menu that opens pages
 * through Ui.Mostra, starts updates, pauses protection for 15 minutes or exits. The other methods
 * check the shared NotifyIcon for null, so they do nothing before Crea or after Rimuovi.
 * ultimaPagina keeps the page of the latest notice, so clicking the balloon opens it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SeldeZa
{
    /// L'icona vicino all'orologio è il segno visibile della protezione: chi non apre
    /// mai il programma lo vede comunque attivo; un avviso compare se qualcosa cambia.
    public static class Tray
    {
        private static NotifyIcon ni;
        private static string ultimaPagina;

        public static void Crea()
        {
            ni = new NotifyIcon();
            try { ni.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { ni.Icon = SystemIcons.Shield; }
            ni.Text = App.Nome + " — protezione attiva";

            var menu = new ContextMenuStrip();
            menu.Items.Add("Apri " + App.Nome, null, delegate { Ui.Mostra(null); });
            menu.Items.Add("Scansione rapida", null, delegate { Ui.Mostra("scansione?avvia=rapida"); });
            menu.Items.Add("Aggiorna le firme ora", null, delegate { Aggiornamenti.AvviaOra(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Pausa protezione per 15 minuti", null, delegate { Protezione.Pausa(15); Avviso("Protezione in pausa", "Riparte da sola tra 15 minuti.", true); });
            menu.Items.Add("Esci", null, delegate { Esci(); });
            ni.ContextMenuStrip = menu;

            ni.MouseClick += delegate (object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Ui.Mostra(null); };
            ni.BalloonTipClicked += delegate { Ui.Mostra(ultimaPagina); };
            ni.Visible = true;
        }

        public static void Testo(string t)
        {
            try
            {
                // NotifyIcon rejects text longer than 63 characters, so longer text is cut to the
                // first 63.
                if (ni != null) ni.Text = t.Length > 63 ? t.Substring(0, 63) : t;
            }
            catch { }
        }

        /// Avviso nell'angolo. Quelli non gravi si possono disattivare (modalità gioco).
        public static void Avviso(string titolo, string testo, bool grave = false, string pagina = null)
        {
            // Stored before the game-mode check, so it changes even when no balloon appears.
            ultimaPagina = pagina;
            // In game mode only grave notices get through, and a missing setting reads as false.
            if (!grave && Convert.ToBoolean(Imp.Leggi("modalitaGioco") ?? false)) return;
            try
            {
                // The balloon asks to stay 8000 ms; grave notices get the warning icon.
                if (ni != null) ni.ShowBalloonTip(8000, titolo, testo, grave ? ToolTipIcon.Warning : ToolTipIcon.Info);
            }
            catch { }
        }

        /// Uscita vera: chiude finestra e protezione.
        public static void Esci()
        {
            // Set first so the form's FormClosing handler lets the close go through instead of
            // hiding to the tray.
            App.Uscita = true;
            Rimuovi();
            Application.Exit();
        }

        public static void Rimuovi()
        {
            try
            {
                // Hidden, disposed and set to null, so the second call from Main's shutdown after
                // Esci does nothing.
                if (ni != null) { ni.Visible = false; ni.Dispose(); ni = null; }
            }
            catch { }
        }
    }
}
