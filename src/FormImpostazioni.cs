/*
 * Edits a Configurazione handed in by the caller. The constructor sets up the window and its
 * theme, then builds every control from the current settings. The configuration stays untouched
 * until OK: Confermafnz checks that the main folder exists, copies every field back into the same
 * object, saves it and closes with OK. Annulla, or Esc, closes with Cancel and changes nothing.
 */
namespace MemoryProposte;

/// <summary>
/// Impostazioni: cartella principale, indirizzo e password di Memory, modo di
/// riconoscimento dei progetti e cartelle escluse (doppio click per riabilitarle).
/// OK salva la configurazione, Annulla non cambia nulla.
/// </summary>
internal sealed class FormImpostazioni : Form
{
    /// <summary>
    /// This is the caller's object, not a copy, so the values written on OK are visible to the
    /// caller afterwards.
    /// </summary>
    private readonly Configurazione cfg;
    private readonly TextBox txtCartella = new();
    private readonly TextBox txtIpPorta = new();
    private readonly TextBox txtPassword = new();
    private readonly RadioButton rdbAppJson = new();
    private readonly RadioButton rdbCartella = new();
    private readonly ListBox lstEscluse = new();

    public FormImpostazioni(Configurazione configurazione)
    {
        cfg = configurazione;
        Text = "Impostazioni";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(620, 470);
        BackColor = Colori.Sfondoprincipale;
        ForeColor = Colori.Testolabel;
        Font = new Font("Segoe UI", 9);
        TemaFinestra.Applicaiconafnz(this);
        // Applied when the handle is created rather than here, because the form has no handle yet
        // at this point.
        HandleCreated += (_, _) => TemaFinestra.Applicabarrascurafnz(this);
        CostruisciInterfacciafnz();
    }

    private void CostruisciInterfacciafnz()
    {
        // Each label sits 22 pixels above its control, and the rows start at 16, 76, 136, 196 and
        // 254. Moving a field means shifting both of its tops.
        Etichettafnz("Cartella principale dei progetti:", 16);
        Casellafnz(txtCartella, cfg.CartellaPrincipale, 38, 480);
        var btnSfoglia = Bottonefnz("Sfoglia...", 504, 36, 100, Colori.Bottoneneutro, Colori.Testolabel);
        btnSfoglia.Click += (_, _) => Sfogliafnz();

        Etichettafnz("Indirizzo di Memory (IP:porta, vuoto = ricerca automatica):", 76);
        Casellafnz(txtIpPorta, cfg.MemoryIpPorta, 98, 240);

        Etichettafnz("Password di Memory:", 136);
        // PasswordMemoryfnz turns a null stored password into "", so the box never gets a null
        // Text.
        Casellafnz(txtPassword, cfg.PasswordMemoryfnz(), 158, 240);
        txtPassword.UseSystemPasswordChar = true;

        Etichettafnz("Riconoscimento dei progetti:", 196);
        rdbAppJson.Text = "Nome da app.json";
        rdbAppJson.SetBounds(16, 218, 200, 24);
        rdbCartella.Text = "Nome della cartella";
        rdbCartella.SetBounds(224, 218, 200, 24);
        // Any saved value other than "appjson" checks Nome della cartella, so an unknown mode is
        // saved as "cartella" on the next OK.
        rdbAppJson.Checked = cfg.ModalitaRiconoscimento == "appjson";
        rdbCartella.Checked = !rdbAppJson.Checked;
        Controls.AddRange(new Control[] { rdbAppJson, rdbCartella });

        Etichettafnz("Cartelle escluse (doppio click per riabilitarne una):", 254);
        lstEscluse.SetBounds(16, 276, 588, 130);
        lstEscluse.BackColor = Colori.Sfondoinput;
        lstEscluse.ForeColor = Colori.Testoinput;
        lstEscluse.BorderStyle = BorderStyle.FixedSingle;
        lstEscluse.Items.AddRange(cfg.CartelleEscluse.Cast<object>().ToArray());
        // The folder leaves the list here and the configuration only on OK.
        lstEscluse.DoubleClick += (_, _) =>
        {
            // With nothing selected, SelectedIndex is -1 and the double click does nothing.
            if (lstEscluse.SelectedIndex >= 0) lstEscluse.Items.RemoveAt(lstEscluse.SelectedIndex);
        };
        Controls.Add(lstEscluse);

        var btnOk = Bottonefnz("OK", 408, 424, 96, Colori.Bottoneprimario, Color.White);
        btnOk.Click += (_, _) => Confermafnz();
        var btnAnnulla = Bottonefnz("Annulla", 508, 424, 96, Colori.Bottoneneutro, Colori.Testolabel);
        // Only Annulla closes the form by itself. OK has no DialogResult, so it stays open until
        // Confermafnz accepts the input.
        btnAnnulla.DialogResult = DialogResult.Cancel;
        // Enter runs OK's check and Esc acts as Annulla.
        AcceptButton = btnOk;
        CancelButton = btnAnnulla;
    }

    private void Sfogliafnz()
    {
        using var dialogo = new FolderBrowserDialog { Description = "Cartella principale dei progetti" };
        // The browser opens on the typed folder only when that folder exists.
        if (Directory.Exists(txtCartella.Text)) dialogo.SelectedPath = txtCartella.Text;
        if (dialogo.ShowDialog(this) == DialogResult.OK) txtCartella.Text = dialogo.SelectedPath;
    }

    private void Confermafnz()
    {
        string cartella = txtCartella.Text.Trim();
        // The dialog stays open on a folder that does not exist, so nothing is saved half-done.
        if (!Directory.Exists(cartella))
        {
            Messaggio.Avviso(this, "La cartella principale non esiste:\n" + cartella, "Impostazioni");
            return;
        }
        cfg.CartellaPrincipale = cartella;
        // An empty address means automatic search, as the label says. The password is kept
        // untrimmed, spaces included.
        cfg.MemoryIpPorta = txtIpPorta.Text.Trim();
        cfg.PasswordMemory = txtPassword.Text;
        cfg.ModalitaRiconoscimento = rdbAppJson.Checked ? "appjson" : "cartella";
        cfg.CartelleEscluse = lstEscluse.Items.Cast<string>().ToList();
        // Saved before DialogResult is set, so a caller that sees OK finds the settings already on
        // disk.
        cfg.Salva();
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Etichettafnz(string testo, int top)
    {
        Controls.Add(new Label { Text = testo, Left = 16, Top = top, AutoSize = true, ForeColor = Colori.Testolabel });
    }

    private void Casellafnz(TextBox casella, string testo, int top, int width)
    {
        casella.SetBounds(16, top, width, 24);
        casella.Text = testo;
        casella.BackColor = Colori.Sfondoinput;
        casella.ForeColor = Colori.Testoinput;
        casella.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(casella);
    }

    private Button Bottonefnz(string testo, int left, int top, int width, Color sfondo, Color colore)
    {
        // The button is added to the form here and also returned, so the caller can wire its Click
        // or DialogResult.
        Button b = Messaggio.CreabottonefnzScuro(testo, left, top, width, sfondo, colore);
        Controls.Add(b);
        return b;
    }
}
