using System.Reflection;
using MemoryStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MemoryProposte.Tests;

/// <summary>
/// A fresh data folder and main folder for each test, the Memory stand-in, and the clicks a user
/// makes on the program's windows, answering each dialog as it opens.
/// </summary>
internal static class Ambiente
{
    public const string Password = "segreta";
    public const int PortaMemory = 6799;

    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a new folder; returns the test's root.
    /// </summary>
    public static string Nuovo()
    {
        string radice = Path.Combine(Path.GetTempPath(), "mp-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(radice, "progetti"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(radice, "dati"));
        return radice;
    }

    public static string Progetto(string radice, string nome, params string[] voci)
    {
        string cartella = Path.Combine(radice, "progetti", nome);
        Directory.CreateDirectory(cartella);
        if (voci.Length > 0) SincronizzaProposte.ScriviVoci(cartella, voci);
        return cartella;
    }

    public static Configurazione Config(string radice, bool conMemory = false)
    {
        var cfg = new Configurazione
        {
            CartellaPrincipale = Path.Combine(radice, "progetti"),
            PasswordMemory = Password,
            TimeoutDiscoverySec = 1,
            MemoryIpPorta = conMemory ? "127.0.0.1:" + PortaMemory : ""
        };
        cfg.Salva();
        return cfg;
    }

    public static ServerMemory Memory(string radice, string record)
    {
        File.WriteAllText(Path.Combine(radice, "memory.json"), record);
        var server = new ServerMemory(PortaMemory, Password, Path.Combine(radice, "memory.json"));
        server.Avvia();
        return server;
    }

    public static RecordAppunti LeggiMemory(string radice) =>
        System.Text.Json.JsonSerializer.Deserialize<RecordAppunti>(File.ReadAllText(Path.Combine(radice, "memory.json")))!;

    public static void Attendi(Func<bool> condizione, int secondi = 20)
    {
        DateTime limite = DateTime.Now.AddSeconds(secondi);
        while (!condizione())
        {
            if (DateTime.Now > limite) throw new TimeoutException("condizione non raggiunta");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static IEnumerable<Control> Tutti(Control radice) =>
        radice.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tutti(c)));

    public static T Trova<T>(Control radice, string testo) where T : Control =>
        Tutti(radice).OfType<T>().First(c => c.Text.StartsWith(testo, StringComparison.Ordinal));

    /// <summary>
    /// A click as the user makes it: Button.PerformClick, or the Click event of a label.
    /// </summary>
    public static void Clicca(Control radice, string testo)
    {
        Control c = Trova<Control>(radice, testo);
        if (c is Button b) b.PerformClick();
        else typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
    }

    public static string Stato(Form f) => Trova<Button>(f, "Cerca Memory").Parent.Controls.OfType<Label>().Last().Text;

    /// <summary>
    /// Shows the main window and waits for its start: the scan, then the search for Memory.
    /// </summary>
    public static FormPrincipale Apri()
    {
        var f = new FormPrincipale();
        f.Show();
        Attendi(() => Stato(f).StartsWith("Connesso a Memory") || Stato(f) == "Non connesso (modalita' offline)");
        return f;
    }

    /// <summary>
    /// The grid's project names, top to bottom.
    /// </summary>
    public static List<string> Righe(Form f) =>
        Tutti(f).OfType<ListView>().SelectMany(lv => lv.Items.Cast<ListViewItem>()).Select(i => i.Text).ToList();

    public static ListViewItem Riga(Form f, string nome) =>
        Tutti(f).OfType<ListView>().SelectMany(lv => lv.Items.Cast<ListViewItem>()).First(i => i.Text == nome);
}

/// <summary>
/// Answers each new window but the main one in turn with the next queued action (a window with none left is
/// closed), and keeps the title and text of each one.
/// </summary>
internal sealed class Dialoghi : IDisposable
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };
    private readonly Queue<Action<Form>> risposte = new();
    private readonly HashSet<Form> visti = new(Application.OpenForms.Cast<Form>());
    public List<string> Visti { get; } = new();

    public Dialoghi(params Action<Form>[] azioni)
    {
        foreach (Action<Form> azione in azioni) risposte.Enqueue(azione);
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is not FormPrincipale && f.Visible && visti.Add(f)).ToList())
            {
                Visti.Add(f.Text + ": " + string.Join(" ", Ambiente.Tutti(f).OfType<Label>().Select(l => l.Text)));
                Action<Form> azione = risposte.Count > 0 ? risposte.Dequeue() : x => x.Close();
                f.BeginInvoke(new Action(() => azione(f)));
            }
        };
        timer.Start();
    }

    public static Action<Form> Clic(params string[] testi) => f =>
    {
        foreach (string testo in testi) Ambiente.Clicca(f, testo);
    };

    public void Dispose() => timer.Dispose();
}
