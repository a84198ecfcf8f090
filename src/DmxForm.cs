/*
 * Edits 512 DMX levels, sends them on demand through the transport, and shows one of three
 * 512-value views in a 32×16 grid: frames received per source, the scaled TX preview, or node
 * output read back through the client. Transport events fill a source-keyed frame table and a
 * telegram log under locks, while two UI timers repaint every 100 ms and poll node output every
 * 500 ms. Save and restore read or rewrite the node's universe and output, and restore confirms
 * its result by reading the output back. Guard lets only one such action run at a time, and
 * closing waits for sending and polling to finish.
 */
using System.Text.Json;

namespace RalmeRen;

public sealed class DmxForm : Form
{
    private readonly DmxTransport transport; private readonly SigNetClient manager; private readonly NodeInfo node;
    /// <summary>
    /// Unscaled edit buffer, where index equals channel minus one. Faders, the channel/value pair
    /// and restore write here; sending and the preview apply master and blackout to a scaled copy.
    /// </summary>
    private readonly byte[] levels = new byte[512];
    private readonly NumericUpDown universe = Number(1, 63999, 1);
    private readonly NumericUpDown priority = Number(0, 200, 100);
    private readonly NumericUpDown rate = Number(1, 40, 30);
    private readonly NumericUpDown master = Number(0, 255, 255);
    /// <summary>
    /// Bank 1–32 times 16 faders covers exactly the 512 channels.
    /// </summary>
    private readonly NumericUpDown bank = Number(1, 32, 1);
    private readonly NumericUpDown selectedChannel = Number(1, 512, 1);
    private readonly NumericUpDown selectedValue = Number(0, 255, 0);
    private readonly ComboBox view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly ComboBox source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350 };
    private readonly CheckBox blackout = new() { Text = "Blackout", AutoSize = true };
    private readonly Button start = new() { Text = "DMX SENDEN", AutoSize = true };
    private readonly Button stop = new() { Text = "Senden stoppen", AutoSize = true };
    private readonly Button save = new() { Text = "Node-Ausgang sichern", AutoSize = true };
    private readonly Button restore = new() { Text = "Gesicherten Ausgang senden", AutoSize = true };
    private readonly TrackBar[] faders = new TrackBar[16];
    private readonly Label[] faderLabels = new Label[16];
    private readonly DataGridView monitor = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersWidth = 85, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, SelectionMode = DataGridViewSelectionMode.CellSelect };
    private readonly Label status = new() { Dock = DockStyle.Fill, AutoEllipsis = true };
    private readonly Label summary = new() { AutoSize = true, Text = "TX gestoppt · RX wartet auf Daten" };
    private readonly System.Windows.Forms.Timer paint = new() { Interval = 100 };
    private readonly System.Windows.Forms.Timer outputPoll = new() { Interval = 500 };
    /// <summary>
    /// Keyed by frame source and capped at 128 entries in OnFrame; written from transport events
    /// and read by PaintMonitor, so every access holds rxLock.
    /// </summary>
    private readonly Dictionary<string, DmxFrame> received = [];
    private readonly object rxLock = new();
    private readonly List<Telegram> logs = [];
    private readonly object logLock = new();
    /// <summary>
    /// updating stops value-changed handlers from writing back into levels while RefreshFaders sets
    /// controls. polling blocks overlapping reads and lets closing wait for them. closed marks the
    /// second pass through FormClosing.
    /// </summary>
    private byte[]? savedOutput; private int savedUniverse; private bool actionBusy; private CancellationTokenSource? txStop; private Task? tx; private bool updating; private bool polling; private bool closed;
    /// <summary>
    /// feedbackTime starts at its default, so view 2 counts as stale until the first successful
    /// read.
    /// </summary>
    private byte[]? feedback; private DateTimeOffset feedbackTime; private string feedbackError = "Noch keine Rückmeldung";
    private string actionMessage = ""; private long sentFrames;

    public DmxForm(DmxTransport transport, SigNetClient manager, NodeInfo node)
    {
        this.transport = transport; this.manager = manager; this.node = node;
        Text = "RalmeRen · DMX senden und 512-Kanal-Monitor"; ClientSize = new(1250, 930); MinimumSize = new(1120, 850); Font = new("Segoe UI", 9); StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel root = new() { Dock = DockStyle.Fill, RowCount = 7, ColumnCount = 1, Padding = new(10) };
        foreach (int height in new[] { 38, 38, 38, 205, 38 }) root.RowStyles.Add(new(SizeType.Absolute, height));
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, 35)); Controls.Add(root);
        root.Controls.Add(Row(TextLabel("Universe"), universe, TextLabel("Priorität"), priority, TextLabel("Hz"), rate, TextLabel("Master"), master, blackout, start, stop), 0, 0);
        Button export = new() { Text = "DMX-Protokoll exportieren…", AutoSize = true };
        root.Controls.Add(Row(save, restore, export, summary), 0, 1);
        root.Controls.Add(Row(TextLabel("Faderbank (16 Kanäle)"), bank, TextLabel("Kanal"), selectedChannel, TextLabel("Wert 0–255"), selectedValue, TextLabel("Senden startet nur über DMX SENDEN. Stop hält den letzten Node-Wert.")), 0, 2);
        TableLayoutPanel faderPanel = new() { Dock = DockStyle.Fill, ColumnCount = 16, RowCount = 1 };
        for (int i = 0; i < 16; i++)
        {
            // The loop variable is copied so each handler keeps its own column index.
            int local = i; faderPanel.ColumnStyles.Add(new(SizeType.Percent, 100f / 16));
            Panel p = new() { Dock = DockStyle.Fill };
            faderLabels[i] = new() { Dock = DockStyle.Bottom, Height = 35, TextAlign = ContentAlignment.MiddleCenter };
            faders[i] = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Minimum = 0, Maximum = 255, TickFrequency = 32, SmallChange = 1, LargeChange = 16 };
            // Fader i in bank b writes channel (b−1)·16+i; for example, bank 3 fader 4 writes
            // index 36, which is channel 37.
            faders[i].ValueChanged += (_, _) => { if (!updating) { levels[((int)bank.Value - 1) * 16 + local] = (byte)faders[local].Value; RefreshFaders(); } };
            p.Controls.Add(faders[i]); p.Controls.Add(faderLabels[i]); faderPanel.Controls.Add(p, i, 0);
        }
        root.Controls.Add(faderPanel, 0, 3);
        view.Items.AddRange(["Sig-Net-Empfang", "TX Vorschau", "Node-Ausgang (Rückmeldung)"]); view.SelectedIndex = 0;
        root.Controls.Add(Row(TextLabel("Monitor"), view, TextLabel("RX-Quelle"), source, TextLabel("32 Zeilen × 16 Kanäle · Dezimal 0–255")), 0, 4);
        for (int c = 0; c < 16; c++) { monitor.Columns.Add($"c{c}", "+" + (c + 1)); monitor.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable; }
        monitor.RowHeadersWidth = 105;
        // Row r covers channels r·16+1 to r·16+16; row 2 reads "33–48".
        for (int row = 0; row < 32; row++) { monitor.Rows.Add(Enumerable.Repeat<object>(0, 16).ToArray()); monitor.Rows[row].HeaderCell.Value = $"{row * 16 + 1}–{row * 16 + 16}"; monitor.Rows[row].Height = 21; }
        // Clicking row 2, column 4 selects channel 37 and bank 3, so the faders show the clicked
        // row.
        monitor.CellClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) { selectedChannel.Value = e.RowIndex * 16 + e.ColumnIndex + 1; bank.Value = e.RowIndex + 1; } };
        root.Controls.Add(monitor, 0, 5); root.Controls.Add(status, 0, 6);
        transport.Received += OnFrame; transport.Logged += OnLog;
        bank.ValueChanged += (_, _) => RefreshFaders(); selectedChannel.ValueChanged += (_, _) => RefreshFaders();
        selectedValue.ValueChanged += (_, _) => { if (!updating) { levels[(int)selectedChannel.Value - 1] = (byte)selectedValue.Value; RefreshFaders(); } };
        // Frames and source names from the previous universe are dropped so the monitor does not
        // mix universes.
        universe.ValueChanged += (_, _) => { transport.SetUniverse((int)universe.Value); lock (rxLock) received.Clear(); source.Items.Clear(); };
        start.Click += (_, _) => StartSending();
        stop.Click += async (_, _) => await StopSending();
        save.Enabled = node is not null; restore.Enabled = false;
        save.Click += async (_, _) => await Guard(async () =>
        {
            // Saving reads the node's live output, so it is refused while this window is sending.
            if (tx is not null) throw new InvalidOperationException("Vor dem Sichern Senden stoppen.");
            savedUniverse = await manager.ReadUniverseAsync(node!);
            savedOutput = await manager.ReadOutputAsync(node!);
            // The file name carries a UTC timestamp to the second, so each save writes a separate
            // file under the local application data folder.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalmeRen", $"dmx-output-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(new { node, universe = savedUniverse, channels = savedOutput }, DeviceTest.Json));
            restore.Enabled = true; actionMessage = "512 Ausgangswerte gesichert (U" + savedUniverse + ")."; status.Text = actionMessage + " " + path;
        });
        restore.Click += async (_, _) => await Guard(async () =>
        {
            if (savedOutput is null) return;
            // Stopping first keeps SendLoop from overwriting the restore. Setting universe also
            // retargets the transport through its change handler. Full master and no blackout make
            // the preview match the saved values.
            await StopSending(); universe.Value = savedUniverse; savedOutput.CopyTo(levels, 0); master.Value = 255; blackout.Checked = false; RefreshFaders();
            // Sends the raw saved buffer without Scale 15 times, 40 ms apart, before reading back.
            for (int pass = 0; pass < 15; pass++) { await transport.SendAsync(savedOutput, (byte)priority.Value); await Task.Delay(40); }
            // A mismatch throws, and Guard turns it into the error message box.
            byte[] restored = await manager.ReadOutputAsync(node!); if (!restored.SequenceEqual(savedOutput)) throw new IOException("Node-Ausgang weicht ab: Universe/Priorität/weitere Sender prüfen.");
            actionMessage = "512 Ausgangswerte wiederhergestellt und bestätigt. TX gestoppt."; status.Text = actionMessage;
        });
        // The log is serialized under logLock so OnLog cannot change the list during the write.
        export.Click += (_, _) => { using SaveFileDialog d = new() { Filter = "JSON (*.json)|*.json", FileName = "Raltevia-DMX-Protokoll.json" }; if (d.ShowDialog(this) == DialogResult.OK) { lock (logLock) File.WriteAllText(d.FileName, JsonSerializer.Serialize(logs, DeviceTest.Json)); status.Text = "DMX-Protokoll exportiert; K0 nicht enthalten."; } };
        paint.Tick += (_, _) => PaintMonitor(); outputPoll.Tick += async (_, _) => await PollOutput(); FormClosing += async (_, e) =>
        {
            // The first pass cancels the close so cleanup can be awaited. After cleanup, closed is
            // set and Close is queued again, and that second pass returns here without cancelling.
            if (closed) return; e.Cancel = true;
            // Closing is refused while save or restore runs; the user must close again later.
            if (actionBusy) { status.Text = "Sicherung/Wiederherstellung abwarten."; return; }
            // Timers stop first so no new poll starts. StopSending then awaits the loop, and the
            // wait lets a running read finish.
            paint.Stop(); outputPoll.Stop(); await StopSending(); while (polling) await Task.Delay(50); closed = true; BeginInvoke(Close);
        };
        // Unsubscribing stops transport events from reaching a closed form.
        FormClosed += (_, _) => { transport.Received -= OnFrame; transport.Logged -= OnLog; paint.Dispose(); outputPoll.Dispose(); }; RefreshFaders(); stop.Enabled = false; paint.Start(); outputPoll.Start();
    }

    private static NumericUpDown Number(int min, int max, int initial) => new() { Minimum = min, Maximum = max, Value = initial, Width = 70 };
    private static Label TextLabel(string text) => new() { Text = text, AutoSize = true, Padding = new(0, 5, 3, 0) };
    private static FlowLayoutPanel Row(params Control[] controls) { FlowLayoutPanel p = new() { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty }; p.Controls.AddRange(controls); return p; }
    /// <summary>
    /// Runs one save or restore at a time, and a second click is ignored. Controls are re-enabled
    /// afterwards from the current tx and savedOutput state, and any exception becomes the status
    /// text plus a message box.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        if (actionBusy) return; actionBusy = true; start.Enabled = save.Enabled = restore.Enabled = false; priority.Enabled = universe.Enabled = false;
        try { await action(); }
        catch (Exception ex) { actionMessage = "FEHLER: " + ex.Message; status.Text = actionMessage; MessageBox.Show(this, ex.Message, "DMX", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { actionBusy = false; start.Enabled = tx is null; priority.Enabled = universe.Enabled = rate.Enabled = tx is null; save.Enabled = node is not null && tx is null; restore.Enabled = savedOutput is not null; }
    }
    /// <summary>
    /// Loads the current bank and the selected channel's value into the controls while updating is
    /// set, so their change events do not write back into levels.
    /// </summary>
    private void RefreshFaders()
    {
        updating = true;
        for (int i = 0; i < 16; i++) { int ch = ((int)bank.Value - 1) * 16 + i; faders[i].Value = levels[ch]; faderLabels[i].Text = $"CH {ch + 1}\n{levels[ch]}"; faders[i].AccessibleName = $"DMX Kanal {ch + 1}"; }
        selectedValue.Value = levels[(int)selectedChannel.Value - 1]; updating = false;
    }
    /// <summary>
    /// When 128 sources are held and a new one arrives, the first key in enumeration order is
    /// removed to make room. A known source simply replaces its frame.
    /// </summary>
    private void OnFrame(DmxFrame frame) { lock (rxLock) { if (received.Count >= 128 && !received.ContainsKey(frame.Source)) received.Remove(received.Keys.First()); received[frame.Source] = frame; } }
    /// <summary>
    /// Keeps only the newest 2000 telegrams by dropping the oldest.
    /// </summary>
    private void OnLog(Telegram t) { lock (logLock) { logs.Add(t); if (logs.Count > 2000) logs.RemoveAt(0); } }
    private void StartSending()
    {
        // Ignored while a loop exists or an action runs. tx stays set after a send error until
        // StopSending clears it.
        if (tx is not null || actionBusy) return;
        txStop = new(); start.Enabled = save.Enabled = rate.Enabled = priority.Enabled = universe.Enabled = false; stop.Enabled = true;
        // tx holds the running loop; StopSending awaits it.
        tx = SendLoop(txStop.Token);
        actionMessage = "DMX läuft · Stop sendet keinen Blackout."; status.Text = actionMessage;
    }
    /// <summary>
    /// The period is 1/rate seconds, for example about 33.3 ms at 30 Hz. Rate is read only once,
    /// which is why its control is disabled while sending. The do-while sends the first frame at
    /// once, and master and blackout are read for every frame, so changes apply live. Cancellation
    /// ends the wait and is swallowed; any other error ends the loop with a status message.
    /// </summary>
    private async Task SendLoop(CancellationToken token)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1.0 / (int)rate.Value));
        try { do { await transport.SendAsync(DmxCodec.Scale(levels, (int)master.Value, blackout.Checked), (byte)priority.Value); sentFrames++; } while (await timer.WaitForNextTickAsync(token)); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { actionMessage = "DMX-Sendefehler: " + ex.Message; status.Text = actionMessage; }
    }
    /// <summary>
    /// Also works when nothing is sending. No blackout is sent, so the node keeps its last level.
    /// actionMessage reaches the status line through the next repaint.
    /// </summary>
    private async Task StopSending()
    {
        txStop?.Cancel(); if (tx is not null) await tx; tx = null; txStop?.Dispose(); txStop = null;
        rate.Enabled = start.Enabled = !actionBusy; priority.Enabled = universe.Enabled = !actionBusy; stop.Enabled = false; save.Enabled = node is not null && !actionBusy;
        actionMessage = "TX gestoppt; letzter Node-Wert bleibt bestehen.";
    }
    private async Task PollOutput()
    {
        // The node is queried only while the feedback view is selected, and never twice at once.
        if (view.SelectedIndex != 2 || node is null || polling) return; polling = true;
        try { feedback = await manager.ReadOutputAsync(node); feedbackTime = DateTimeOffset.Now; feedbackError = ""; }
        catch (Exception ex) { feedbackError = ex.Message; }
        finally { polling = false; }
    }
    private void PaintMonitor()
    {
        DmxFrame? frame = null;
        lock (rxLock)
        {
            // Sources are added to the list as they appear and are cleared only when the universe
            // changes.
            foreach (string key in received.Keys) if (!source.Items.Contains(key)) source.Items.Add(key);
            if (source.SelectedIndex < 0 && source.Items.Count > 0) source.SelectedIndex = 0; if (source.SelectedItem is string selected) received.TryGetValue(selected, out frame);
        }
        // Index 1 computes the preview fresh, index 2 shows the last node read, and any other
        // index shows the selected source's frame; null means there is nothing to show.
        byte[]? current = view.SelectedIndex switch { 1 => DmxCodec.Scale(levels, (int)master.Value, blackout.Checked), 2 => feedback, _ => frame?.Levels };
        // Received frames and node feedback go stale after 3 seconds; the preview never does.
        bool stale = view.SelectedIndex == 0 ? (frame is null || (DateTimeOffset.Now - frame.Time).TotalSeconds > 3) : view.SelectedIndex == 2 && (DateTimeOffset.Now - feedbackTime).TotalSeconds > 3;
        for (int i = 0; i < 512; i++)
        {
            // Cells are written only when their value changes, and "–" marks missing data.
            DataGridViewCell cell = monitor.Rows[i / 16].Cells[i % 16]; object? value = current is null ? "–" : (int)current[i]; if (!Equals(cell.Value, value)) cell.Value = value;
            // Non-zero levels shade from red 209 at value 3 down to red 125 at 255 (210 − 255/3),
            // with green and blue fixed. Missing or stale data is grey.
            Color color = stale || current is null ? Color.Gainsboro : current[i] == 0 ? Color.White : Color.FromArgb(210 - current[i] / 3, 240, 250);
            if (cell.Style.BackColor != color) cell.Style.BackColor = color; cell.ToolTipText = $"Kanal {i + 1}: {value}";
        }
        summary.Text = $"TX {(tx is not null && !tx.IsCompleted ? "LÄUFT" : "STOP")} {sentFrames} · RX {transport.Accepted} · verworfen {transport.Rejected}";
        status.Text = view.SelectedIndex == 0 ? (frame is null ? "RX: kein authentifiziertes Sig-Net-Levelpaket. Eigene TX-Pakete sind ausgeschlossen." : $"RX {(stale ? "VERALTET – letzter Wert" : "HMAC OK")} · {frame.Source} · U{frame.Universe} · {frame.Slots} Kanäle · Alter {(DateTimeOffset.Now - frame.Time).TotalSeconds:F1}s · Sequenz {frame.Sequence}") : view.SelectedIndex == 2 ? (node is not null ? $"Node-Ausgang {node.Ip} · {(stale ? "keine aktuelle Rückmeldung" : "512 Kanäle / HMAC OK")} · {feedbackError}" : "Zuerst im Hauptfenster einen Node auswählen.") : "TX-Vorschau: berechnete Faderwerte nach Master/Blackout; keine Empfangsbestätigung.";
        // The last action or error is appended to whichever view's status text is shown.
        if (actionMessage.Length > 0) status.Text += " · " + actionMessage;
    }
}
