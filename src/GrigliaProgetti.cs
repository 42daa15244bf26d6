using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MemoryProposte;

/// <summary>
/// Griglia progetti densa: i progetti sono divisi in blocchi compatti
/// affiancati su due colonne, dentro un'area scorrevole. Le spunte dicono
/// quali progetti leggere per l'analisi cross-progetto. Il menu contestuale
/// segnala al main form le richieste di esclusione o di multi-progetto.
/// </summary>
internal sealed class GrigliaProgetti : UserControl, IMessageFilter
{
    private readonly Panel areaScorri = new();
    private readonly TableLayoutPanel griglia = new();
    private readonly ContextMenuStrip menu = new();
    private List<VoceGriglia> voci = new();
    private readonly List<ListView> blocchi = new();

    // Ordinamento: quale colonna e' attiva e se e' ascendente.
    private int colonnaOrdine = 2; // 0=Nome, 1=Percorso, 2=Punti
    private bool ascendente;
    private bool giaCliccato;

    public event Action<ProgettoLocale>? RichiestaEscludiCartella;
    public event Action<ProgettoLocale>? RichiestaMultiProgetto;

    private readonly int altezzaIntest = 34;
    private readonly int altezzariga = 24;       // densa: ~24px per riga
    private readonly int margineinterno = 20;

    // Image list usata solo per controllare l'altezza delle righe:
    // ListView non ha una proprieta' pubblica per l'altezza riga, il trucco
    // standard e' assegnare una SmallImageList vuota della dimensione voluta.
    private readonly ImageList altezzarighe = new()
    {
        ImageSize = new Size(1, 20),
        ColorDepth = ColorDepth.Depth32Bit
    };

    private int ultimoRighe = -1;
    private readonly Font fontIntestazione = new Font("Segoe UI", 8.5f, FontStyle.Bold);

    public GrigliaProgetti()
    {
        Dock = DockStyle.Fill;
        BackColor = Colori.Areascura;
        CostruiscifnzInterno();
    }

    private void CostruiscifnzInterno()
    {
        // L'area esterna scorre verticalmente; la griglia al suo interno si
        // dimensiona da sola in base ai blocchi che contiene.
        areaScorri.Dock = DockStyle.Fill;
        areaScorri.AutoScroll = true;
        areaScorri.BackColor = Colori.Areascura;
        griglia.Dock = DockStyle.Top;
        griglia.AutoSize = true;
        griglia.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        griglia.ColumnCount = 2;
        griglia.ColumnStyles.Clear();
        griglia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        griglia.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        griglia.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
        griglia.BackColor = Colori.Areascura;
        griglia.Padding = new Padding(6);
        areaScorri.Controls.Add(griglia);

        // Menu contestuale (destro del mouse) sul blocco progetto, vedi sotto.
        menu.Items.Add("Escludi cartella", null, (_, _) =>
        {
            var p = TrovaSelezionatofnz()?.Progetto;
            if (p != null) RichiestaEscludiCartella?.Invoke(p);
        });
        menu.Items.Add("Segna multi-progetto", null, (_, _) =>
        {
            var p = TrovaSelezionatofnz()?.Progetto;
            if (p != null) RichiestaMultiProgetto?.Invoke(p);
        });
        TemaFinestra.Applicamenuscurofnz(menu);

        Controls.Add(areaScorri);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The filter is application-wide, so it is added only while the handle exists and removed
        // in OnHandleDestroyed to stop wheel handling after the control goes away.
        Application.AddMessageFilter(this);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Application.RemoveMessageFilter(this);
        base.OnHandleDestroyed(e);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        int r = CalcolaRighefnz();
        // The grid is rebuilt only when the row count per block actually changes, not on every
        // pixel of a resize.
        if (r > 0 && r != ultimoRighe)
        {
            ultimoRighe = r;
            RicostruiscifnzGriglia();
        }
    }

    // Quante righe di progetto entrano nello spazio disponibile, tenendo conto
    // dello spazio occupato da intestazioni e margini. Non si basa su un
    // numero fisso: e' dedotto dall'altezza effettiva della griglia.
    private int CalcolaRighefnz()
    {
        int altezza = ClientSize.Height;
        if (altezza <= 0) altezza = areaScorri.ClientSize.Height;
        if (altezza <= 0) return 0;
        // Example: a height of 500 leaves 500 - 20 - 34 = 446 pixels, which at 24 per row gives 18
        // rows per block.
        int disponibile = (altezza - margineinterno - altezzaIntest);
        int righe = disponibile / altezzariga;
        // At least one row is returned even when the header and margin use all the space, so
        // blocks never get a size of zero.
        return Math.Max(1, righe);
    }

    // I ListView non hanno barra di scorrimento propria, quindi la rotella
    // sopra di loro non farebbe scorrere nulla. Il filtro intercetta
    // WM_MOUSEWHEEL quando il cursore e' sull'area, scorre manualmente la
    // griglia e mangia il messaggio.
    public bool PreFilterMessage(ref Message m)
    {
        // Returning false lets every other message reach its control unchanged; only a wheel turn
        // over the visible area is consumed.
        if (m.Msg != 0x020A) return false; // WM_MOUSEWHEEL
        if (!areaScorri.IsHandleCreated || !Visible) return false;
        if (!areaScorri.RectangleToScreen(areaScorri.ClientRectangle).Contains(Cursor.Position)) return false;

        // The high word of WParam is the signed wheel delta; casting to short keeps a downward
        // turn negative, so -120 scrolls down by 120 pixels.
        int delta = unchecked((short)((m.WParam.ToInt64() >> 16) & 0xFFFF));
        var posizione = areaScorri.AutoScrollPosition;
        // AutoScrollPosition reads back negative offsets but is set with positive ones, so the
        // read values are negated before subtracting the delta.
        areaScorri.AutoScrollPosition = new Point(-posizione.X, -posizione.Y - delta);
        return true;
    }

    public void Popola(List<VoceGriglia> nuove)
    {
        // A null list is treated as empty, so later enumeration of voci never fails.
        voci = nuove ?? new List<VoceGriglia>();
        int r = CalcolaRighefnz();
        if (r > 0) ultimoRighe = r;
        RicostruiscifnzGriglia();
    }

    // Progetti spuntati per l'analisi cross-progetto.
    public IEnumerable<ProgettoLocale> ProgettiSpuntati()
    {
        // Entries without a project are skipped even when they are ticked.
        foreach (var v in voci)
            if (v.Spuntato) if (v.Progetto != null) yield return v.Progetto;
    }

    // Progetto della voce ora selezionata (il primo). Null se nulla e' selezionato.
    public ProgettoLocale? Selezionato => TrovaSelezionatofnz()?.Progetto;

    // Trova la VoceGriglia della riga selezionata nella prima lista che ha una
    // selezione.
    private VoceGriglia? TrovaSelezionatofnz()
    {
        // Each block keeps its own selection, so the list the context menu was opened on is searched
        // alone; otherwise blocks are searched in layout order and the earliest wins.
        foreach (var lv in menu.SourceControl is ListView sorgente ? new List<ListView> { sorgente } : blocchi)
        {
            if (lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag is VoceGriglia v)
                return v;
        }
        return null;
    }

    // Cambia ordinamento: stessa colonna rigira senso, colonna diversa riparte
    // (testo asc di default, numerici desc di default).
    private void CambiaOrdinefnz(int colonna)
    {
        // giaCliccato makes the first click on the default Punti column restart with descending
        // order instead of flipping it.
        if (giaCliccato && colonnaOrdine == colonna)
            ascendente = !ascendente;
        else
        {
            colonnaOrdine = colonna;
            // Text columns start ascending; Punti starts descending so the highest scores come
            // first.
            ascendente = colonna != 2; // Punti: i piu' alti prima
        }
        giaCliccato = true;
        // The rebuild also recreates the header labels, which is how the arrow and highlight move
        // to the new column.
        RicostruiscifnzGriglia();
    }

    // Costruisce la griglia: blocchi compatti in due colonne affiancate.
    // Le celle interne sono ListView.
    private void RicostruiscifnzGriglia()
    {
        // The last measured row count is preferred; the fallback of 10 applies only if no usable
        // count exists.
        int righeMax = ultimoRighe > 0 ? ultimoRighe : CalcolaRighefnz();
        if (righeMax < 1) righeMax = 10;

        // Sospende il layout della griglia per tutta la costruzione.
        griglia.SuspendLayout();
        // The old blocks are disposed, so each rebuild frees their window handles.
        var scartati = griglia.Controls.Cast<Control>().ToList();
        griglia.Controls.Clear();
        scartati.ForEach(c => c.Dispose());
        griglia.RowStyles.Clear();
        griglia.RowCount = 0;
        blocchi.Clear();

        // I progetti fissi vanno in testa, prima di tutti gli altri.
        var fissi = voci.Where(v => v.Fisso).ToList();

        // Ordina SOLO i non-fissi, in base al criterio scelto, asc o desc.
        var nonFissi = voci.Where(v => !v.Fisso);
        IOrderedEnumerable<VoceGriglia> ordine = colonnaOrdine switch
        {
            0 => nonFissi.OrderBy(v => v.Nome, StringComparer.OrdinalIgnoreCase),
            1 => nonFissi.OrderBy(v => v.Percorso, StringComparer.OrdinalIgnoreCase),
            _ => nonFissi.OrderBy(v => v.Punti).ThenBy(v => v.Nome, StringComparer.OrdinalIgnoreCase)
        };
        var ordinati = ordine.ToList();
        // Descending order reverses the whole ascending list, so for Punti a tie on points puts
        // names in reverse alphabetical order.
        if (!ascendente) ordinati.Reverse();

        var tutto = new List<VoceGriglia>();
        // Pinned entries go first in their original order and are never sorted or reversed.
        tutto.AddRange(fissi);
        tutto.AddRange(ordinati);

        // Divide in blocchi da righeMax voci ciascuno.
        var righe = new List<List<VoceGriglia>>();
        for (int i = 0; i < tutto.Count; i += righeMax)
            righe.Add(tutto.GetRange(i, Math.Min(righeMax, tutto.Count - i)));
        // An empty list still produces one empty block, so the headers stay visible and can be
        // clicked.
        if (righe.Count == 0) righe.Add(new List<VoceGriglia>());

        // Two blocks share each table row: 5 blocks need (5 + 1) / 2 = 3 rows.
        int righeRighe = (righe.Count + 1) / 2;

        // Due blocchi per riga della tabella.
        griglia.RowCount = Math.Max(1, righeRighe);

        // Costruisce tutti i blocchi e calcola l'altezza di ogni riga della
        // tabella prima di aggiungerli.
        var blocchiCostruiti = new List<(Panel pannello, ListView lv)>();
        var altezzaRiga = new int[Math.Max(1, griglia.RowCount)];
        for (int i = 0; i < righe.Count; i++)
        {
            var (pannello, lv) = CostruiscifnzBlocco(righe[i]);
            blocchiCostruiti.Add((pannello, lv));
            blocchi.Add(lv);
            // Each table row takes the height of its taller block, since the two side-by-side
            // blocks can hold different counts.
            altezzaRiga[i / 2] = Math.Max(altezzaRiga[i / 2], pannello.Height);
        }

        for (int r = 0; r < griglia.RowCount; r++)
            griglia.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(60, altezzaRiga[r]) + 4));

        for (int i = 0; i < blocchiCostruiti.Count; i++)
            griglia.Controls.Add(blocchiCostruiti[i].pannello, i % 2, i / 2);

        griglia.ResumeLayout();
    }

    private (Panel pannello, ListView lv) CostruiscifnzBlocco(List<VoceGriglia> gruppo)
    {
        var pannello = new Panel { Dock = DockStyle.Top, Margin = new Padding(4), BackColor = Colori.Areascura };

        var intestazione = new Panel
        {
            Dock = DockStyle.Top,
            Height = altezzaIntest,
            BackColor = Colori.Titlebar
        };
        // Intestazioni singole, allineate come le colonne della griglia.
        // Ogni label + click chiama CambiaOrdinefnz() per aggiornare la griglia.
        var h0 = IntestazionefnzLabel("Progetto", 0, ContentAlignment.MiddleLeft);
        var h1 = IntestazionefnzLabel("Percorso", 1, ContentAlignment.MiddleLeft);
        var h2 = IntestazionefnzLabel("Punti / Righe", 2, ContentAlignment.MiddleRight);
        intestazione.Controls.AddRange(new Control[] { h0, h1, h2 });

        var lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = true,
            ShowItemToolTips = true,
            HeaderStyle = ColumnHeaderStyle.None,
            // Nessuna barra di scorrimento interna: le righe sono tutte visibili.
            Scrollable = false,
            BackColor = Colori.Areascura,
            ForeColor = Colori.Testolabel,
            ContextMenuStrip = menu
        };
        // DoubleBuffered is protected on ListView, so it is set through reflection; if the
        // property is not found, the list simply stays unbuffered.
        typeof(ListView).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(lv, true);
        // The shared image list is 20 pixels high, which sets the row height in every block.
        lv.SmallImageList = altezzarighe;
        lv.Columns.Add("Progetto", 200);
        lv.Columns.Add("Percorso", 240);
        lv.Columns.Add("Punti / Righe", 90, HorizontalAlignment.Right);

        foreach (var voce in gruppo)
        {
            var it = new ListViewItem(voce.Nome) { Tag = voce };
            it.SubItems.Add(voce.Percorso);
            // Pinned entries show "-" and no tooltip because they have no points or lines.
            it.SubItems.Add(voce.Fisso ? "-" : $"{voce.Punti} / {voce.Righe}");
            if (!voce.Fisso && !string.IsNullOrWhiteSpace(voce.PercorsoCompleto))
                it.ToolTipText = voce.PercorsoCompleto;
            if (voce.Fisso)
                it.ForeColor = Colori.Nota;
            it.Checked = voce.Spuntato;
            lv.Items.Add(it);
        }

        lv.ItemChecked += (_, e) =>
        {
            // Checking an item writes straight back to its entry, so ProgettiSpuntati reflects
            // ticks without a rebuild.
            if (e.Item.Tag is VoceGriglia v) v.Spuntato = e.Item.Checked;
        };

        pannello.Controls.Add(lv);
        pannello.Controls.Add(intestazione);

        void aggiornafnz()
        {
            int w = lv.ClientSize.Width;
            int col2 = 110; // Punti / Righe, allineata a destra
            // Example: with a width of 500, name gets max(80, 390 * 0.42) = 163 and path gets 500
            // - 110 - 163 - 2 = 225.
            int col0 = Math.Max(80, (int)((w - col2) * 0.42));
            int col1 = Math.Max(60, w - col2 - col0 - 2);
            lv.Columns[0].Width = col0;
            lv.Columns[1].Width = col1;
            lv.Columns[2].Width = col2;

            // The header labels follow the computed column widths; the name label starts at 20 to
            // clear the checkbox column.
            h0.SetBounds(20, 2, Math.Max(30, col0 - 20), altezzaIntest - 4);
            h1.SetBounds(col0 + 2, 2, Math.Max(30, col1 - 2), altezzaIntest - 4);
            h2.SetBounds(col0 + col1 + 2, 2, Math.Max(30, col2 - 4), altezzaIntest - 4);
        }

        lv.Resize += (_, _) => aggiornafnz();

        // The height allows for at least one row so an empty block still shows its header; the
        // extra 6 pixels are border space.
        pannello.Height = altezzaIntest + Math.Max(1, gruppo.Count) * altezzariga + 6;
        aggiornafnz();

        return (pannello, lv);
    }

    // Intestazione cliccabile per ordinare: sfondo scuro, testo con freccia
    // ^/v se e' la colonna attiva. Click cambia ordine e ricostruisce la griglia.
    private Label IntestazionefnzLabel(string testoBase, int colonna, ContentAlignment allineamento)
    {
        bool attivo = colonnaOrdine == colonna;
        string freccia = attivo ? (ascendente ? "  ^" : "  v") : "";
        var l = new Label
        {
            Text = testoBase + freccia,
            AutoSize = false,
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent
        };
        l.ForeColor = attivo ? Colori.Accentoinfo : Colori.Testolabel;
        l.Font = fontIntestazione;
        l.TextAlign = allineamento;
        l.Click += (_, _) => CambiaOrdinefnz(colonna);
        return l;
    }

    // Voce: un progetto con punti/righe calcolate su di lui e stato di spunta.
    // "Fisso": voce posta in testa alla griglia, senza punti/righe.
    internal sealed class VoceGriglia
    {
        public ProgettoLocale? Progetto { get; set; }
        public string Nome { get; set; } = "";
        public string Percorso { get; set; } = "";
        public string PercorsoCompleto { get; set; } = "";
        public int Punti { get; set; }
        public int Righe { get; set; }
        public bool Fisso { get; set; }
        public bool Spuntato { get; set; }
    }
}
