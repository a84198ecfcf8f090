/*
 * Runs a window that connects to Sig-Net nodes through a SigNetClient, finds nodes and their RDM
 * devices, reads and changes a device's start address and identify state, and can put both back.
 * Every button action goes through Run, whose busy flag lets only one action run at a time.
 * UpdateEnabled derives each control's enabled state from busy, client, dirty, current and
 * original. Before the first change, SaveOriginal writes the last read state to a recovery JSON
 * file and sets dirty; Restore writes that state back and clears dirty only after a GET confirms
 * it. Closing waits for running work, offers a restore when dirty and disposes the client.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalmeRen;

public sealed class MainForm : Form
{
    /// <summary>
    /// Folder for recovery and device-test files; the constructor creates it before any of them is
    /// written.
    /// </summary>
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeRen");
    readonly ComboBox nic = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    readonly TextBox scope = new() { Width = 110, Text = "local" }, key = new() { Width = 360, UseSystemPasswordChar = true, MaxLength = 64 }, keyFile = new() { Width = 360, ReadOnly = true }, target = new() { Width = 130, PlaceholderText = "Multicast (alle)" };
    readonly ComboBox nodes = new() { Width = 680, DropDownStyle = ComboBoxStyle.DropDownList }, devices = new() { Width = 680, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly NumericUpDown address = new() { Minimum = 1, Maximum = 512, Value = 1, Width = 90 };
    readonly Label values = new() { AutoSize = true, Text = "Noch kein RDM-Gerät gelesen.", Padding = new Padding(0, 7, 0, 0) }, status = new() { Dock = DockStyle.Fill, Text = "K0 und Netzwerkkarte wählen, dann verbinden.", AutoEllipsis = true, Padding = new Padding(10, 5, 10, 0) };
    readonly DataGridView log = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
    readonly TextBox hex = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9), PlaceholderText = "Telegramm auswählen: vollständige UDP-Hexdaten, ohne K0." };
    /// <summary>
    /// Mirrors the grid rows one to one, and AddLog trims both together, so Export writes exactly
    /// what the grid shows.
    /// </summary>
    readonly List<Telegram> entries = [];
    readonly Button connect, search, discover, read, setAddress, identifyOn, identifyOff, restore, test, loadKey, dmx;
    /// <summary>
    /// Every control listed here is disabled while busy; UpdateEnabled then narrows several of them
    /// further.
    /// </summary>
    readonly List<Control> busyControls = [];
    /// <summary>
    /// current is the last read state, while original and originalNode hold the state saved before
    /// the first change. dirty stays true from SaveOriginal until Restore confirms, closing lets
    /// the second Close pass through OnClosing, and journal is the recovery file path.
    /// </summary>
    SigNetClient client; DeviceState current, original; NodeInfo originalNode; bool busy, dirty, closing; string journal = "";

    public MainForm(string interfaceIp, string file, string initialScope, string initialTarget)
    {
        Text = "RalmeRen · Sig-Net RDM"; ClientSize = new(1140, 830); MinimumSize = new(1000, 760); Font = new("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(242, 245, 248);
        Directory.CreateDirectory(DataDir);
        // Adds one entry per IPv4 unicast address on each up, non-loopback interface, so an
        // interface with two addresses appears twice.
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            foreach (var a in n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) nic.Items.Add(new Adapter(a.Address.ToString(), n.Name));
        if (nic.Items.Count > 0) nic.SelectedIndex = 0;
        // The last adapter whose IP equals interfaceIp wins; with no match or a null argument, the
        // first adapter stays selected.
        for (var i = 0; i < nic.Items.Count; i++) if (((Adapter)nic.Items[i]).Ip == interfaceIp) nic.SelectedIndex = i;
        keyFile.Text = file ?? ""; scope.Text = initialScope; target.Text = initialTarget ?? "";
        connect = Button("Verbinden", Connect);
        // The file is only checked here and its result zeroed at once; just the path is kept, and
        // Connect reads the file again.
        loadKey = Button("K0-Datei laden…", () => { using var d = new OpenFileDialog { Filter = "K0-Textdatei (*.txt)|*.txt|Alle Dateien|*.*" }; if (d.ShowDialog(this) == DialogResult.OK) { CryptographicOperations.ZeroMemory(Wire.Root(File.ReadAllText(d.FileName))); key.Clear(); keyFile.Text = d.FileName; } return Task.CompletedTask; });
        search = Button("Nodes suchen", Search); discover = Button("RDM-Discovery", Discover); read = Button("Werte lesen", Read);
        setAddress = Button("Startadresse setzen", SetAddress);
        identifyOn = Button("Identify EIN", () => Identify(true));
        identifyOff = Button("Identify AUS", () => Identify(false));
        restore = Button("Ausgangswerte zurückstellen", Restore); test = Button("Gerätetest + Rückstellen", Test); dmx = Button("DMX senden / Monitor", OpenDmx);
        var export = Button("Protokoll exportieren…", Export); var clear = Button("Anzeige leeren", () => { entries.Clear(); log.Rows.Clear(); hex.Clear(); return Task.CompletedTask; });
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(14) };
        // Seven fixed rows for the input lines, then a percent row for the log and a 30-pixel
        // status row, nine rows in all.
        foreach (var h in new[] { 42, 42, 42, 46, 46, 44, 40 }) main.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); Controls.Add(main);
        main.Controls.Add(Row(Label("Netzwerkkarte"), nic, Label("Scope"), scope, connect), 0, 0);
        main.Controls.Add(Row(Label("K0 (64 Hex)"), key, Label("oder Datei"), loadKey), 0, 1); main.Controls.Add(Row(Label("K0-Datei"), keyFile, Label("Ziel-IP optional"), target, search), 0, 2);
        main.Controls.Add(Row(Label("Node"), nodes, discover), 0, 3); main.Controls.Add(Row(Label("RDM-Gerät"), devices, read), 0, 4);
        main.Controls.Add(Row(Label("Startadresse"), address, setAddress, identifyOn, identifyOff, restore), 0, 5); main.Controls.Add(Row(values, dmx), 0, 6);
        var logPanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
        logPanel.Controls.Add(Row(Label("Telegrammprotokoll"), export, clear, test), 0, 0); logPanel.Controls.Add(log, 0, 1); logPanel.Controls.Add(hex, 0, 2);
        main.Controls.Add(logPanel, 0, 7); main.Controls.Add(status, 0, 8);
        log.Columns.Add("time", "Zeit"); log.Columns[0].FillWeight = 15; log.Columns.Add("dir", "Richtung"); log.Columns[1].FillWeight = 10; log.Columns.Add("peer", "Gegenstelle"); log.Columns[2].FillWeight = 22; log.Columns.Add("message", "Telegramm / Ergebnis"); log.Columns[3].FillWeight = 100;
        log.SelectionChanged += (_, _) => { if (log.SelectedRows.Count > 0 && log.SelectedRows[0].Tag is Telegram t) hex.Text = t.Summary + Environment.NewLine + t.Hex; };
        // The busy guard keeps Search and Discover, which change the selection themselves, from
        // clearing state mid-action; a user change drops the devices and all read values.
        nodes.SelectedIndexChanged += (_, _) => { if (!busy) { devices.Items.Clear(); current = original = null; originalNode = null; ShowState(); UpdateEnabled(); } };
        // During Discover this handler does nothing because busy is set, so Discover calls Read
        // itself after choosing the first device.
        devices.SelectedIndexChanged += async (_, _) => { if (!busy && devices.SelectedItem is string) { current = original = null; originalNode = null; ShowState(); await Run(Read); } };
        // Connect prefers typed key text whenever it is non-empty, so typing clears the file path
        // to avoid ambiguity.
        key.TextChanged += (_, _) => { if (key.Text.Length > 0) keyFile.Clear(); };
        busyControls.AddRange([nic, scope, key, keyFile, target, nodes, devices, address, connect, loadKey, search, discover, read, setAddress, identifyOn, identifyOff, restore, test, export, clear, dmx]);
        FormClosing += OnClosing; UpdateEnabled();
    }

    static Label Label(string text) => new() { Text = text, AutoSize = true, Padding = new Padding(0, 7, 5, 0) };
    static FlowLayoutPanel Row(params Control[] controls) { var p = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty }; p.Controls.AddRange(controls); return p; }
    Button Button(string text, Func<Task> action) { var b = new Button { Text = text, AutoSize = true, Height = 32, Padding = new Padding(7, 2, 7, 2) }; b.Click += async (_, _) => await Run(action); return b; }

    /// <summary>
    /// A call while busy returns at once, so a second click is dropped rather than queued.
    /// Exceptions are shown in the status line, logged as ERR and shown in a message box, never
    /// rethrown, which is why OnClosing checks dirty after awaiting it.
    /// </summary>
    async Task Run(Func<Task> action)
    {
        if (busy) return; busy = true; UpdateEnabled(); UseWaitCursor = true;
        try { await action(); }
        catch (Exception ex) { SetStatus("FEHLER: " + ex.Message); AddLog(new(DateTimeOffset.Now, "ERR", "App", ex.Message, "")); MessageBox.Show(this, ex.Message, "RalmeRen", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { busy = false; UseWaitCursor = false; UpdateEnabled(); }
    }

    void SetStatus(string text) { status.Text = text; status.AccessibleName = text; }
    /// <summary>
    /// All busy controls are first set to !busy, then narrowed. For example, when connected and
    /// idle with no state read yet, the address and identify controls remain disabled.
    /// </summary>
    void UpdateEnabled()
    {
        foreach (var c in busyControls) c.Enabled = !busy;
        var connected = client != null;
        foreach (var c in new Control[] { nic, scope, key, keyFile, loadKey }) c.Enabled = !busy && !connected;
        // While dirty the connection cannot be closed and no other node can be searched, so the
        // saved original cannot lose its target.
        connect.Enabled = !busy && !dirty; connect.Text = connected ? "Trennen" : "Verbinden";
        search.Enabled = !busy && connected && !dirty; nodes.Enabled = !busy && !dirty; discover.Enabled = !busy && connected && nodes.SelectedItem is NodeInfo && !dirty;
        devices.Enabled = !busy && !dirty; read.Enabled = !busy && connected && devices.SelectedItem is string;
        foreach (var c in new Control[] { address, setAddress, identifyOn, identifyOff }) c.Enabled = !busy && connected && current != null;
        // Restore needs a saved original, while Test and DMX need a clean state because Test saves
        // its own original.
        restore.Enabled = !busy && connected && dirty && original != null; test.Enabled = !busy && connected && !dirty && current != null; dmx.Enabled = !busy && connected && !dirty;
    }

    /// <summary>
    /// The dialog is modal inside Run, so busy stays set until it closes, and the transport is
    /// disposed afterwards.
    /// </summary>
    async Task OpenDmx()
    {
        await using var transport = client.CreateDmxTransport();
        using var form = new DmxForm(transport, client, nodes.SelectedItem as NodeInfo);
        form.ShowDialog(this);
    }

    async Task Connect()
    {
        if (client != null)
        {
            // Disconnecting is only enabled while not dirty, so no unrestored change is dropped
            // here.
            await client.DisposeAsync(); client = null; nodes.Items.Clear(); devices.Items.Clear(); current = original = null; ShowState(); SetStatus("Getrennt.");
            return;
        }
        if (nic.SelectedItem is not Adapter adapter) throw new InvalidOperationException("IPv4-Netzwerkkarte auswählen.");
        // The finally block zeroes the root even when the client constructor throws.
        var root = Wire.Root(key.Text.Length > 0 ? key.Text : File.ReadAllText(keyFile.Text));
        try { client = new SigNetClient(IPAddress.Parse(adapter.Ip), root, scope.Text); }
        finally { CryptographicOperations.ZeroMemory(root); }
        // Logged can fire off the UI thread, so BeginInvoke moves AddLog onto it;
        // InvalidOperationException is swallowed for a handle destroyed between the check and the
        // call.
        client.Logged += t => { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(() => AddLog(t)); } catch (InvalidOperationException) { } } };
        key.Clear(); SetStatus($"Verbunden · {adapter.Ip} · Scope {scope.Text} · Sender {client.Identity} · K0 nur im Arbeitsspeicher");
    }

    /// <summary>
    /// Past 2000 entries the oldest is removed from both the list and the grid, keeping them
    /// aligned, and the view then scrolls to the newest row.
    /// </summary>
    void AddLog(Telegram t) { if (IsDisposed) return; entries.Add(t); var row = log.Rows.Add(t.Time.ToString("HH:mm:ss.fff"), t.Direction, t.Peer, t.Summary); log.Rows[row].Tag = t; if (entries.Count > 2000) { entries.RemoveAt(0); log.Rows.RemoveAt(0); } if (log.Rows.Count > 0) log.FirstDisplayedScrollingRowIndex = log.Rows.Count - 1; }
    /// <summary>
    /// Throws when nothing is selected; inside Run this surfaces as the error dialog.
    /// </summary>
    NodeInfo SelectedNode => nodes.SelectedItem as NodeInfo ?? throw new InvalidOperationException("Node auswählen.");
    string SelectedUid => devices.SelectedItem as string ?? throw new InvalidOperationException("RDM-Gerät auswählen.");

    async Task Search()
    {
        // Clearing every read state means no device from an earlier search stays targeted; Search
        // is disabled while dirty, so no saved original is lost.
        SetStatus("Suche authentifizierte Sig-Net-Nodes…"); var found = await client.SearchAsync(target.Text); nodes.Items.Clear(); devices.Items.Clear(); current = original = null; originalNode = null;
        foreach (var n in found) nodes.Items.Add(n); if (found.Count > 0) nodes.SelectedIndex = 0; ShowState();
        SetStatus(found.Count == 0 ? "Keine Nodes: Netzwerkkarte, K0, Scope und UDP 5683 prüfen." : $"{found.Count} Node(s) authentifiziert gefunden.");
    }

    async Task Discover()
    {
        // Clears the read and saved state before listing the devices of the chosen node.
        SetStatus("Volle RDM-Discovery läuft…"); var found = await client.DiscoverAsync(SelectedNode); devices.Items.Clear(); current = original = null; originalNode = null; foreach (var f in found) devices.Items.Add(f);
        if (found.Count > 0) { devices.SelectedIndex = 0; await Read(); } else ShowState(); SetStatus($"Discovery abgeschlossen: {found.Count} RDM-Gerät(e).");
    }

    /// <summary>
    /// original is replaced only while not dirty, so reads after a change keep the pre-change
    /// values for Restore.
    /// </summary>
    async Task Read() { SetStatus("Lese Geräteinformationen, Startadresse und Identify…"); current = await client.ReadStateAsync(SelectedNode, SelectedUid); if (!dirty) { original = current; originalNode = SelectedNode; } ShowState(); SetStatus("Werte per RDM GET gelesen."); }
    void ShowState()
    {
        if (current == null) { values.Text = "Noch kein RDM-Gerät gelesen."; return; }
        // The start address may be at most 513 minus the footprint, so the last channel fits in
        // 512. A footprint of 24 gives 489, covering 489 to 512; a footprint below 1 counts as 1,
        // giving 512.
        address.Maximum = Math.Max(1, 513 - Math.Max(1, current.Footprint)); address.Value = Math.Clamp(current.Address, 1, (int)address.Maximum);
        values.Text = $"{current.Model} · {current.Footprint} Kanäle · Startadresse {current.Address} · Identify {(current.Identify ? "EIN" : "AUS")}{(dirty ? " · Ausgangswerte gesichert" : "")}";
    }

    /// <summary>
    /// Only the first change writes a file; later changes keep that file and the first original.
    /// The file is written before dirty is set, so a failing write stops the change while dirty
    /// stays false.
    /// </summary>
    void SaveOriginal()
    {
        if (dirty) return;
        if (original == null || originalNode == null) throw new InvalidOperationException("Ausgangswerte fehlen.");
        journal = Path.Combine(DataDir, $"recovery-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.json");
        File.WriteAllText(journal, JsonSerializer.Serialize(new { node = originalNode, scope = scope.Text, original }, DeviceTest.Json)); dirty = true;
    }

    /// <summary>
    /// The GET after the SET refreshes current so the display shows the device's own value.
    /// </summary>
    async Task SetAddress() { SaveOriginal(); await client.SetAddressAsync(SelectedNode, current, (int)address.Value); await Read(); SetStatus("Startadresse gesetzt und per GET bestätigt."); }

    async Task Identify(bool enabled) { SaveOriginal(); await client.SetIdentifyAsync(SelectedNode, SelectedUid, enabled); await Read(); SetStatus("Identify gesetzt und per GET bestätigt."); }

    /// <summary>
    /// Both writes are tried independently and their errors collected, but the final GET decides. A
    /// mismatch throws with those errors and leaves dirty set; a match only logs them as warnings.
    /// </summary>
    async Task Restore()
    {
        if (!dirty || original == null || originalNode == null) return;
        var errors = new List<string>();
        try { await client.SetAddressAsync(originalNode, original, original.Address); } catch (Exception ex) { errors.Add(ex.Message); }
        try { await client.SetIdentifyAsync(originalNode, original.Uid, original.Identify); } catch (Exception ex) { errors.Add(ex.Message); }
        current = await client.ReadStateAsync(originalNode, original.Uid);
        if (current.Address != original.Address || current.Identify != original.Identify) throw new IOException("Wiederherstellung nicht bestätigt: " + string.Join("; ", errors));
        foreach (var e in errors) AddLog(new(DateTimeOffset.Now, "WARN", originalNode.Ip, e + " · abschließender GET bestätigt den Ausgangswert.", ""));
        // The confirmed state is written next to the recovery file, which is kept.
        dirty = false; File.WriteAllText(journal + ".restored.json", JsonSerializer.Serialize(current, DeviceTest.Json)); ShowState(); SetStatus("Ausgangswerte wiederhergestellt und per GET bestätigt.");
    }

    async Task Test()
    {
        var path = Path.Combine(DataDir, $"device-test-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
        // A fresh read first ensures the saved original matches the device right before the test.
        await Read(); SaveOriginal();
        // Restore runs in finally even when the test fails; an exception from Restore replaces the
        // test's own exception.
        try { await DeviceTest.RunAsync(client, SelectedNode, SelectedUid, path, s => { SetStatus(s); AddLog(new(DateTimeOffset.Now, "TEST", SelectedUid, s, "")); }); } finally { await Restore(); }
        SetStatus("Gerätetest BESTANDEN · Ausgangswerte bestätigt · " + path);
    }

    Task Export()
    {
        using var d = new SaveFileDialog { Filter = "Telegrammprotokoll JSON (*.json)|*.json", FileName = "RalmeRen-Telegramme.json" };
        if (d.ShowDialog(this) == DialogResult.OK) { File.WriteAllText(d.FileName, JsonSerializer.Serialize(entries, DeviceTest.Json)); SetStatus("Protokoll exportiert (ohne K0)."); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// e.Cancel is set before any await because the close decision is taken when the handler first
    /// yields; the later Close call then passes the closing check.
    /// </summary>
    async void OnClosing(object sender, FormClosingEventArgs e)
    {
        if (closing) return; if (busy) { e.Cancel = true; SetStatus("Laufenden Auftrag vor dem Schließen abwarten."); return; }
        if (dirty)
        {
            e.Cancel = true;
            var choice = MessageBox.Show(this, "Ausgangswerte vor dem Schließen zurückstellen? Nein behält die bewusst gesetzten Werte; die Sicherung bleibt erhalten.", "Gerätewerte geändert", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Cancel) return;
            // A failed restore leaves dirty set, and the form stays open.
            if (choice == DialogResult.Yes) { await Run(Restore); if (dirty) return; }
            closing = true; if (client != null) await client.DisposeAsync(); Close(); return;
        }
        // Closing is cancelled until the client is disposed, then Close is called again.
        if (client != null) { e.Cancel = true; closing = true; await client.DisposeAsync(); Close(); }
    }

    private record Adapter(string Ip, string Name)
    {
        public override string ToString() => Ip + "  ·  " + Name;
    }
}
