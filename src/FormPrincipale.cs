/*
 * Keeps a catalogue of local project folders in a grid and reconciles each folder's entries file
 * with a remote Memory service. At Load it starts a discovery responder, opens settings if no root
 * folder is set, scans the projects, warns about an interrupted sync, and then connects.
 * Connecting tries the saved address and discovery in a caller-chosen order, then probes the local
 * /24 subnets in parallel. A working address goes into memoryIpPorta and the configuration. Sync
 * computes a diff, shows a preview, snapshots Memory and marks the start, then writes both sides
 * and stores the result as the per-project baseline in cfg.BaseVoci. The progetti list and cfg are
 * shared by every handler, and most actions rescan and rebuild the grid afterwards.
 */
using System.Diagnostics;

namespace MemoryProposte;

/// <summary>Form principale: intestazione, barra connessione, griglia progetti, comandi.</summary>
sealed class FormPrincipale : Form
{
    /// <summary>
    /// Opened with the shell by ApriUrlfnz when the logo is clicked.
    /// </summary>
    private const string UrlSito = "https://dorlafen.it";
    /// <summary>
    /// Loaded once in the constructor and shared by every handler; it is saved after changes to the
    /// connection address, exclusions, multi-project folders, baseline entries and sync timestamp.
    /// </summary>
    private readonly Configurazione cfg;
    /// <summary>
    /// Stays null until the Load handler runs; ConnettifnzAsync uses the static TrovaMemoryAsync
    /// while it is null, and FormClosing disposes it if it was created.
    /// </summary>
    private Discovery? discovery;

    private readonly Label lblSemaforo = new();
    private readonly Label lblStato = new();
    private readonly GrigliaProgetti griglia = new();
    private readonly TextBox txtCerca = new();
    private readonly Label lblConteggio = new();
    private readonly Button btnSincronizza = new();

    /// <summary>
    /// Result of the last ScansioneProgetti.Esegui call; it is replaced whole after every rescan,
    /// never edited in place. Both the grid rows and the sync loop read it.
    /// </summary>
    private List<ProgettoLocale> progetti = new();
    /// <summary>
    /// Text of the search box, applied by PopolaListafnz as a case-insensitive substring filter on
    /// project names.
    /// </summary>
    private string filtroLista = "";
    /// <summary>
    /// An empty string means offline. It is set only after a candidate passes ConnessofnzAsync or
    /// the subnet probe. Sync and the Memory reset refuse to run while it is empty.
    /// </summary>
    private string memoryIpPorta = "";

    public FormPrincipale()
    {
        // Configuration is loaded before anything else because the window title, the Load handler
        // and all button handlers depend on it.
        cfg = Configurazione.Carica();
        Text = "MemoryProposte " + VersioneApp.Numero();
        Size = new Size(1200, 600);
        MinimumSize = new Size(1100, 440);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Colori.Sfondoprincipale;
        ForeColor = Colori.Testolabel;
        Font = new Font("Segoe UI", 9);
        TemaFinestra.Applicaiconafnz(this);
        CostruisciInterfacciafnz();
        // Startup work is deferred to Load so the window exists before the first-run dialog or any
        // message box is shown over it.
        Load += async (_, _) => await AllAvviofnzAsync();
        // The null-conditional covers a close that happens before Load has created the discovery
        // object.
        FormClosing += (_, _) => discovery?.Dispose();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A handle recreated later goes through OnHandleCreated again, so the dark title bar is
        // reapplied there as well as on first show.
        TemaFinestra.Applicabarrascurafnz(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        TemaFinestra.Applicabarrascurafnz(this);
    }

    /// <summary>
    /// Only builds and wires the controls. No scan or network call happens here; the data arrives
    /// from the Load handler.
    /// </summary>
    private void CostruisciInterfacciafnz()
    {
        /* Intestazione */
        // The top panels take the form's width before their right-anchored children are added,
        // since net48 fixes each anchor distance against the parent's size at that moment.
        var header = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 84, BackColor = Colori.Titlebar };
        var logo = new PictureBox
        {
            Left = 12,
            Top = 6,
            Width = 278,
            Height = 72,
            SizeMode = PictureBoxSizeMode.Zoom,
            Cursor = Cursors.Hand
        };
        // The logo is looked up in a media folder beside the executable. A missing or unreadable
        // image leaves the picture box empty, because the error is swallowed.
        string percorsoLogo = Path.Combine(AppContext.BaseDirectory, "media", "DorlaFen.png");
        try
        {
            if (File.Exists(percorsoLogo)) logo.Image = Image.FromFile(percorsoLogo);
        }
        catch { }
        logo.Click += (_, _) => ApriUrlfnz(UrlSito);
        var lblTitolo = new Label
        {
            Text = "MemoryProposte",
            Left = 302,
            Top = 28,
            Width = 500,
            Height = 28,
            Font = new Font("Consolas", 16, FontStyle.Bold),
            ForeColor = Colori.Accentoinfo
        };
        var btnHelp = new Button
        {
            Text = "?",
            Width = 36,
            Height = 36,
            Top = 24,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 12, FontStyle.Bold)
        };
        // Placed 48 px from the right edge of the current client width. Together with the right
        // anchor, it keeps that distance when the window is resized.
        btnHelp.Left = base.ClientSize.Width - 48;
        btnHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnHelp.BackColor = Colori.Bottoneneutro;
        btnHelp.ForeColor = Colori.Accentoinfo;
        btnHelp.FlatAppearance.BorderSize = 0;
        btnHelp.Click += (_, _) => Messaggio.Info(this,
            "Companion di DorlaFenMemory. Cataloga i progetti sul PC e sincronizza i file proposte.txt con Memory via rete locale/VPN. " +
            "Non mostra il contenuto dei proposte: la lettura e modifica si fanno in Memory.", "Aiuto");
        header.Controls.AddRange(new Control[] { logo, lblTitolo, btnHelp });

        /* Barra di connessione */
        var connPanel = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Colori.Sfondoprincipale };
        // Starts red to match the "Non connesso" text; ImpostaSemaforofnz changes both together
        // later.
        lblSemaforo.Text = "●";
        lblSemaforo.ForeColor = Colori.Errore;
        lblSemaforo.SetBounds(12, 8, 20, 20);
        lblSemaforo.Font = new Font("Segoe UI", 12);
        var btnCerca = BottonefnzNeutro("Cerca Memory", 38, 3, 118);
        // A manual search passes true, so discovery runs before the saved address and a help box
        // appears if nothing is found.
        btnCerca.Click += async (_, _) => await ConnettifnzAsync(true);
        lblStato.Text = "Non connesso";
        lblStato.AutoSize = true;
        lblStato.Location = new Point(164, 9);
        lblStato.ForeColor = Colori.Testolabel;
        connPanel.Controls.AddRange(new Control[] { lblSemaforo, btnCerca, lblStato });

        /* Griglia progetti */
        griglia.RichiestaEscludiCartella += p => EscludiSelezionatofnz(p);
        griglia.RichiestaMultiProgetto += p => MultiProgettoSelezionatofnz(p);

        /* Barra inferiore pulsanti */
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Colori.Sfondoprincipale };
        var btnAggiorna = BottonefnzNeutro("Aggiorna elenco", 12, 8, 118);
        // Rescans the folders and rebuilds the grid without contacting Memory.
        btnAggiorna.Click += (_, _) =>
        {
            progetti = ScansioneProgetti.Esegui(cfg);
            PopolaListafnz();
        };
        btnSincronizza.Text = "Sincronizza";
        btnSincronizza.SetBounds(136, 8, 118, 28);
        btnSincronizza.FlatStyle = FlatStyle.Flat;
        btnSincronizza.BackColor = Colori.Bottoneprimario;
        btnSincronizza.ForeColor = Color.White;
        btnSincronizza.FlatAppearance.BorderSize = 0;
        // Called without arguments, so automatico is false and every informational box is shown.
        btnSincronizza.Click += async (_, _) => await SincronizzafnzAsync();
        var btnBackup = BottonefnzNeutro("Backup proposte", 260, 8, 128);
        btnBackup.Click += (_, _) => BackupProposteFnz();
        var btnRipristina = BottonefnzNeutro("Ripristina proposte", 394, 8, 138);
        btnRipristina.Click += (_, _) => RipristinaProposteFnz();
        var btnEscludi = BottonefnzNeutro("Escludi selezionati", 538, 8, 150);
        btnEscludi.Click += (_, _) => EscludiFlaggatifnz();
        var btnImpost = BottonefnzNeutro("Impostazioni", 694, 8, 118);
        btnImpost.Click += async (_, _) => await ApriImpostazionifnzAsync();
        var btnEsci = BottonefnzNeutro("Esci", 816, 8, 90);
        btnEsci.Click += (_, _) => Close();
        bottom.Controls.AddRange(new Control[] { btnAggiorna, btnSincronizza, btnBackup, btnRipristina, btnEscludi, btnImpost, btnEsci });

        // Docked footer text that includes the version from VersioneApp.
        var labelDevSync = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 20,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Analyst: DorlaFen | Dev: Claude AI | v" + VersioneApp.Numero() + " | CC BY 4.0 - dorlafen.it",
            ForeColor = Colori.Nota,
            BackColor = Colori.Areascura,
            Font = new Font("Segoe UI", 8F)
        };

        /* Barra azzeramento (distruttiva, separata e in basso) */
        var zeroPanel = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Colori.Areascura };
        var lblZero = new Label
        {
            Text = "Azzeramento totale (irreversibile):",
            AutoSize = true,
            ForeColor = Colori.Warning,
            Left = 12,
            Top = 12,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        // Both red buttons are created at Left 0 and positioned only after the label is added,
        // because the label's PreferredWidth is used to place them.
        var btnZeroMemory = BottonefnzRosso("Azzera TUTTO su Memory", 0, 6, 200);
        btnZeroMemory.Click += async (_, _) => await AzzeraMemoryfnzAsync();
        var btnZeroPc = BottonefnzRosso("Azzera TUTTO sul PC", 0, 6, 180);
        btnZeroPc.Click += (_, _) => AzzeraPcfnz();
        zeroPanel.Controls.AddRange(new Control[] { lblZero, btnZeroMemory, btnZeroPc });
        const int zeroGap = 12;
        const int zeroPad = 8;
        // The PC button goes first, 12 px after the label's measured width, and the Memory button
        // 8 px to its right. For a label at Left 12 with preferred width 230, the PC button spans
        // 254–434 and the Memory button starts at 442.
        btnZeroPc.Left = lblZero.Left + lblZero.PreferredWidth + zeroGap;
        btnZeroMemory.Left = btnZeroPc.Right + zeroPad;

        /* Barra cerca */
        var srchPanel = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 34, BackColor = Colori.Sfondoprincipale };
        txtCerca.SetBounds(12, 5, 320, 24);
        txtCerca.BackColor = Colori.Sfondoinput;
        txtCerca.ForeColor = Colori.Testoinput;
        txtCerca.BorderStyle = BorderStyle.FixedSingle;
        txtCerca.PlaceholderText = "Cerca progetto...";
        // Every keystroke rebuilds the whole grid, which calls ContaPuntiRighefnz again for each
        // matching project.
        txtCerca.TextChanged += (_, _) =>
        {
            filtroLista = txtCerca.Text;
            PopolaListafnz();
        };
        lblConteggio.AutoSize = false;
        lblConteggio.TextAlign = ContentAlignment.MiddleRight;
        lblConteggio.SetBounds(344, 5, 260, 24);
        // Kept at the right side of the search bar; the bar was given the form's width before this
        // label was added.
        lblConteggio.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblConteggio.ForeColor = Colori.Accentoinfo;
        lblConteggio.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        srchPanel.Controls.AddRange(new Control[] { txtCerca, lblConteggio });

        /* Controls.Add in ordine inverso rispetto al docking desiderato. */
        Controls.Add(griglia);
        Controls.Add(bottom);
        Controls.Add(zeroPanel);
        Controls.Add(labelDevSync);
        Controls.Add(srchPanel);
        Controls.Add(connPanel);
        Controls.Add(header);
    }

    /* ==================== Logica ==================== */

    private async Task AllAvviofnzAsync()
    {
        // The responder uses the configured HTTP port and starts before any dialog; the same
        // instance later serves searches in ConnettifnzAsync.
        discovery = new Discovery(cfg.CompanionPortaHttp);
        discovery.AvviaResponder();
        // First run: when settings are confirmed, ApriImpostazionifnzAsync already rescans,
        // reconnects and may sync automatically, and the scan below runs again anyway.
        if (string.IsNullOrWhiteSpace(cfg.CartellaPrincipale))
        {
            Messaggio.Info(this, "Seleziona la cartella principale dei progetti in Impostazioni.", "Prima configurazione");
            await ApriImpostazionifnzAsync();
        }
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();

        /* Sync interrotta in passato? */
        string sospesa = BackupProposte.DataSyncInterrottaFnz();
        if (!string.IsNullOrEmpty(sospesa))
        {
            Messaggio.Avviso(this,
                "L'ultima sincronizzazione si e' interrotta il " + sospesa + ".\nRilancia la sincronizzazione per completarla.",
                "Sincronizzazione interrotta");
            // Clearing the mark right after the warning shows the warning only once, even if the
            // user never reruns the sync.
            BackupProposte.MarcaSyncFineFnz();
        }

        // Not forced: the saved address is tried first, and failure shows no "not found" box at
        // startup.
        await ConnettifnzAsync(false);
    }

    /// <summary>
    /// Rows are the fixed "Tutti / Generale" entry first, then the scanned projects that match the
    /// filter. The counter below always counts all projects, not only the visible rows.
    /// </summary>
    private void PopolaListafnz()
    {
        string filtro = (filtroLista ?? "").Trim();
        var righe = new List<GrigliaProgetti.VoceGriglia>();
        /* Voci fisse, sempre su Memory, non editabili */
        foreach (var fisso in new[] { "Tutti / Generale" })
        {
            // The fixed row is hidden when a non-empty filter does not occur in its label text.
            if (filtro.Length > 0 && fisso.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) < 0) continue;
            righe.Add(new GrigliaProgetti.VoceGriglia
            {
                Fisso = true,
                Nome = fisso + "  (fissa)",
                Percorso = "(gestita su Memory)"
            });
        }
        /* Progetti scansionati */
        foreach (var p in progetti.Where(p => filtro.Length == 0 || p.Nome.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            // Entry counts are taken from each project's file on disk every time the list is
            // rebuilt.
            var (punti, righeTot) = SincronizzaProposte.ContaPuntiRighefnz(p.Percorso);
            righe.Add(new GrigliaProgetti.VoceGriglia
            {
                Progetto = p,
                Nome = p.Nome + (p.Multiprogetto ? "  [multi]" : ""),
                Percorso = PercorsoRelativofnz(p.Percorso),
                PercorsoCompleto = p.Percorso,
                Punti = punti,
                Righe = righeTot
            });
        }
        griglia.Popola(righe);
        int attivi = progetti.Count(p => !p.Escluso);
        int esclusi = progetti.Count(p => p.Escluso);
        lblConteggio.Text = "Progetti: " + attivi + (esclusi > 0 ? "   (esclusi: " + esclusi + ")" : "");
    }

    /// <summary>
    /// Returns the path relative to the root folder when that gives a useful result. For root
    /// C:\Prog, C:\Prog\A\B becomes "A\B", while the root itself yields "." and falls back to the
    /// folder name. A path outside the root gives a "..\" path, which is shown as it is.
    /// </summary>
    private string PercorsoRelativofnz(string percorso)
    {
        /* Percorso relativo alla principale, altrimenti il nome della cartella */
        try
        {
            if (!string.IsNullOrWhiteSpace(cfg.CartellaPrincipale))
            {
                string rel = Path.GetRelativePath(cfg.CartellaPrincipale, percorso);
                if (!string.IsNullOrEmpty(rel) && rel != ".") return rel;
            }
        }
        catch { }
        // Trailing separators are trimmed first so GetFileName does not return an empty string.
        return Path.GetFileName(percorso.TrimEnd(Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Tries up to two candidates, then a subnet probe. On failure it clears memoryIpPorta but
    /// leaves cfg.MemoryIpPorta unchanged, so the next start tries the same saved address again.
    /// </summary>
    private async Task ConnettifnzAsync(bool forzaDiscovery)
    {
        ImpostaSemaforofnz(Colori.Warning, "Ricerca Memory...");
        /* Ultimo IP e discovery; con ricerca forzata si parte dalla discovery */
        for (int pass = 0; pass < 2; pass++)
        {
            // When forzaDiscovery is false, pass 0 uses the saved address and pass 1 uses
            // discovery; when true, the order is reversed. An empty saved address yields null and
            // that pass is skipped.
            string? candidato = (pass == 0 ? forzaDiscovery : !forzaDiscovery)
                ? (discovery != null
                    ? await discovery.CercafnzMemoriaAsync(cfg.TimeoutDiscoverySec)
                    : await Discovery.TrovaMemoryAsync(cfg.TimeoutDiscoverySec))
                : (string.IsNullOrWhiteSpace(cfg.MemoryIpPorta) ? null : cfg.MemoryIpPorta);
            if (!string.IsNullOrWhiteSpace(candidato))
            {
                // Every candidate, wherever it came from, must pass ConnessofnzAsync with the
                // configured password before it is accepted. The client is disposed after the
                // check.
                using var c = new ClientMemory(candidato!, cfg.PasswordMemoryfnz());
                if (await c.ConnessofnzAsync())
                {
                    memoryIpPorta = candidato!;
                    cfg.MemoryIpPorta = candidato;
                    cfg.Salva();
                    ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + candidato + ")");
                    return;
                }
            }
        }
        /* Ultima risorsa: sondaggio diretto di tutte le subnet locali. */
        ImpostaSemaforofnz(Colori.Warning, "Ricerca Memory nella rete...");
        // Reached only when both passes fail. The probe uses the port from the saved address, or
        // 6789.
        string? daSottorete = await ScansionaSottoretefnzAsync();
        if (!string.IsNullOrWhiteSpace(daSottorete))
        {
            memoryIpPorta = daSottorete;
            cfg.MemoryIpPorta = daSottorete;
            cfg.Salva();
            ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + daSottorete + ")");
            return;
        }
        memoryIpPorta = "";
        ImpostaSemaforofnz(Colori.Errore, "Non connesso (modalita' offline)");
        // The troubleshooting box appears only for a user-started search, so background reconnects
        // at startup or after settings stay silent.
        if (forzaDiscovery)
            Messaggio.Info(this,
                "Memory non trovato.\n\n" +
                "Verifica che su Memory sia attivo il server web (o l'ascoltatore) e la categoria \"Appunti Programmazione\".\n\n" +
                "Se Memory e' raggiungibile dal browser ma la RICERCA AUTOMATICA non lo trova, e' quasi sempre un antivirus/firewall di " +
                "TERZE PARTI (es. Kaspersky) che blocca la scoperta: aggiungi MemoryProposte alle applicazioni fidate del suo firewall " +
                "(non quello di Windows). In alternativa inserisci a mano l'indirizzo IP:porta di Memory in Impostazioni.",
                "Memory non trovato");
    }

    /// <summary>Sondaggio diretto dell'IP:porta di Memory su tutte le subnet locali attive
    /// (.1-.254, in parallelo con timeout breve), escluso questo PC.
    /// Gli unici pacchetti sono connessioni TCP/HTTP verso la porta di Memory.</summary>
    private async Task<string?> ScansionaSottoretefnzAsync()
    {
        // Port comes from the saved address spec, so the probe looks for Memory on the port it
        // last used.
        int porta = PortaMemoriafnz();
        var ipLocali = ElencaIndirizziSottoretefnz();
        if (ipLocali.Count == 0) return null;
        using var stop = new CancellationTokenSource();
        // Caps concurrent attempts at 64. With one interface, 253 hosts that never answer take
        // about four 300 ms waves, roughly 1.2 s.
        using var limite = new SemaphoreSlim(64);
        string? trovato = null;
        string psw = cfg.PasswordMemoryfnz();
        // ToList starts every lambda at once; each one waits on the semaphore, so only 64 are past
        // WaitAsync at a time.
        var tentativi = ipLocali.Select(async ip =>
        {
            await limite.WaitAsync();
            try
            {
                // Once a host has answered, the queued attempts return without opening a socket.
                if (stop.IsCancellationRequested) return;
                // A cheap 300 ms TCP check filters out closed hosts before the heavier HTTP client
                // is built.
                if (!await PortaApertafnz(ip, porta, 300)) return;
                string candidato = ip + ":" + porta;
                using var c = new ClientMemory(candidato, psw);
                if (await c.ConnessofnzAsync())
                {
                    // The matching address is stored and stop is cancelled, so remaining queued
                    // attempts end early.
                    trovato = candidato;
                    stop.Cancel();
                }
            }
            catch { }
            finally
            {
                limite.Release();
            }
        }).ToList();
        try { await Task.WhenAll(tentativi); } catch { }
        return trovato;
    }

    /// <summary>
    /// Reads the port after the last colon of the saved spec, with trailing slashes removed:
    /// "host:8080/" gives 8080. No colon, a non-number, or a value outside 1–65535 gives 6789.
    /// </summary>
    private int PortaMemoriafnz()
    {
        string spec = cfg.MemoryIpPorta ?? "";
        int colon = spec.LastIndexOf(':');
        if (colon >= 0 && int.TryParse(spec[(colon + 1)..].Trim().TrimEnd('/'), out int porta) &&
            porta > 0 && porta < 65536) return porta;
        return 6789;
    }

    /// <summary>
    /// Races the connect against a delay. If the delay wins, the result is false and the using
    /// block disposes the client with the connect still pending. Any exception also gives false.
    /// </summary>
    private static async Task<bool> PortaApertafnz(string ip, int porta, int timeoutMs)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            var connessione = tcp.ConnectAsync(ip, porta);
            var completato = await Task.WhenAny(connessione, Task.Delay(timeoutMs));
            return completato == connessione && tcp.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// For each IPv4 address on an interface that is up and not loopback, it lists hosts 1–254 of
    /// that address's first three bytes, whatever the real mask is. Interfaces sharing a prefix are
    /// merged through the set. An error while enumerating returns whatever was collected so far.
    /// </summary>
    private static List<string> ElencaIndirizziSottoretefnz()
    {
        var lista = new List<string>();
        var visti = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    byte[] b = unicast.Address.GetAddressBytes();
                    string prefisso = b[0] + "." + b[1] + "." + b[2] + ".";
                    for (int host = 1; host <= 254; host++)
                    {
                        // Skips only this interface's own last byte. A host byte of 20 leaves 253
                        // candidates.
                        if (host == b[3]) continue; /* questo PC */
                        string ip = prefisso + host;
                        if (visti.Add(ip)) lista.Add(ip);
                    }
                }
            }
        }
        catch { }
        return lista;
    }

    /// <summary>
    /// Called from async continuations and probe tasks. Off the UI thread it re-posts itself with
    /// BeginInvoke, which does not wait for the update.
    /// </summary>
    private void ImpostaSemaforofnz(Color colore, string testo)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ImpostaSemaforofnz(colore, testo)));
            return;
        }
        lblSemaforo.ForeColor = colore;
        lblStato.Text = testo;
    }

    /// <summary>
    /// With automatico true, the "not connected" and "already aligned" boxes are suppressed. The
    /// preview dialog and the final summary still appear.
    /// </summary>
    private async Task SincronizzafnzAsync(bool automatico = false)
    {
        if (string.IsNullOrWhiteSpace(memoryIpPorta))
        {
            if (!automatico) Messaggio.Avviso(this, "Nessuna connessione a Memory. Avvia 'Cerca Memory' prima di sincronizzare.", "Non connesso");
            return;
        }
        btnSincronizza.Enabled = false;
        try
        {
            // Both spellings of the fixed container name, compared case-insensitively, are treated
            // as fixed in the diff, the fallback and the baseline cleanup.
            var fissi = new HashSet<string>(new[] { "Tutti / Generale", "Tutti/Generale" }, StringComparer.OrdinalIgnoreCase);
            using var client = new ClientMemory(memoryIpPorta, cfg.PasswordMemoryfnz());
            ImpostaSemaforofnz(Colori.Warning, "Calcolo differenze...");
            // A null record is treated as an empty Memory, so every local project appears in the
            // diff as new.
            var record = await client.LeggiRecordfnzAsync() ?? new RecordAppunti();
            // The diff compares the local projects, Memory's record and the baseline lists from
            // the last sync.
            var diff = DiffSync.Calcolafnz(progetti, record, cfg.BaseVoci, fissi, cfg.CartellaPrincipale);
            // Even with nothing to change, the end of sync is sent to Memory and the timestamp is
            // saved.
            if (!diff.HaCambiamenti)
            {
                string tsVuoto = DateTime.Now.ToString("o");
                await client.FineSyncfnzAsync(tsVuoto);
                cfg.TimestampUltimaSync = tsVuoto;
                cfg.Salva();
                ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + memoryIpPorta + ")");
                if (!automatico) Messaggio.Info(this, "Nessuna differenza da sincronizzare: PC e Memory sono gia' allineati.", "Sincronizzazione");
                return;
            }
            // Cancelling the preview writes nothing and sets no start mark, so nothing needs to be
            // recovered.
            using (var anteprima = new AnteprimaSync(diff))
            {
                if (anteprima.ShowDialog(this) != DialogResult.OK)
                {
                    ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + memoryIpPorta + ")");
                    return;
                }
            }
            ImpostaSemaforofnz(Colori.Warning, "Sincronizzazione in corso...");

            /* --- Backup di sicurezza prima di scrivere --- */
            BackupProposte.SalvaSnapshotMemoryfnz(record);
            BackupProposte.MarcaSyncInizioFnz();

            int sincronizzati = 0, rimossi = 0, saltati = 0, falliti = 0;
            int totaleToltePc = 0, totaleMessePc = 0, totaleTolteMemory = 0, totaleMesseMemory = 0;

            foreach (var dp in diff.Progetti)
            {
                if (dp.Salta) { saltati++; continue; }

                // Entries placed in the fixed "Tutti / Generale" container on Memory are copied
                // into every non-excluded proposte.txt and then the container is removed from
                // Memory, unless a file could not be written: then it stays there for the next
                // sync. These are one-way broadcasts, not synced lists.
                if (dp.TipoSpeciale == "tutti")
                {
                    // Comparing the failure count before and after the broadcast shows whether any
                    // file failed. Only a fully successful broadcast removes the container from
                    // Memory.
                    int fallitiPrima = falliti;
                    /* Le voci di "Tutti / Generale" vanno su TUTTI i proposte.txt catalogati */
                    foreach (var p in progetti.Where(p => !p.Escluso))
                    {
                        var lin = SincronizzaProposte.LeggiVoci(p.Percorso);
                        // New entries are numbered after the highest existing one. A file holding
                        // 1) and 3) gets 4), 5) and so on.
                        int prox = DiffSync.MaxNumerofnz(lin) + 1;
                        var fin = new List<string>(lin);
                        bool mod = false;
                        // Entries already present in a file are skipped, so repeating the
                        // broadcast after a partial failure does not duplicate them.
                        foreach (var voce in dp.VociSpeciali)
                            if (!DiffSync.ContieneVocefnz(lin, voce))
                            {
                                fin.Add(prox++ + ") " + DiffSync.TestoSenzaNumerofnz(voce));
                                mod = true; totaleMessePc++;
                            }
                        if (mod && !SincronizzaProposte.ScriviVociSicurofnz(p.Percorso, fin)) falliti++;
                    }
                    if (falliti == fallitiPrima)
                    {
                        totaleTolteMemory += dp.VociSpeciali.Count;
                        await client.RimuoviProgettofnzAsync(dp.Nome);
                    }
                    // Counted as synced even when the container was kept for a retry.
                    sincronizzati++;
                    continue;
                }

                // The project exists only on Memory. It is removed there, and its baseline entry
                // is dropped whatever the removal returns.
                if (dp.SoloInMemory)
                {
                    /* Progetto non piu' su questo PC: rimosso da Memory, non riscritto */
                    var vociDaRimuovere = record.Progetti
                        .FirstOrDefault(x => string.Equals(x.Nome, dp.Nome, StringComparison.OrdinalIgnoreCase))
                        ?.Voci ?? new List<string>();
                    if (await client.RimuoviProgettofnzAsync(dp.Nome)) { rimossi++; totaleTolteMemory += vociDaRimuovere.Count; }
                    cfg.BaseVoci.Remove(dp.Nome);
                    continue;
                }

                // Matched by name, ignoring case. A diff entry with no local project is skipped
                // without counting.
                var locale = progetti.FirstOrDefault(x => string.Equals(x.Nome, dp.Nome, StringComparison.OrdinalIgnoreCase));
                if (locale == null) continue;
                var vociLocali = SincronizzaProposte.LeggiVoci(locale.Percorso);

                /* Voci finali del progetto; ciascun lato si confronta con le voci attuali
                   per scrivere il minimo indispensabile. */
                var finali = DiffSync.VociFinalifnz(dp, vociLocali);
                // Removed and added counts use list membership. Local [a, b] with final [b, c]
                // gives 1 removed and 1 added.
                int tolteLocale = vociLocali.Count(v => !finali.Contains(v));
                int messeLocale = finali.Count(v => !vociLocali.Contains(v));
                totaleToltePc += tolteLocale;
                totaleMessePc += messeLocale;

                /* File delle voci sul PC: eliminato se non restano voci, altrimenti scritto (sicuro) solo se davvero cambia */
                bool fileEsiste = File.Exists(SincronizzaProposte.PercorsoFile(locale.Percorso));
                // An empty result deletes an existing file and creates none. Otherwise the file is
                // rewritten only when content or order differs under ordinal comparison, so a pure
                // reorder also triggers a write.
                if (finali.Count == 0 && fileEsiste)
                {
                    SincronizzaProposte.EliminaFile(locale.Percorso);
                }
                else if (!finali.SequenceEqual(vociLocali, StringComparer.Ordinal))
                {
                    // After a failed local write the project is skipped entirely: Memory and the
                    // baseline stay as they were, so the next sync finds the same difference.
                    if (!SincronizzaProposte.ScriviVociSicurofnz(locale.Percorso, finali)) { falliti++; continue; }
                }

                var progMemory = record.Progetti
                    .FirstOrDefault(x => string.Equals(x.Nome, dp.Nome, StringComparison.OrdinalIgnoreCase));
                var vociMemoryAttuali = progMemory?.Voci ?? new List<string>();
                // Memory totals come from the record read at the start and are added before the
                // Memory calls run.
                totaleTolteMemory += vociMemoryAttuali.Count(v => !finali.Contains(v));
                totaleMesseMemory += finali.Count(v => !vociMemoryAttuali.Contains(v));

                bool fisso = fissi.Contains(dp.Nome);
                // First tries to replace the whole list in one call. A false result selects one of
                // the two rebuild paths below.
                if (!await client.SostituisciVocifnzAsync(dp.Nome, finali))
                {
                    /* Fallback: Sostituisci non disponibile -> riparo confrontando con Memory */
                    var setFin = new HashSet<string>(finali, StringComparer.Ordinal);
                    bool memoryHaDivergenze = vociMemoryAttuali.Any(v => !setFin.Contains(v));
                    // A non-fixed project that is missing on Memory, or that holds entries outside
                    // the final list, is removed and rebuilt, adding each entry at its index.
                    if (!fisso && (progMemory == null || memoryHaDivergenze))
                    {
                        if (progMemory != null) await client.RimuoviProgettofnzAsync(dp.Nome);
                        await client.AggiungiProgettofnzAsync(dp.Nome);
                        for (int i = 0; i < finali.Count; i++) await client.AggiungiVocefnzAsync(dp.Nome, finali[i], i);
                    }
                    else
                    {
                        // A fixed container is never removed. Only entries missing from Memory are
                        // added, at their final index, and extra entries already there remain.
                        if (progMemory == null) await client.AggiungiProgettofnzAsync(dp.Nome);
                        var setMemLocale = new HashSet<string>(vociMemoryAttuali, StringComparer.Ordinal);
                        for (int i = 0; i < finali.Count; i++)
                            if (!setMemLocale.Contains(finali[i])) await client.AggiungiVocefnzAsync(dp.Nome, finali[i], i);
                    }
                }
                // The final list becomes the baseline the next diff compares against.
                cfg.BaseVoci[dp.Nome] = new List<string>(finali);
                sincronizzati++;
            }

            /* Pulizia base: rimuove voci di progetti spariti dopo una sync */
            var nomiCatalogati = new HashSet<string>(progetti.Select(x => x.Nome), StringComparer.OrdinalIgnoreCase);
            // ToList copies the keys first because the dictionary is changed inside the loop.
            // Fixed names keep their baseline even when not catalogued.
            foreach (var k in cfg.BaseVoci.Keys.Where(k => !nomiCatalogati.Contains(k) && !fissi.Contains(k)).ToList())
                cfg.BaseVoci.Remove(k);

            // The round-trip "o" format, with local time and offset, is sent to Memory and stored
            // identically in the configuration.
            string ts = DateTime.Now.ToString("o");
            await client.FineSyncfnzAsync(ts);
            cfg.TimestampUltimaSync = ts;
            cfg.Salva();
            /* Sync conclusa in modo pulito: togli il segnale di interruzione */
            BackupProposte.MarcaSyncFineFnz();
            ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + memoryIpPorta + ")");
            // The rescan refreshes the entry counts shown in the grid after the writes.
            progetti = ScansioneProgetti.Esegui(cfg);
            PopolaListafnz();
            Messaggio.Info(this,
                "Sincronizzazione completata.\n" +
                "Tolte dal PC: " + totaleToltePc + "\n" +
                "Messe sul PC: " + totaleMessePc + "\n" +
                "Tolte da Memory: " + totaleTolteMemory + "\n" +
                "Messe su Memory: " + totaleMesseMemory +
                (falliti > 0 ? "\nScritture non riuscite (originale ripristinato): " + falliti : ""),
                "Sincronizzazione");
        }
        catch (Exception ex)
        {
            Messaggio.Errore(this, "Errore durante la sincronizzazione: " + ex.Message, "Errore");
        }
        finally
        {
            // Runs on every exit path, including preview cancellation and errors.
            btnSincronizza.Enabled = true;
        }
    }

    private void BackupProposteFnz()
    {
        // The returned count is the number of files the backup saved across the catalogued
        // projects.
        int n = BackupProposte.Backupfnz(progetti);
        Messaggio.Info(this, n + " file proposte.txt salvati nel backup. Ripristinabili con 'Ripristina proposte'.", "Backup proposte");
    }

    private void RipristinaProposteFnz()
    {
        // An empty date means no backup exists. Restore is offered only after confirmation,
        // because the current files are overwritten.
        string d = BackupProposte.DataUltimoBackupfnz();
        if (string.IsNullOrEmpty(d))
        {
            Messaggio.Info(this, "Nessun backup disponibile.", "Ripristina proposte");
            return;
        }
        if (!Messaggio.Conferma(this, "Ripristinare i proposte.txt dal backup del " + d + "?\nI file attuali verranno sovrascritti.", "Ripristina proposte")) return;
        int r = BackupProposte.Ripristinafnz();
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();
        // A negative count from Ripristinafnz is reported as "no backup found".
        Messaggio.Info(this, r < 0 ? "Nessun backup trovato." : r + " file proposte.txt ripristinati.", "Ripristina proposte");
    }

    private void EscludiSelezionatofnz(ProgettoLocale p)
    {
        // Exclusions are stored by full path without duplicates. The rescan applies them and
        // updates the excluded count.
        if (!cfg.CartelleEscluse.Contains(p.Percorso)) cfg.CartelleEscluse.Add(p.Percorso);
        cfg.Salva();
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();
    }

    /// <summary>
    /// Only newly excluded paths are counted. If every ticked project was already excluded, n stays
    /// 0, nothing is saved, and the hint about ticking appears.
    /// </summary>
    private void EscludiFlaggatifnz()
    {
        int n = 0;
        foreach (var p in griglia.ProgettiSpuntati())
        {
            if (!cfg.CartelleEscluse.Contains(p.Percorso))
            {
                cfg.CartelleEscluse.Add(p.Percorso);
                n++;
            }
        }
        if (n == 0)
        {
            Messaggio.Info(this, "Spunta prima i progetti da escludere (casella in alto a sinistra in ogni cella).", "Escludi selezionati");
            return;
        }
        cfg.Salva();
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();
        Messaggio.Info(this, n + " progetto/i esclusi dalla sincronizzazione. Si riabilitano da Impostazioni (doppio click su Cartelle escluse).", "Escludi selezionati");
    }

    private void MultiProgettoSelezionatofnz(ProgettoLocale p)
    {
        // Stored by full path without duplicates. The rescan makes the project show with the
        // [multi] marker.
        if (!cfg.CartelleMultiprogetto.Contains(p.Percorso)) cfg.CartelleMultiprogetto.Add(p.Percorso);
        cfg.Salva();
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();
    }

    /// <summary>
    /// Confirming the dialog rescans and reconnects without forced discovery. If a connection
    /// results, an automatic sync follows, which still shows the preview when there are
    /// differences.
    /// </summary>
    private async Task ApriImpostazionifnzAsync()
    {
        using var f = new FormImpostazioni(cfg);
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            progetti = ScansioneProgetti.Esegui(cfg);
            PopolaListafnz();
            await ConnettifnzAsync(false);
            /* Cambio cartella/connessione: riallinea PC e Memory in automatico */
            if (!string.IsNullOrWhiteSpace(memoryIpPorta)) await SincronizzafnzAsync(true);
        }
    }

    private static void ApriUrlfnz(string url)
    {
        // Any failure to start the shell handler is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Flat, borderless, 28 px tall neutral button for the bars, with its position and width given
    /// by the caller.
    /// </summary>
    private Button BottonefnzNeutro(string testo, int left, int top, int width)
    {
        var b = new Button
        {
            Text = testo,
            Left = left,
            Top = top,
            Width = width,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Colori.Bottoneneutro,
            ForeColor = Colori.Testolabel
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Same layout as the neutral factory, with the error colour and white text for the destructive
    /// reset buttons.
    /// </summary>
    private Button BottonefnzRosso(string testo, int left, int top, int width)
    {
        var b = new Button
        {
            Text = testo,
            Left = left,
            Top = top,
            Width = width,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = Colori.Errore,
            ForeColor = Color.White
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    /// <summary>
    /// Needs a connection and two confirmations. It snapshots the record, then empties or removes
    /// each Memory project; the PC is not touched, and baselines are set to empty lists or dropped.
    /// </summary>
    private async Task AzzeraMemoryfnzAsync()
    {
        if (string.IsNullOrWhiteSpace(memoryIpPorta))
        {
            Messaggio.Avviso(this, "Nessuna connessione a Memory. Avvia 'Cerca Memory' prima di azzerare.", "Non connesso");
            return;
        }
        if (!Messaggio.Conferma(this,
            "ATTENZIONE: verranno CANCELLATE TUTTE le voci di ogni progetto su Memory (punti \"N)\" E note \"*)\").\n\n" +
            "Inoltre i progetti presenti su Memory ma NON piu' sul PC (cartella sparita o mai esistita) verranno RIMOSSI del tutto.\n\n" +
            "Il contenitore \"Tutti / Generale\" resta ma viene svuotato. Il PC NON viene toccato.\n\n" +
            "L'operazione NON e' reversibile dal PC. Continuare?",
            "Azzera TUTTO su Memory")) return;
        if (!Messaggio.Conferma(this,
            "Confermi DEFINITIVAMENTE l'azzeramento di Memory (tutte le voci cancellate; progetti non piu' sul PC rimossi; Tutti / Generale svuotato)?\n\nViene salvato uno snapshot interno di sicurezza, ma il recupero non e' garantito.",
            "Conferma azzeramento Memory")) return;
        var fissi = new HashSet<string>(new[] { "Tutti / Generale", "Tutti/Generale" }, StringComparer.OrdinalIgnoreCase);
        var nomiPc = new HashSet<string>(progetti.Select(x => x.Nome), StringComparer.OrdinalIgnoreCase);
        btnSincronizza.Enabled = false;
        try
        {
            ImpostaSemaforofnz(Colori.Warning, "Azzeramento Memory in corso...");
            using var client = new ClientMemory(memoryIpPorta, cfg.PasswordMemoryfnz());
            var record = await client.LeggiRecordfnzAsync() ?? new RecordAppunti();
            BackupProposte.SalvaSnapshotMemoryfnz(record);
            int svuotati = 0, rimossi = 0, falliti = 0;
            var vuoto = new List<string>();
            // Iterates over a copy of the project list read at the start.
            foreach (var pm in record.Progetti.ToList())
            {
                if (fissi.Contains(pm.Nome))
                {
                    /* Contenitore fisso: si svuota (mantiene il nome), non si cancella */
                    if ((pm.Voci?.Count ?? 0) > 0)
                    {
                        bool fatto = await client.SostituisciVocifnzAsync(pm.Nome, vuoto);
                        // If replacing with an empty list fails, the container is removed instead,
                        // and that still counts as emptied.
                        if (!fatto)
                            fatto = await client.RimuoviProgettofnzAsync(pm.Nome); /* fallback: rimozione del progetto */
                        if (fatto) { cfg.BaseVoci[pm.Nome] = new List<string>(); svuotati++; }
                        else falliti++;
                    }
                    continue;
                }
                // Projects whose name, ignoring case, is not among the local projects are removed,
                // and their baseline entry goes with them.
                if (!nomiPc.Contains(pm.Nome))
                {
                    /* Non piu' sul PC: rimosso */
                    if (await client.RimuoviProgettofnzAsync(pm.Nome)) { cfg.BaseVoci.Remove(pm.Nome); rimossi++; }
                    else falliti++;
                    continue;
                }
                /* Su PC: voci svuotate in Memory, progetto resta come contenitore */
                bool svuotato = await client.SostituisciVocifnzAsync(pm.Nome, vuoto);
                if (!svuotato)
                {
                    /* Fallback: rimuovi e riaggiungi vuoto di voci */
                    if (await client.RimuoviProgettofnzAsync(pm.Nome) && await client.AggiungiProgettofnzAsync(pm.Nome))
                        svuotato = true;
                }
                if (svuotato) { cfg.BaseVoci[pm.Nome] = new List<string>(); svuotati++; }
                else falliti++;
            }
            string ts = DateTime.Now.ToString("o");
            // The end of sync and the timestamp are recorded as in a normal sync, so Memory and
            // the configuration share the same time.
            await client.FineSyncfnzAsync(ts);
            cfg.TimestampUltimaSync = ts;
            cfg.Salva();
            ImpostaSemaforofnz(Colori.Ok, "Connesso a Memory (" + memoryIpPorta + ")");
            Messaggio.Info(this,
                "Memory azzerato.\nProgetti svuotati: " + svuotati +
                "\nProgetti rimossi (non piu' sul PC): " + rimossi +
                "\n(contenitore \"Tutti / Generale\" svuotato ma mantenuto)." +
                (falliti > 0 ? "\nOperazioni non riuscite: " + falliti + "." : ""),
                "Azzera TUTTO su Memory");
        }
        catch (Exception ex)
        {
            // The status shows offline, but memoryIpPorta keeps its value, so sync and reset
            // remain available without a new search.
            Messaggio.Errore(this, "Errore durante lo svuotamento di Memory: " + ex.Message, "Errore");
            ImpostaSemaforofnz(Colori.Errore, "Non connesso (modalita' offline)");
        }
        finally
        {
            btnSincronizza.Enabled = true;
        }
    }

    private void AzzeraPcfnz()
    {
        // Targets only projects whose file has at least one entry. Reading every file here also
        // gives the count shown in the confirmation.
        var daAzzerare = progetti.Where(p => SincronizzaProposte.LeggiVoci(p.Percorso).Count > 0).ToList();
        if (daAzzerare.Count == 0)
        {
            Messaggio.Info(this, "Nessun proposte.txt con voci da cancellare sul PC.", "Azzera TUTTO sul PC");
            return;
        }
        if (!Messaggio.Conferma(this,
            "ATTENZIONE: da tutti i proposte.txt catalogati (" + daAzzerare.Count + " file) verranno CANCELLATE TUTTE le voci (punti \"N)\" E note \"*)\") e i file verranno ELIMINATI. Le cartelle dei progetti NON vengono toccate. Memory NON viene toccato.\n\nViene fatto PRIMA un backup automatico, ripristinabile con 'Ripristina proposte'. Continuare?",
            "Azzera TUTTO sul PC")) return;
        // The backup covers all catalogued projects before any deletion, so its count can exceed
        // the number of files deleted.
        int backup = BackupProposte.Backupfnz(progetti);
        int ok = 0, fail = 0;
        foreach (var p in daAzzerare)
        {
            SincronizzaProposte.EliminaFile(p.Percorso);
            // Success is judged by the file no longer existing. Deleted projects get an empty
            // baseline so the next diff starts from an empty list.
            if (File.Exists(SincronizzaProposte.PercorsoFile(p.Percorso))) fail++;
            else { cfg.BaseVoci[p.Nome] = new List<string>(); ok++; }
        }
        cfg.Salva();
        progetti = ScansioneProgetti.Esegui(cfg);
        PopolaListafnz();
        Messaggio.Info(this,
            "Cancellati i proposte.txt sul PC: " + ok + " file eliminati (le cartelle restano)." +
            (fail > 0 ? "\nNon riusciti: " + fail + "." : "") +
            "\nBackup di sicurezza: " + backup + " file (usa 'Ripristina proposte' per recuperarli).",
            "Azzera TUTTO sul PC");
    }
}
