using System.Diagnostics;

namespace MemoryProposte;

// Dialog in stile app: MessageBox segue il tema di sistema e mostrava uno
// sfondo chiaro accanto agli elementi scuri. Qui controllo completo della
// palette per coerenza, con barra del titolo scura.
internal static class Messaggio
{
    public static void Info(IWin32Window? proprietario, string testo, string titolo) =>
        Mostrafnz(proprietario, testo, titolo, conSino: false, colorecategoria: Colori.Ok);

    public static void Avviso(IWin32Window? proprietario, string testo, string titolo) =>
        Mostrafnz(proprietario, testo, titolo, conSino: false, colorecategoria: Colori.Warning);

    public static void Errore(IWin32Window? proprietario, string testo, string titolo) =>
        Mostrafnz(proprietario, testo, titolo, conSino: false, colorecategoria: Colori.Errore);

    public static bool Conferma(IWin32Window? proprietario, string testo, string titolo) =>
        Mostrafnz(proprietario, testo, titolo, conSino: true);

    private static bool Mostrafnz(
        IWin32Window? proprietario, string testo, string titolo,
        bool conSino, Color? colorecategoria = null)
    {
        var finestra = new Form
        {
            Text = titolo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Colori.Sfondoprincipale,
            ForeColor = Colori.Testolabel,
            Font = new Font("Segoe UI", 9)
        };

        TemaFinestra.Applicaiconafnz(finestra);
        // The dark title bar is applied both when the handle is created and when the form is
        // shown, so it holds if the first attempt has no effect.
        finestra.HandleCreated += (_, _) => TemaFinestra.Applicabarrascurafnz(finestra);
        finestra.Shown += (_, _) => TemaFinestra.Applicabarrascurafnz(finestra);

        // Corpo del messaggio: multilinea, larghezza fissa, altezza dedotta
        // dal contenuto (AutoSize) per non tagliare testo su piu' righe.
        var corpo = new Label
        {
            Text = testo,
            Left = 18,
            Top = 18,
            MaximumSize = new Size(444, 0),
            AutoSize = true,
            ForeColor = Colori.Testolabel
        };
        finestra.Controls.Add(corpo);
        // Under Mono AutoSize keeps one line's height, so the wrapped text's height is the minimum
        // (on Windows AutoSize gives that height already).
        corpo.MinimumSize = new Size(0, corpo.GetPreferredSize(corpo.MaximumSize).Height);

        // The window height follows the label after AutoSize has measured the wrapped text,
        // leaving 60 pixels for the buttons.
        finestra.ClientSize = new Size(480, corpo.Top + corpo.Height + 60);

        // Pulsanti in fondo, posizione calcolata una volta sola qui sotto.
        int piede = finestra.ClientSize.Height - 28 - 16;
        // Striscia di colore in cima: "colorecategoria" decide il tono del
        // dialog (verde/arancio/rosso). Assente per il dialog di conferma
        // si' / no.
        if (colorecategoria != null)
        {
            var striscia = new Panel
            {
                Left = 0,
                Top = 0,
                Width = finestra.ClientSize.Width,
                Height = 5,
                BackColor = colorecategoria.Value
            };
            striscia.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            finestra.Controls.Add(striscia);
        }
        // The result comes only from the button handlers; closing with Escape or the close box
        // leaves it false.
        bool risultato = false;

        if (conSino)
        {
            var si = CreabottonefnzScuro("Si'", finestra.ClientSize.Width - 90 - 96 - 12, piede, 90, Colori.Bottoneprimario, Color.White);
            si.Click += (_, _) => { risultato = true; finestra.DialogResult = DialogResult.Yes; finestra.Close(); };
            var no = CreabottonefnzScuro("No", finestra.ClientSize.Width - 90 - 12, piede, 90, Colori.Bottoneneutro, Colori.Testolabel);
            no.Click += (_, _) => { risultato = false; finestra.DialogResult = DialogResult.No; finestra.Close(); };
            finestra.Controls.Add(si);
            finestra.Controls.Add(no);
            finestra.AcceptButton = si;
            // With CancelButton set to No, Escape counts as No.
            finestra.CancelButton = no;
        }
        else
        {
            var ok = CreabottonefnzScuro("OK", finestra.ClientSize.Width - 90 - 12, piede, 90, Colori.Bottoneprimario, Color.White);
            ok.Click += (_, _) => { risultato = true; finestra.DialogResult = DialogResult.OK; finestra.Close(); };
            finestra.Controls.Add(ok);
            finestra.AcceptButton = ok;
        }

        finestra.ShowDialog(proprietario);
        // ShowDialog does not dispose the form when it closes, so it is disposed here explicitly.
        finestra.Dispose();
        return risultato;
    }

    // Conferma per un file: "Elimina" conferma, "Annulla" esce senza
    // toccare il file. Terzo pulsante "Apri" che lancia il file nell'editor
    // di sistema senza chiudere il dialog: l'utente puo' verificare il
    // contenuto prima di decidere.
    public static bool ConfermaFileVuotofnz(IWin32Window? proprietario, string testo, string titolo, string percorsoFile)
    {
        using var finestra = new Form
        {
            Text = titolo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Colori.Sfondoprincipale,
            ForeColor = Colori.Testolabel,
            Font = new Font("Segoe UI", 9),
            ClientSize = new Size(460, 160)
        };

        TemaFinestra.Applicaiconafnz(finestra);
        finestra.HandleCreated += (_, _) => TemaFinestra.Applicabarrascurafnz(finestra);

        var corpo = new Label
        {
            Text = testo,
            Left = 18,
            Top = 18,
            Width = 424,
            Height = 78,
            ForeColor = Colori.Testolabel
        };
        finestra.Controls.Add(corpo);

        bool risultato = false;
        var btnApri = CreabottonefnzScuro("Apri", 18, 118, 100, Colori.Bottoneneutro, Colori.Testolabel);
        // Open starts an external editor and leaves the dialog open; only Delete returns true.
        btnApri.Click += (_, _) => ApriFilefnz(proprietario, percorsoFile);
        var btnEliminaSi = CreabottonefnzScuro("Elimina", 256, 118, 90, Colori.Bottoneprimario, Color.White);
        btnEliminaSi.Click += (_, _) => { risultato = true; finestra.DialogResult = DialogResult.Yes; finestra.Close(); };
        var btnAnnulla = CreabottonefnzScuro("Annulla", 352, 118, 90, Colori.Bottoneneutro, Colori.Testolabel);
        btnAnnulla.Click += (_, _) => { risultato = false; finestra.DialogResult = DialogResult.No; finestra.Close(); };
        finestra.Controls.AddRange(new Control[] { btnApri, btnEliminaSi, btnAnnulla });
        finestra.AcceptButton = btnEliminaSi;
        finestra.CancelButton = btnAnnulla;

        finestra.ShowDialog(proprietario);
        return risultato;
    }

    // Apre il file nell'editor di sistema (notepad++ se c'e, altrimenti il
    // Blocco note) senza chiudere il dialog.
    private static void ApriFilefnz(IWin32Window? proprietario, string percorsoFile)
    {
        // A blank or missing path shows a notice instead of starting an editor.
        if (string.IsNullOrWhiteSpace(percorsoFile) || !File.Exists(percorsoFile))
        {
            Info(proprietario, $"File non trovato: {percorsoFile}", "Apri file");
            return;
        }

        try
        {
            // UseShellExecute resolves the executable through the shell; if it cannot be started,
            // Notepad is tried next, then a message is shown.
            Process.Start(new ProcessStartInfo("notepad++.exe", $"\"{percorsoFile}\"") { UseShellExecute = true });
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo("notepad.exe", $"\"{percorsoFile}\"") { UseShellExecute = true });
            }
            catch
            {
                Info(proprietario, "Impossibile aprire il file.", "Apri file");
            }
        }
    }

    internal static Button CreabottonefnzScuro(
        string testo, int left, int top, int width,
        Color sfondo, Color testocolore) => new()
    {
        Text = testo,
        Left = left,
        Top = top,
        Width = width,
        Height = 30,
        FlatStyle = FlatStyle.Flat,
        BackColor = sfondo,
        ForeColor = testocolore,
        FlatAppearance = { BorderSize = 0 }
    };
}
