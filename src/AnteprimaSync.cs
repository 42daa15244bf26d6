/*
 * Shows a modal preview of a sync between the PC and Memory, built from a DiffSync. Each project
 * gets a box with PC items on the left and Memory items on the right, paired row by row by a
 * longest-common-subsequence match. Changed items get a TIENI/TOGLI toggle on their own side, and
 * conflicts get two buttons to pick the version to keep. Toggles and conflict choices write into
 * the shared VoceDiff objects, rebuild the whole area and refresh the counters; the skip checkbox
 * only refreshes the counters. Row controls are kept in three lists so they can be re-widened when
 * the scroll area resizes.
 */
using System.Drawing;

namespace MemoryProposte;

/// <summary>Anteprima a due colonne: sinistra PC, destra Memory; colonne allineate riga per riga.</summary>
internal sealed class AnteprimaSync : Form
{
    /// <summary>
    /// Shared model: the controls write user choices into its projects and items, and
    /// Aggiornastatofnz reads its open-doubt and changed-project counts.
    /// </summary>
    private readonly DiffSync diff;
    private readonly Label lblContatori = new();
    private readonly Label lblLegenda = new();
    private readonly Button btnConferma = new();
    /// <summary>
    /// Not readonly because CostruisciInterfacciafnz replaces this initial panel with the
    /// configured scroll area before any row is added.
    /// </summary>
    private FlowLayoutPanel area = new();
    private readonly Font fontMono = new Font("Consolas", 9f);
    private readonly Font fontNomeProgetto = new Font("Segoe UI", 10f, FontStyle.Bold);
    private readonly Font fontIntestazione = new Font("Segoe UI", 9f, FontStyle.Bold);
    private readonly Font fontInterruttore = new Font("Segoe UI", 7.5f, FontStyle.Bold);
    /// <summary>
    /// Full-width text rows, each with the pixels to subtract from the content width when it is
    /// resized.
    /// </summary>
    private readonly List<(Control riga, int riserva)> righeIntere = new();
    /// <summary>
    /// Conflict button pairs; each button takes half the content width.
    /// </summary>
    private readonly List<(Button btnpc, Button btnmem)> righeConflitto = new();
    /// <summary>
    /// Left and right cells of two-column rows, also sized to half the content width.
    /// </summary>
    private readonly List<(Control sinistra, Control destra)> righeDoppie = new();
    /// <summary>
    /// Row, button and cell heights in pixels; a uniform cell height keeps the left and right
    /// columns lined up row by row.
    /// </summary>
    private readonly int altezzaRiga = 18;
    private readonly int altezzaPulsante = 28;
    private readonly int altezzaCella = 26;

    /// <summary>
    /// Order matters: the interface must exist before RicostruisciAreafnz fills the area, and the
    /// counters are set last from the finished model.
    /// </summary>
    public AnteprimaSync(DiffSync diffdati)
    {
        diff = diffdati;
        Text = "Anteprima sincronizzazione";
        Size = new Size(1000, 680);
        MinimumSize = new Size(640, 460);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Colori.Sfondoprincipale;
        ForeColor = Colori.Testolabel;
        Font = new Font("Segoe UI", 9f);
        TemaFinestra.Applicaiconafnz(this);
        CostruisciInterfacciafnz();
        RicostruisciAreafnz();
        Aggiornastatofnz();
    }

    /// <summary>
    /// The dark title bar is applied both when the window handle is created and again once the
    /// window is shown.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        TemaFinestra.Applicabarrascurafnz(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        TemaFinestra.Applicabarrascurafnz(this);
    }

    /// <summary>
    /// Builds the top counter bar, the bottom Confirm/Cancel bar and the scrolling area that holds
    /// the project boxes.
    /// </summary>
    private void CostruisciInterfacciafnz()
    {
        var barratop = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Colori.Titlebar };
        lblContatori.SetBounds(12, 8, 860, 18);
        lblContatori.ForeColor = Colori.Accentoinfo;
        lblContatori.AutoSize = false;
        lblContatori.AutoEllipsis = true;
        lblContatori.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        lblContatori.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        lblLegenda.ForeColor = Colori.Nota;
        lblLegenda.Font = new Font("Segoe UI", 8f);
        lblLegenda.AutoSize = false;
        lblLegenda.AutoEllipsis = true;
        lblLegenda.SetBounds(12, 30, 860, 20);
        lblLegenda.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right;
        lblLegenda.Text = "Due colonne: sinistra PC, destra Memory.  "
            + "GRIGIO = resta dov'e'.  VERDE = viene aggiunta su quel lato.  ROSSO = viene tolta.  "
            + "L'interruttore TIENI/TOGLI (sul lato d'origine) decide; clic sul testo per leggerlo intero.";
        barratop.Controls.AddRange(new Control[] { lblContatori, lblLegenda });

        var barra = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Colori.Sfondoprincipale };
        btnConferma.Text = "Conferma e sincronizza";
        btnConferma.SetBounds(0, 8, 200, 30);
        btnConferma.FlatStyle = FlatStyle.Flat;
        btnConferma.BackColor = Colori.Bottoneprimario;
        btnConferma.ForeColor = Color.White;
        btnConferma.FlatAppearance.BorderSize = 0;
        // Returning OK tells the caller to apply the choices now stored in the diff model.
        btnConferma.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        var btnAnnulla = new Button { Text = "Annulla\n(nessuna modifica)", Width = 150, Height = 38, Top = 4 };
        btnAnnulla.FlatStyle = FlatStyle.Flat;
        btnAnnulla.TextAlign = ContentAlignment.MiddleCenter;
        btnAnnulla.BackColor = Colori.Bottoneneutro;
        btnAnnulla.ForeColor = Colori.Testolabel;
        btnAnnulla.FlatAppearance.BorderSize = 0;
        btnAnnulla.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        barra.Controls.AddRange(new Control[] { btnConferma, btnAnnulla });
        // Right-aligns both buttons. With a bar width of 984, Conferma.Left = 984 - 200 - 12 = 772
        // and Annulla.Left = 772 - 150 - 8 = 614. It runs once now and again on each resize.
        void posizionafnz() { btnConferma.Left = barra.ClientSize.Width - btnConferma.Width - 12; btnAnnulla.Left = btnConferma.Left - btnAnnulla.Width - 8; }
        posizionafnz();
        barra.Resize += (s, e) => posizionafnz();
        // Lets Esc close the window with Cancel.
        CancelButton = btnAnnulla;

        area = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Colori.Sfondoprincipale,
            Padding = new Padding(8)
        };
        // Re-widens every registered row whenever the area's client width changes, for example
        // when a vertical scrollbar appears.
        area.ClientSizeChanged += (s, e) => AdattaLarghezzafnz();
        // WinForms docks the most recently added control first, so the top and bottom bars take
        // their space and the Fill area added first gets what remains.
        Controls.Add(area);
        Controls.Add(barra);
        Controls.Add(barratop);
    }

    /// <summary>Larghezza utile del contenuto, quella che si adatta alla finestra.</summary>
    private int LarghezzaContenutofnz() => Math.Max(220, area.ClientSize.Width - 34);

    /// <summary>Riadatta la larghezza di tutte le righe registrate.</summary>
    private void AdattaLarghezzafnz()
    {
        // Example with a width of 950: a row with a reserve of 0 becomes 950 px wide (never below
        // 60), and each half-column is (950 - 24) / 2 = 463 (never below 120).
        int larghezza = LarghezzaContenutofnz();
        foreach (var (riga, riserva) in righeIntere)
        {
            riga.Width = Math.Max(60, larghezza - riserva);
        }
        int meta = Math.Max(120, (larghezza - 24) / 2);
        foreach (var (btnpc, btnmem) in righeConflitto)
        {
            btnpc.Width = meta;
            btnmem.Width = meta;
        }
        foreach (var (sinistra, destra) in righeDoppie)
        {
            sinistra.Width = meta;
            destra.Width = meta;
        }
    }

    private void RicostruisciAreafnz()
    {
        // The row lists are cleared together with the controls, so that resizing never touches
        // controls that have been discarded; the discarded controls are disposed, so each rebuild
        // frees their window handles. Layout is suspended while the rebuild runs so the panel does
        // not recompute after every single add.
        area.SuspendLayout();
        var scartati = area.Controls.Cast<Control>().ToList();
        area.Controls.Clear();
        scartati.ForEach(c => c.Dispose());
        righeIntere.Clear();
        righeConflitto.Clear();
        righeDoppie.Clear();
        // One box per project, in the order the diff model lists them.
        foreach (var progetto in diff.Progetti)
        {
            area.Controls.Add(BoxRisultatoPcfnz(progetto));
        }
        // Re-applies the widths to every control that was just registered.
        AdattaLarghezzafnz();
        area.ResumeLayout();
    }

    /// <summary>Apre il riquadro di un progetto con il suo titolo e l'interruttore "salta progetto".</summary>
    private (Panel box, FlowLayoutPanel interno) NuovoBoxfnz(DiffProgetto p)
    {
        var box = new Panel { BackColor = Colori.Areascura, Margin = new Padding(0, 0, 0, 10), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var interno = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8) };
        var titolo = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 4) };
        // Appends suffixes to the project name when the model flags it as new on Memory or as
        // present only on Memory.
        var lblnome = new Label { Text = p.Nome + (p.NuovoInMemory ? "  (nuovo su Memory)" : "") + (p.SoloInMemory ? "  (solo su Memory)" : ""), ForeColor = Colori.Accentoinfo, Font = fontNomeProgetto, AutoSize = true, Margin = new Padding(0, 2, 12, 0) };
        var chksalta = new CheckBox { Text = "Salta questo progetto", ForeColor = Colori.Testolabel, AutoSize = true, Checked = p.Salta, Margin = new Padding(0, 2, 0, 0) };
        // Stores the skip flag in the project and refreshes the counters; the area is not rebuilt.
        chksalta.CheckedChanged += (s, e) => { p.Salta = chksalta.Checked; interno.Enabled = !p.Salta; Aggiornastatofnz(); };
        titolo.Controls.AddRange(new Control[] { lblnome, chksalta });
        interno.Controls.Add(titolo);
        interno.Enabled = !p.Salta;
        box.Controls.Add(interno);
        return (box, interno);
    }

    /// <summary>Box di un progetto presente sul PC: a sinistra il risultato che avra' il PC, a destra Memory.</summary>
    private Panel BoxRisultatoPcfnz(DiffProgetto p)
    {
        var (box, interno) = NuovoBoxfnz(p);

        // A Memory-only project shows a single note and no columns.
        if (p.SoloInMemory)
        {
            interno.Controls.Add(RigaTestofnz("Nessun effetto sul PC: progetto solo su Memory (verra' rimosso da Memory).", Colori.Nota));
            return box;
        }
        // A project of special type "tutti" lists only its special entries, shown as additions.
        if (p.TipoSpeciale == "tutti")
        {
            interno.Controls.Add(RigaTestofnz("Queste voci verranno AGGIUNTE in fondo a OGNI proposte.txt del PC (dove mancano):", Colori.Accentoinfo));
            foreach (var voce in p.VociSpeciali)
            {
                interno.Controls.Add(RigaTestofnz("  + " + Pulisci(voce), Colori.Ok));
            }
            return box;
        }

        // Conflicts are pulled out here and shown in their own section after the aligned columns.
        var conflitti = p.Voci.Where(v => v.Azione == AzioneVoce.Conflitto).ToList();
        // Lookup tables from normalized text to the non-conflict item on each side. If two items
        // share normalized text, the later one wins. Items whose Lato is neither "pc" nor "memory"
        // are left out.
        var mioPc = new Dictionary<string, VoceDiff>(StringComparer.Ordinal);
        var mioMem = new Dictionary<string, VoceDiff>(StringComparer.Ordinal);
        foreach (var v in p.Voci)
        {
            if (v.Azione == AzioneVoce.Conflitto) continue;
            if (v.Lato == "pc") mioPc[Normfnz(v.Testo)] = v;
            else if (v.Lato == "memory") mioMem[Normfnz(v.Testo)] = v;
        }
        // Both versions of each conflict are removed from their columns, so a conflicted text
        // appears only in the conflict section.
        var conflPc = new HashSet<string>(conflitti.Select(c => Normfnz(c.TestoPc)), StringComparer.Ordinal);
        var conflMem = new HashSet<string>(conflitti.Select(c => Normfnz(c.TestoMemory)), StringComparer.Ordinal);
        var colonnaPc = p.VociLocali.Where(v => !conflPc.Contains(Normfnz(v))).ToList();
        var colonnaMem = p.VociMemory.Where(v => !conflMem.Contains(Normfnz(v))).ToList();

        interno.Controls.Add(RigaDoppiafnz(CellaTestofnz("Sul PC (" + colonnaPc.Count + ")", Colori.Accentoinfo, true), CellaTestofnz("Su Memory (" + colonnaMem.Count + ")", Colori.Accentoinfo, true)));
        // Per-box tallies for the summary line: unchanged pairs, additions and removals in each
        // direction.
        int tenutiversoMem = 0, rimossidaMem = 0, tenutiversoPc = 0, rimossidaPc = 0, restanti = 0;
        foreach ((string? daPc, string? daMem) in AllineafnzLcs(colonnaPc, colonnaMem))
        {
            // A matched pair has the same normalized text on both sides, so it stays as it is and
            // is shown grey.
            if (daPc != null && daMem != null)
            {
                interno.Controls.Add(RigaDoppiafnz(CellaTestofnz(Pulisci(daPc), Colori.Nota, false, daPc), CellaTestofnz(Pulisci(daMem), Colori.Nota, false, daMem)));
                restanti++;
            }
            else if (daPc != null)
            {
                // PC-only row. If its item is kept, the Memory column mirrors it in green to show
                // it will be added there; otherwise the right cell is blank. A text with no item
                // is shown grey and counted nowhere.
                mioPc.TryGetValue(Normfnz(daPc), out VoceDiff? vd);
                Control destra = (vd != null && vd.Tieni) ? CellaSpecchiofnz(daPc) : CellaVuotafnz();
                interno.Controls.Add(RigaDoppiafnz(CellaDifffnz(daPc, vd), destra));
                if (vd != null) { if (vd.Tieni) tenutiversoMem++; else rimossidaPc++; }
            }
            else
            {
                // In this branch daPc is null, and AllineafnzLcs never yields a pair with both
                // sides null, so daMem is set here.
                mioMem.TryGetValue(Normfnz(daMem!), out VoceDiff? vd);
                Control sinistra = (vd != null && vd.Tieni) ? CellaSpecchiofnz(daMem!) : CellaVuotafnz();
                interno.Controls.Add(RigaDoppiafnz(sinistra, CellaDifffnz(daMem!, vd)));
                if (vd != null) { if (vd.Tieni) tenutiversoPc++; else rimossidaMem++; }
            }
        }

        if (conflitti.Count > 0)
        {
            interno.Controls.Add(RigaTestofnz("Conflitti (stesso punto cambiato su PC e Memory) - scegli quale versione tenere:", Colori.Warning));
            foreach (var c in conflitti)
            {
                interno.Controls.Add(RigaConflittofnz(c));
            }
        }
        // Summary line, e.g. "resta 3  |  verso Memory: +1 -0  |  verso PC: +0 -2". The conflict
        // count is appended only when there are conflicts.
        interno.Controls.Add(RigaTestofnz("resta " + restanti + "  |  verso Memory: +" + tenutiversoMem + " -" + rimossidaMem + "  |  verso PC: +" + tenutiversoPc + " -" + rimossidaPc + (conflitti.Count > 0 ? "  |  conflitti " + conflitti.Count : ""), Colori.Nota));
        return box;
    }

    /// <summary>
    /// Matching key: the same cleanup as Pulisci, so texts that differ only in line breaks or
    /// leading and trailing whitespace count as equal.
    /// </summary>
    private static string Normfnz(string v) => Pulisci(v);

    /// <summary>Abbinamento delle righe tra le due colonne (LCS), una coppia per riga orizzontale.</summary>
    internal static List<(string? daPc, string? daMem)> AllineafnzLcs(List<string> pc, List<string> mem)
    {
        // tab[i, j] holds the LCS length of the suffixes pc[i..] and mem[j..], filled from the end
        // backwards. This takes O(n·m) time and memory.
        int n = pc.Count, m = mem.Count;
        var tab = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                tab[i, j] = Normfnz(pc[i]) == Normfnz(mem[j]) ? tab[i + 1, j + 1] + 1 : Math.Max(tab[i + 1, j], tab[i, j + 1]);
        var risultato = new List<(string?, string?)>();
        int a = 0, b = 0;
        // The walk pairs equal heads. Otherwise it advances the side whose skip keeps the longer
        // LCS, and on a tie it emits the PC row first. Example: pc [A,B,C] and mem [A,C,D] give
        // (A,A), (B,-), (C,C), (-,D).
        while (a < n && b < m)
        {
            if (Normfnz(pc[a]) == Normfnz(mem[b]))
            {
                risultato.Add((pc[a], mem[b]));
                a++;
                b++;
            }
            else if (tab[a + 1, b] >= tab[a, b + 1])
            {
                risultato.Add((pc[a], null));
                a++;
            }
            else
            {
                risultato.Add((null, mem[b]));
                b++;
            }
        }
        // When one list runs out, the rest of the other is emitted one-sided; an empty list makes
        // every row one-sided.
        while (a < n)
        {
            risultato.Add((pc[a], null));
            a++;
        }
        while (b < m)
        {
            risultato.Add((null, mem[b]));
            b++;
        }
        return risultato;
    }

    /// <summary>Riga con due celle affiancate (una per colonna), a larghezza fissa per colonna.</summary>
    private Control RigaDoppiafnz(Control sinistra, Control destra)
    {
        var riga = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 1, 0, 1) };
        int meta = Math.Max(120, (LarghezzaContenutofnz() - 24) / 2);
        sinistra.Width = meta;
        destra.Width = meta;
        // Registering the pair lets AdattaLarghezzafnz keep both cells at half width after a
        // resize.
        righeDoppie.Add((sinistra, destra));
        riga.Controls.AddRange(new Control[] { sinistra, destra });
        return riga;
    }

    /// <summary>Cella di testo singola riga, troncata se lunga, con testo completo in popup al clic.</summary>
    private Panel CellaTestofnz(string testo, Color colore, bool intestazione, string? originale = null)
    {
        var cella = new Panel { Height = altezzaCella, Margin = new Padding(0) };
        var lbl = new Label
        {
            Text = testo,
            ForeColor = colore,
            AutoSize = false,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Font = intestazione ? fontIntestazione : fontMono,
            TextAlign = intestazione ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft
        };
        // Header cells pass no original text, so the empty string means they get no popup.
        AttaccaPopupfnz(lbl, originale ?? "");
        cella.Controls.Add(lbl);
        return cella;
    }

    /// <summary>
    /// An empty placeholder of the same height keeps the two columns aligned when one side has no
    /// text.
    /// </summary>
    private Panel CellaVuotafnz() => new Panel { Height = altezzaCella, Margin = new Padding(0) };

    /// <summary>Cella dell'altra colonna senza proprio interruttore (segna che il testo resta, TIENI/TOGLI sta sull'altra colonna).</summary>
    private Panel CellaSpecchiofnz(string voce)
    {
        // Green text with no toggle: it shows the text this side will receive, while the toggle
        // sits on the originating side.
        var cella = new Panel { Height = altezzaCella, Margin = new Padding(0) };
        var lbl = new Label { Text = Pulisci(voce), ForeColor = Colori.Ok, AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Font = fontMono, TextAlign = ContentAlignment.MiddleLeft };
        AttaccaPopupfnz(lbl, voce);
        cella.Controls.Add(lbl);
        return cella;
    }

    /// <summary>Cella di una voce cambiata: testo e interruttore TIENI/TOGLI sul lato d'origine.</summary>
    private Panel CellaDifffnz(string voce, VoceDiff? vd)
    {
        var cella = new Panel { Height = altezzaCella, Margin = new Padding(0) };
        var lbl = new Label { Text = Pulisci(voce), AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, Font = fontMono, TextAlign = ContentAlignment.MiddleLeft };
        AttaccaPopupfnz(lbl, voce);
        // A text without a VoceDiff is not a change: it is shown grey with no toggle.
        if (vd == null)
        {
            lbl.ForeColor = Colori.Nota;
            cella.Controls.Add(lbl);
            return cella;
        }
        // The label is added before the button, so with reverse docking the button takes the left
        // 62 px and the label fills the rest.
        var interruttore = new Button { Dock = DockStyle.Left, Width = 62 };
        interruttore.FlatStyle = FlatStyle.Flat;
        interruttore.Font = fontInterruttore;
        interruttore.ForeColor = Color.White;
        interruttore.FlatAppearance.BorderSize = 0;
        // Kept: green "TIENI" with grey text. Dropped: red "TOGLI" with red text.
        void aggiornafnz() { interruttore.Text = vd.Tieni ? "TIENI" : "TOGLI"; interruttore.BackColor = vd.Tieni ? Colori.Ok : Colori.Errore; lbl.ForeColor = vd.Tieni ? Colori.Nota : Colori.Errore; }
        // The whole area is rebuilt so both columns and the tallies reflect the new choice; this
        // disposes the cell that holds this button.
        interruttore.Click += (s, e) => { vd.Tieni = !vd.Tieni; RicostruisciAreafnz(); Aggiornastatofnz(); };
        aggiornafnz();
        cella.Controls.Add(lbl);
        cella.Controls.Add(interruttore);
        return cella;
    }

    /// <summary>Voce cambiata in modo diverso su PC e Memory: fai scegliere la versione da tenere.</summary>
    private Control RigaConflittofnz(VoceDiff v)
    {
        var riga = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 2, 0, 2) };
        // The pair is sized to two half-columns and registered for resizing.
        var (btnpc, btnmem) = PulsantiConflittofnz(v);
        int meta = Math.Max(120, (LarghezzaContenutofnz() - 24) / 2);
        btnpc.Width = meta;
        btnmem.Width = meta;
        righeConflitto.Add((btnpc, btnmem));
        riga.Controls.AddRange(new Control[] { btnpc, btnmem });
        return riga;
    }

    private (Button, Button) PulsantiConflittofnz(VoceDiff v)
    {
        var btnpc = new Button { Text = "Tieni PC:  " + Pulisci(v.TestoPc) };
        btnpc.FlatStyle = FlatStyle.Flat;
        btnpc.AutoSize = false;
        btnpc.AutoEllipsis = true;
        btnpc.Height = altezzaPulsante;
        btnpc.TextAlign = ContentAlignment.MiddleLeft;
        var btnmem = new Button { Text = "Tieni Memory:  " + Pulisci(v.TestoMemory) };
        btnmem.FlatStyle = FlatStyle.Flat;
        btnmem.AutoSize = false;
        btnmem.AutoEllipsis = true;
        btnmem.Height = altezzaPulsante;
        btnmem.TextAlign = ContentAlignment.MiddleLeft;
        btnpc.FlatAppearance.BorderSize = 1;
        btnmem.FlatAppearance.BorderSize = 1;
        // Scelta 0 means no choice yet, shown by warning-colored borders on both buttons. A value
        // of 1 highlights the PC button and 2 highlights the Memory button.
        void aggiornafnz()
        {
            btnpc.BackColor = v.Scelta == 1 ? Colori.Bottoneprimario : Colori.Bottoneneutro;
            btnpc.ForeColor = v.Scelta == 1 ? Color.White : Colori.Testolabel;
            btnmem.BackColor = v.Scelta == 2 ? Colori.Bottoneprimario : Colori.Bottoneneutro;
            btnmem.ForeColor = v.Scelta == 2 ? Color.White : Colori.Testolabel;
            btnpc.FlatAppearance.BorderColor = v.Scelta == 0 ? Colori.Warning : Colori.Bottoneneutro;
            btnmem.FlatAppearance.BorderColor = v.Scelta == 0 ? Colori.Warning : Colori.Bottoneneutro;
        }
        // Picking a side stores it and rebuilds, which clears this conflict from the open doubts
        // the counters show.
        btnpc.Click += (s, e) => { v.Scelta = 1; RicostruisciAreafnz(); Aggiornastatofnz(); };
        btnmem.Click += (s, e) => { v.Scelta = 2; RicostruisciAreafnz(); Aggiornastatofnz(); };
        aggiornafnz();
        return (btnpc, btnmem);
    }

    /// <summary>Al clic mostra il testo della voce intero in una finestra per leggerlo.</summary>
    private void AttaccaPopupfnz(Control c, string testoCompleto)
    {
        // Blank text gets neither a hand cursor nor a click handler.
        if (string.IsNullOrWhiteSpace(testoCompleto)) return;
        c.Cursor = Cursors.Hand;
        c.Click += (s, e) => MostraTestoPopupfnz(testoCompleto);
    }

    private void MostraTestoPopupfnz(string testo)
    {
        // The popup is modal and, through using, is disposed when ShowDialog returns.
        using var f = new Form();
        f.Text = "Testo completo della voce";
        f.Size = new Size(820, 600);
        f.StartPosition = FormStartPosition.CenterParent;
        f.BackColor = Colori.Sfondoprincipale;
        f.ForeColor = Colori.Testolabel;
        f.MinimizeBox = false;
        f.MaximizeBox = true;
        f.ShowInTaskbar = false;
        TemaFinestra.Applicaiconafnz(f);
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Colori.Areascura,
            ForeColor = Colori.Testolabel,
            BorderStyle = BorderStyle.None,
            Font = fontMono,
            Text = testo
        };
        // Places the caret at the start with nothing selected.
        box.Select(0, 0);
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Colori.Sfondoprincipale };
        var btnok = new Button { Text = "Chiudi", Width = 120, Height = 30, Top = 7, FlatStyle = FlatStyle.Flat, BackColor = Colori.Bottoneprimario, ForeColor = Color.White };
        btnok.FlatAppearance.BorderSize = 0;
        btnok.Click += (s, e) => f.Close();
        void posiziona() { btnok.Left = barra.ClientSize.Width - btnok.Width - 12; }
        posiziona();
        barra.Resize += (s, e) => posiziona();
        barra.Controls.Add(btnok);
        // The text box is added before the bottom bar so it fills the space above it.
        f.Controls.Add(box);
        f.Controls.Add(barra);
        // Both Enter and Esc close the popup.
        f.AcceptButton = btnok;
        f.CancelButton = btnok;
        f.HandleCreated += (s, e) => TemaFinestra.Applicabarrascurafnz(f);
        f.ShowDialog(this);
    }

    /// <summary>
    /// A full-width label whose width is the content width minus its reserve. It is registered for
    /// resizing, and a click shows the original text or, without one, the label's own text.
    /// </summary>
    private Label RigaTestofnz(string testo, Color colore, int riserva = 0, string? originale = null)
    {
        var lbl = new Label
        {
            Text = testo,
            ForeColor = colore,
            AutoSize = false,
            AutoEllipsis = true,
            Height = altezzaRiga,
            Width = LarghezzaContenutofnz() - riserva,
            Font = fontMono,
            Margin = new Padding(0, 2, 0, 2)
        };
        righeIntere.Add((lbl, riserva));
        AttaccaPopupfnz(lbl, originale ?? testo);
        return lbl;
    }

    /// <summary>
    /// Null becomes "", CR and LF become spaces, and the ends are trimmed. For example, "a\r\nb "
    /// becomes "a  b".
    /// </summary>
    private static string Pulisci(string t) => (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>Rinfresca il riepilogo dei contatori e il blocco della Conferma finche restano dei dubbi.</summary>
    private void Aggiornastatofnz()
    {
        // Conferma is enabled only when no doubts remain and at least one project has changes. For
        // example, 2 changed projects with 1 open doubt leave it disabled and grey.
        int dubbi = diff.DubbiAperti;
        int conc = diff.ProgettiConCambiamenti;
        lblContatori.Text = "Progetti da sincronizzare: " + conc + "   |   Dubbi da risolvere: " + dubbi;
        btnConferma.Enabled = dubbi == 0 && conc > 0;
        btnConferma.BackColor = btnConferma.Enabled ? Colori.Bottoneprimario : Colori.Bottoneneutro;
    }
}
