using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace PrintingPro;

public sealed class MainForm : Form
{
    /// <summary>
    /// Every read and write of settings, models, rules, templates, packages, events and audit rows
    /// in this form goes through this store.
    /// </summary>
    private readonly Store store;
    /// <summary>
    /// The signed-in user: Role decides which pages exist, and Login is recorded on every package
    /// event and saved record.
    /// </summary>
    private readonly User user;

    /// <summary>
    /// Set to true only by the Sign out entry, just before Close, so the caller can tell a sign-out
    /// apart from an ordinary window close.
    /// </summary>
    public bool LogoutRequested { get; private set; }
    /// <summary>
    /// This is an exact, case-sensitive comparison with the role text "Admin"; any other role is
    /// treated as an operator.
    /// </summary>
    private bool Admin => user.Role == "Admin";

    /// <summary>
    /// The single host for page content; Navigate disposes its children and the page builders add
    /// new ones.
    /// </summary>
    private readonly Panel content = new() { Dock = DockStyle.Fill, Padding = new(10) };
    /// <summary>
    /// A header label shared by all pages; both Navigate and BuildProductionDashboard overwrite its
    /// text.
    /// </summary>
    private readonly Label title = Ui.Label("Operator / Package Printing", 18);

    /// <summary>
    /// Holds the carton being collected, or the last completed one, which stays in place until the
    /// next scan discards it; null when there is none.
    /// </summary>
    private Package? package;
    /// <summary>
    /// True while a scan or print is running or queued; it blocks navigation, closing, model
    /// changes and cancellation.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The open serial scanner, if any; data handlers compare against this reference so lines from
    /// a replaced port are ignored.
    /// </summary>
    private SerialPort? scanner;
    /// <summary>
    /// Holds partial serial input until a terminator arrives; it is only touched under serialLock
    /// because DataReceived fires on a worker thread.
    /// </summary>
    private string serialBuffer = "";
    private readonly object serialLock = new();
    /// <summary>
    /// A single permit, so only one AcceptScan or PrintCurrent body runs at a time; the others wait
    /// asynchronously at WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Counts AcceptScan calls that have started but not finished, so busy stays true until every
    /// queued scan has drained.
    /// </summary>
    private int pendingScans;
    private ComboBox? modelChoice;
    private TextBox? scanBox;
    private Label? progress, message;
    private DataGridView? scanGrid;
    private Button? reprint, retry, cancel;
    private DashboardCard? cartonCard, cartonsCard, piecesCard;
    private ScanProgressRing? scanRing;
    private Label? remainingLabel, scanSummary;
    /// <summary>
    /// The label designer currently on screen; LeaveDesigner asks about its unsaved edits before
    /// any page change or close.
    /// </summary>
    private LabelDesigner? activeDesigner;
    /// <summary>
    /// "Auto" means the model is detected from the first barcode's Contains text; otherwise this
    /// holds a model name. It survives page rebuilds.
    /// </summary>
    private string selectedModel = "Auto";
    /// <summary>
    /// One of Today, This week or This month; it is passed to Store.ProductionTotals for the two
    /// total cards.
    /// </summary>
    private string reportingPeriod = "Today";
    /// <summary>
    /// Maps page name to nav button, for SelectNavigation highlighting and for resizing when the
    /// menu collapses.
    /// </summary>
    private readonly Dictionary<string, Button> navButtons = new();

    /// <summary>
    /// Builds the shell, restores an unfinished saved carton if there is one, opens the operator
    /// page and guards window closing.
    /// </summary>
    public MainForm(Store store, User user)
    {
        this.store = store;
        this.user = user;
        Text = "BrineDor • Review build";
        Size = new(1600, 950);
        MinimumSize = new(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = Ui.Background;
        BuildShell();
        // Store.Packages("") is searched for the first package in any unfinished status, so a
        // carton interrupted by a restart resumes.
        var saved = store.Packages("").FirstOrDefault(x => x.Status is "Collecting" or "Ready to print" or "Printing" or "Print failed / uncertain");
        if (saved != null)
        {
            package = saved;
            // Printing is only saved between the two SavePackage calls in PrintPackage, so finding
            // it here means the outcome is unknown; it is marked as uncertain so the operator must
            // retry or reprint.
            if (package.Status == "Printing")
            {
                package.Status = "Print failed / uncertain";
                store.SavePackage(package);
            }
        }
        // OperatorPage is called directly rather than through Navigate, because no page exists yet
        // to dispose and no designer or scanner to close.
        OperatorPage();
        // Closing is refused while an operation is busy or when the user keeps unsaved designer
        // edits; the port is disposed only when the close goes ahead.
        FormClosing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
                MessageBox.Show("Please wait for the current scan or print attempt.");
                return;
            }
            if (!LeaveDesigner())
            {
                e.Cancel = true;
                return;
            }
            scanner?.Dispose();
        };
    }

    /// <summary>
    /// Shows a message and returns false while busy; both Navigate and Sign out depend on it.
    /// </summary>
    private bool CanLeave()
    {
        if (busy)
        {
            MessageBox.Show("Please wait for the current operation.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks run first, so a refused leave changes nothing. Then the designer and serial port are
    /// released, the nav highlight and title are updated, the old page is disposed and the new one
    /// is built. OperatorPage reopens the scanner, so switching to it always gets a fresh port.
    /// </summary>
    private void Navigate(string name, Action action)
    {
        if (!CanLeave() || !LeaveDesigner()) return;
        // Clearing the reference lets LeaveDesigner pass at once on later checks instead of
        // prompting about a disposed designer.
        activeDesigner?.Dispose();
        activeDesigner = null;
        scanner?.Dispose();
        scanner = null;
        SelectNavigation(name);
        title.Text = name;
        // The old page is disposed, not just removed, so its handles and the dashboard timer go.
        foreach (var page in content.Controls.Cast<Control>().ToList()) page.Dispose();
        action();
    }

    /// <summary>
    /// Builds the scanning dashboard, then adds the keyboard handler, the scan grid, the carton
    /// buttons, the first refresh, the serial scanner and the initial focus.
    /// </summary>
    private void OperatorPage()
    {
        var layout = BuildProductionDashboard();
        scanBox!.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from reaching the text box, so it adds no newline and makes
                // no beep.
                e.SuppressKeyPress = true;
                var barcode = scanBox.Text.Trim();
                // The box is cleared before awaiting, so the next barcode can be typed or wedged
                // in while this one waits for the gate.
                scanBox.Clear();
                await AcceptScan(barcode);
            }
        };
        scanGrid = Ui.Grid();
        scanGrid.AccessibleName = "Accepted product barcodes";
        layout.Controls.Add(scanGrid, 0, 4);
        var buttons = Ui.Row();
        // Reprint and Retry both go through PrintCurrent, which ignores the press while busy or
        // when no package exists.
        reprint = Ui.Button("Reprint", () => PrintCurrent("Reprint"));
        retry = Ui.Button("Retry / print", () => PrintCurrent("Retry"));
        buttons.Controls.Add(reprint);
        buttons.Controls.Add(retry);
        buttons.Controls.Add(Ui.Button("View label", () =>
        {
            // A null LabelSnapshot means no label has been fixed for this package yet, so there is
            // nothing to preview.
            if (package?.LabelSnapshot == null) throw new Exception("Complete a package first.");
            ShowLabel(package);
        }));
        cancel = Ui.Button("Cancel package", () =>
        {
            if (busy) throw new Exception("Wait for the current operation.");
            if (package == null) return;
            // Store.CanCancel decides this; the message ties refusal to a serial already being
            // reserved for the package.
            if (!Store.CanCancel(package)) throw new Exception("A package with a reserved serial cannot be cancelled.");
            if (MessageBox.Show("Cancel this package? Its scans will remain in history.", "Cancel package", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // The package is cleared after cancelling, so the next scan starts a new carton
                // with model detection.
                store.CancelPackage(package, user.Login);
                package = null;
                UpdateOperator();
            }
        });
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons, 0, 5);

        UpdateOperator();
        OpenScanner();
        // When the window already exists, focus is deferred with BeginInvoke until after the
        // current layout; otherwise it waits for Shown.
        if (IsHandleCreated)
            BeginInvoke(() => scanBox.Focus());
        else
            Shown += (_, _) => scanBox?.Focus();
    }

    /// <summary>
    /// Creates the six-row dashboard: model/period bar (52), cards (114), progress ring panel
    /// (218), grid caption (34), scan grid (fills), buttons (48). OperatorPage adds the grid to row
    /// 4 and the buttons to row 5.
    /// </summary>
    private TableLayoutPanel BuildProductionDashboard()
    {
        content.Controls.Clear();
        title.Text = "Production dashboard";

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Margin = Padding.Empty };
        foreach (var height in new[] { 52, 114, 218, 34 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        content.Controls.Add(layout);

        var choices = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        choices.Controls.Add(Ui.Label("MODEL", 10));
        // The list is "Auto" followed by the active model names, with the remembered selectedModel
        // preselected.
        modelChoice = Ui.Combo(new[] { "Auto" }.Concat(store.All<ProductModel>("model").Where(x => x.Active).Select(x => x.Name)), selectedModel);
        modelChoice.Width = 190;
        modelChoice.SelectedIndexChanged += (_, _) =>
        {
            selectedModel = modelChoice.Text;
            // Only refreshes when a live dashboard exists, so a selection change while the page is
            // being built or torn down does nothing.
            if (scanRing != null && !scanRing.IsDisposed) UpdateOperator();
        };
        choices.Controls.Add(modelChoice);
        var periodChoice = Ui.Combo(new[] { "Today", "This week", "This month" }, reportingPeriod);
        periodChoice.Width = 135;
        periodChoice.AccessibleName = "Dashboard reporting period";
        choices.Controls.Add(periodChoice);
        periodChoice.SelectedIndexChanged += (_, _) =>
        {
            reportingPeriod = periodChoice.Text;
            UpdateProductionDashboard();
        };
        // The printer caption is read from settings once at build time; it only changes when the
        // page is rebuilt.
        var printerLabel = Ui.Label(store.Settings.PrintMode == "Preview only"
            ? "PREVIEW ONLY · no physical printing" : "PRINTER · " + store.Settings.Printer, 9);
        printerLabel.ForeColor = Ui.Muted;
        choices.Controls.Add(printerLabel);
        layout.Controls.Add(choices, 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        foreach (var width in new[] { 42f, 29f, 29f })
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        cartonCard = new DashboardCard("CURRENT CARTON / SERIAL", Ui.Blue);
        cartonsCard = new DashboardCard("COMPLETED TODAY", Ui.Green);
        piecesCard = new DashboardCard("PACKED TODAY", Ui.Orange);
        cards.Controls.Add(cartonCard, 0, 0);
        cards.Controls.Add(cartonsCard, 1, 0);
        cards.Controls.Add(piecesCard, 2, 0);
        layout.Controls.Add(cards, 0, 1);

        var ring = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Ui.Panel, Padding = new(12), Margin = new(0, 10, 0, 4) };
        ring.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 204));
        ring.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var ringStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        ringStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        ringStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        scanRing = new ScanProgressRing { Dock = DockStyle.Fill, BackColor = Ui.Panel };
        ringStack.Controls.Add(scanRing, 0, 0);
        remainingLabel = Ui.Label("Select a model", 10);
        remainingLabel.AutoSize = false;
        remainingLabel.Dock = DockStyle.Fill;
        remainingLabel.TextAlign = ContentAlignment.MiddleCenter;
        remainingLabel.Margin = Padding.Empty;
        ringStack.Controls.Add(remainingLabel, 0, 1);
        ring.Controls.Add(ringStack, 0, 0);

        var scanDetails = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new(14, 0, 0, 0) };
        scanDetails.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        scanDetails.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        scanDetails.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        scanDetails.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
        progress = Ui.Label("Scan the next piece", 16);
        progress.Dock = DockStyle.Fill;
        progress.AutoSize = false;
        scanDetails.Controls.Add(progress, 0, 0);
        scanBox = Ui.Text("");
        scanBox.Dock = DockStyle.Fill;
        scanBox.Font = new Font("Segoe UI", 18);
        scanBox.PlaceholderText = "Scan barcode, then press Enter";
        scanBox.AccessibleName = "Product barcode";
        scanDetails.Controls.Add(scanBox, 0, 1);
        message = Ui.Label(package == null ? "Ready · scan the first product."
            : "Saved carton restored. Continue scanning or resolve its print status.", 11);
        message.AutoSize = false;
        message.Dock = DockStyle.Fill;
        message.TextAlign = ContentAlignment.MiddleLeft;
        scanDetails.Controls.Add(message, 0, 2);
        scanSummary = Ui.Label("", 9);
        scanSummary.AutoSize = false;
        scanSummary.Dock = DockStyle.Fill;
        scanSummary.ForeColor = Ui.Muted;
        scanDetails.Controls.Add(scanSummary, 0, 3);
        ring.Controls.Add(scanDetails, 1, 0);
        layout.Controls.Add(ring, 0, 2);

        var scanTitle = Ui.Label("CURRENT CARTON SCANS", 10);
        scanTitle.ForeColor = Ui.Muted;
        scanTitle.Dock = DockStyle.Fill;
        layout.Controls.Add(scanTitle, 0, 3);

        // Refreshes the totals every 30 000 ms, skipping ticks while busy or when the layout is
        // detached or disposed.
        var timer = new System.Windows.Forms.Timer { Interval = 30000 };
        timer.Tick += (_, _) =>
        {
            if (!busy && !layout.IsDisposed && layout.Parent != null)
                Ui.Guard(UpdateProductionDashboard);
        };
        // Stopping when the layout leaves its parent, and disposing with the layout, means
        // Navigate's disposal of the page also ends the timer.
        layout.ParentChanged += (_, _) =>
        {
            if (layout.Parent == null) timer.Stop();
        };
        layout.Disposed += (_, _) => timer.Dispose();
        timer.Start();
        return layout;
    }

    /// <summary>
    /// Picks a model in this order: the package's model, then the selected name, then (for Auto
    /// with exactly one active model) that model. Take(2) is enough to tell one model from several.
    /// With only A active, Auto shows A's quantity; with A and B active, the target stays 0.
    /// </summary>
    private void UpdateProductionDashboard()
    {
        if (scanRing == null || scanRing.IsDisposed) return;
        var settings = store.Settings;
        var model = package?.Model ?? store.Get<ProductModel>("model", selectedModel);
        if (model == null && selectedModel == "Auto")
        {
            var activeModels = store.All<ProductModel>("model").Where(m => m.Active).Take(2).ToList();
            if (activeModels.Count == 1) model = activeModels[0];
        }
        var scanned = package?.Items.Count ?? 0;
        var target = model?.Quantity ?? 0;
        // With no model the target is 0, and the ring and label show "Scan to detect model"
        // instead of a count.
        scanRing.SetProgress(scanned, target);
        // For example, target 8 with 5 scanned gives "3 pieces remaining"; equal counts give "All
        // pieces scanned".
        remainingLabel!.Text = target == 0 ? "Scan to detect model"
            : scanned == target ? "All pieces scanned" : $"{target - scanned} pieces remaining";
        progress!.Text = package == null ? "Scan the first piece"
            : package.Status == "Collecting" ? "Scan the next piece" : package.Status;
        // Red marks an uncertain print and green marks a completed print or preview; every other
        // state uses the normal ink colour.
        progress.ForeColor = package?.Status == "Print failed / uncertain" ? Ui.Red
            : package?.Status is "Sent to printer" or "Preview completed" ? Ui.Green : Ui.Ink;
        // The caption changes from NEXT to CURRENT once the package has a serial.
        cartonCard!.Caption = string.IsNullOrEmpty(package?.Serial) ? "NEXT CARTON / SERIAL" : "CURRENT CARTON / SERIAL";
        cartonCard.Value = package?.Serial ?? "";
        if (cartonCard.Value.Length == 0)
        {
            // Without a real serial, the next one is predicted from the package's saved rule
            // snapshot, or else from the model's current rule; "—" is shown when there is no model
            // or no rule.
            var rule = model != null ? package?.SerialRuleSnapshot ?? store.Get<SerialRule>("serial", model.SerialRule) : null;
            cartonCard.Value = rule != null ? store.PeekNextSerial(rule, model!.Name, null, package?.Id) : "—";
        }
        cartonCard.Detail = model == null ? "Auto · waiting for model" : $"Model {model.Name} · {target} pieces per carton";
        var preview = settings.PrintMode == "Preview only";
        // Preview mode passes true, and the captions change to PREVIEW so preview cartons are not
        // shown as production.
        var totals = store.ProductionTotals(settings.Station, preview, reportingPeriod);
        cartonsCard!.Caption = preview ? "PREVIEW CARTONS" : "COMPLETED " + reportingPeriod.ToUpperInvariant();
        cartonsCard.Value = totals.CartonCount.ToString("N0");
        cartonsCard.Detail = reportingPeriod + " · this station";
        piecesCard!.Caption = preview ? "PREVIEW PIECES" : "PACKED " + reportingPeriod.ToUpperInvariant();
        piecesCard.Value = totals.PieceCount.ToString("N0");
        piecesCard.Detail = preview ? "Preview runs only" : "Pieces in completed cartons";
        scanSummary!.Text = model == null ? "Select a model or scan to detect it"
            : "Duplicates: " + (model.AllowDuplicateInPackage ? "allowed" : "blocked") + " in carton · History: "
              + (model.BlockPreviouslyPacked ? "blocked" : "not checked");
    }

    /// <summary>
    /// Rebinds the scan grid only when needed, then refreshes the dashboard and sets which carton
    /// controls are enabled or visible according to busy and the package status.
    /// </summary>
    private void UpdateOperator()
    {
        if (scanGrid == null || scanGrid.IsDisposed) return;
        // The key is (package id, item count). The grid is rebound only when either changes, for
        // example when a fourth item arrives, which avoids resetting scroll on every refresh.
        var key = (package?.Id, package?.Items.Count ?? 0);
        if (!Equals(scanGrid.Tag, key))
        {
            scanGrid.DataSource = package?.Items.Select((x, i) => new { No = i + 1, x.Barcode, Scanned = x.Time.ToString("HH:mm:ss"), x.Validation }).ToList();
            scanGrid.Tag = key;
        }
        // Rebinding regenerates the columns, so the fixed widths for No and Scanned are applied
        // again whenever those columns exist.
        if (scanGrid.Columns.Contains("No"))
        {
            scanGrid.Columns["No"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            scanGrid.Columns["No"].Width = 65;
            scanGrid.Columns["Scanned"].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            scanGrid.Columns["Scanned"].Width = 115;
        }
        UpdateProductionDashboard();
        // The model can only be changed while idle and while no carton is open (no package, or a
        // completed one).
        modelChoice!.Enabled = !busy && (package == null || package.Status is "Sent to printer" or "Preview completed");
        reprint!.Visible = package?.Status is "Sent to printer" or "Preview completed";
        // Retry shows only for a full carton that has not completed, for example after "Print
        // failed / uncertain".
        retry!.Visible = package != null && package.Items.Count == package.Model.Quantity && package.Status is not "Sent to printer" and not "Preview completed";
        cancel!.Enabled = !busy && package != null && Store.CanCancel(package);
        // The scan box stays enabled even while busy, so keyboard scans keep queuing behind the
        // gate rather than being lost.
        scanBox!.Enabled = true;
        scanBox.Focus();
    }
    /// <summary>
    /// Handles one barcode from start to finish. It raises pendingScans and busy before waiting so
    /// the UI locks at once. Under the gate it validates, appends and saves, and prints when the
    /// carton is full. Any rejection is shown and logged, and the finally block always balances the
    /// counter and the gate.
    /// </summary>
    private async Task AcceptScan(string barcode)
    {
        // Empty input, such as a bare Enter or a blank serial line, is ignored without touching
        // the counters.
        if (barcode.Length == 0) return;
        pendingScans++;
        busy = true;
        UpdateOperator();
        await operationGate.WaitAsync();
        try
        {
            // A completed carton is dropped here, so the first scan after completion starts a new
            // package and may detect a different model.
            if (package?.Status is "Sent to printer" or "Preview completed") package = null;
            // A full carton that has not completed (failed or uncertain print) blocks new scans.
            // With no package, the lifted comparison is false.
            if (package?.Items.Count >= package?.Model.Quantity)
                throw new Exception("Resolve the current print attempt before starting another package.");
            if (package == null)
            {
                var models = store.All<ProductModel>("model").Where(x => x.Active).ToList();
                var choice = modelChoice!.Text;
                // Auto matches models whose non-empty Contains text appears anywhere in the
                // barcode, ignoring case; a named choice matches by exact name. For example,
                // "TSTA01" with Contains values TSTA and TSTB matches only TSTA.
                var matches = choice == "Auto"
                    ? models.Where(x => x.Contains.Length > 0 && barcode.Contains(x.Contains, StringComparison.OrdinalIgnoreCase)).ToList()
                    : models.Where(x => x.Name == choice).ToList();
                if (matches.Count != 1) throw new Exception(matches.Count == 0 ? "No matching model. Configure Model Settings first." : "Barcode matches multiple models. Correct the model rules.");
                // The barcode is checked against the chosen model before the package exists, so a
                // rejected first scan leaves package null.
                Validation.Local(matches[0], barcode);
                package = new Package { Model = matches[0], Operator = user.Login, Station = store.Settings.Station, SerialRuleSnapshot = store.Get<SerialRule>("serial", matches[0].SerialRule) };
            }
            // This runs for every scan, including a first scan already checked above, so every
            // item is validated against the package's own model.
            Validation.Local(package.Model, barcode);
            if (!package.Model.AllowDuplicateInPackage && package.Items.Any(x => x.Barcode == barcode)) throw new Exception("This barcode is already in the current package.");
            // The history check excludes the current package id. Because the package was already
            // created above, a rejected first scan leaves an empty new carton.
            if (package.Model.BlockPreviouslyPacked && store.PreviouslyPacked(barcode, package.Id)) throw new Exception("This barcode is already recorded in another package.");
            // The lambda captures this model object rather than reading the package field from the
            // worker thread.
            var snapshot = package.Model;
            // The interlock check runs off the UI thread. WaitAsync fails with TimeoutException
            // after 5 seconds but does not stop the background check.
            var interlock = await Task.Run(() => Validation.Interlock(snapshot, barcode)).WaitAsync(TimeSpan.FromSeconds(5));
            package.Items.Add(new ScanItem(barcode, DateTime.Now, interlock));
            // If saving fails, the item just added is removed so memory matches the database, and
            // the exception is rethrown to the rejection handler.
            try { store.SavePackage(package); }
            catch { package.Items.RemoveAt(package.Items.Count - 1); throw; }
            store.Event(package, user.Login, "Scan accepted", barcode);
            message!.Text = "Accepted • " + barcode;
            message.ForeColor = Ui.Green;
            // Printing happens while the gate is still held, so scans queued behind this one wait
            // until the print attempt ends.
            if (package.Items.Count == package.Model.Quantity)
                await PrintPackage("Initial print");
        }
        catch (Exception exception)
        {
            // Timeouts get a fixed message; all other failures show their own text. A rejection
            // event is logged only when a package exists, and a logging failure is absorbed by
            // Ui.Guard.
            message!.Text = exception is TimeoutException ? "Previous-stage check timed out." : exception.Message;
            message.ForeColor = Ui.Red;
            if (package != null) Ui.Guard(() => store.Event(package, user.Login, "Scan rejected", barcode + " • " + message.Text));
        }
        finally
        {
            // busy is recomputed from pendingScans rather than cleared, so it stays true while
            // other scans still wait for the gate.
            pendingScans--;
            busy = pendingScans > 0;
            operationGate.Release();
            UpdateOperator();
        }
    }

    /// <summary>
    /// Runs a manual print under the same gate as scans; a press while busy or without a package is
    /// ignored.
    /// </summary>
    private async Task PrintCurrent(string action)
    {
        if (busy || package == null) return;
        busy = true;
        UpdateOperator();
        await operationGate.WaitAsync();
        try { await PrintPackage(action); }
        finally { busy = pendingScans > 0; operationGate.Release(); UpdateOperator(); }
    }

    /// <summary>
    /// Chooses the command to send and changes the package. "Reprint" sets PendingPrintIsReprint,
    /// and the flag stays set, so a later Retry also sends the reprint command. Without the flag,
    /// the stored Command is returned. The reprint command is built once and cached, so the first
    /// Reprint builds and stores it and later ones return the same text.
    /// </summary>
    internal static string PreparePrintCommand(Package p, AppSettings settings, string action)
    {
        if (action == "Reprint") p.PendingPrintIsReprint = true;
        if (!p.PendingPrintIsReprint) return p.Command;
        if (p.ReprintCommand.Length == 0)
            p.ReprintCommand = Printer.Build(p, settings, true);
        return p.ReprintCommand;
    }

    /// <summary>
    /// Prints or previews the current carton. The serial and label are fixed only while Serial is
    /// still empty, so Retry and Reprint reuse the same serial. Status is saved as Printing before
    /// sending and saved again with the result. Any failure in any step leaves "Print failed /
    /// uncertain".
    /// </summary>
    private async Task PrintPackage(string action)
    {
        if (package == null) return;
        try
        {
            var s = store.Settings;
            if (package.Serial == "")
            {
                // The rule copied when the package was created takes priority; the model's current
                // rule is used only when no copy was saved.
                var rule = package.SerialRuleSnapshot
                    ?? store.Get<SerialRule>("serial", package.Model.SerialRule)
                    ?? throw new Exception("Serial rule missing.");
                var template = store.Get<LabelTemplate>("template", package.Model.Template)
                    ?? throw new Exception("Template missing.");
                // Store.FinalizePackage receives the rule, template and settings while the serial
                // is still empty; after it returns, the checks here are skipped for retries.
                store.FinalizePackage(package, rule, template, s);
            }
            // This call may set PendingPrintIsReprint, so the event text below reads the flag only
            // after it.
            var printCommand = PreparePrintCommand(package, s, action);
            store.Event(package, user.Login, action + " requested", s.PrintMode + " / " + s.Printer + (package.PendingPrintIsReprint ? " / Reprint" : " / Original"));
            package.Status = "Printing";
            store.SavePackage(package);
            UpdateOperator();
            // Preview-only mode sends nothing; the carton is marked complete straight away.
            if (s.PrintMode == "Preview only") package.Status = "Preview completed";
            else { await Task.Run(() => Printer.Send(s.Printer, printCommand)); package.Status = "Sent to printer"; }
            store.SavePackage(package);
            store.Event(package, user.Login, action, package.Status);
            message!.Text = package.Serial + " • " + package.Status;
            message.ForeColor = Ui.Green;
        }
        catch (Exception exception)
        {
            package.Status = "Print failed / uncertain";
            // Saving the failed status and logging the error are both guarded, so a database
            // failure here does not hide the original error message.
            Ui.Guard(() => { store.SavePackage(package); store.Event(package, user.Login, "Print error", exception.Message); });
            message!.Text = exception.Message;
            message.ForeColor = Ui.Red;
        }
        finally { UpdateOperator(); }
    }
    /// <summary>
    /// Always disposes any previous port and clears the buffer first, then opens a new port only
    /// when the scanner setting is "Serial COM". Parse or open failures are shown in the message
    /// label instead of being thrown.
    /// </summary>
    private void OpenScanner()
    {
        scanner?.Dispose();
        scanner = null;
        lock (serialLock) serialBuffer = "";
        var settings = store.Settings;
        if (settings.Scanner != "Serial COM") return;
        try
        {
            // Parity and StopBits are parsed from their enum names as stored in settings, for
            // example "None" and "One".
            var port = new SerialPort(settings.Port, settings.Baud, Enum.Parse<Parity>(settings.Parity), settings.DataBits,
                Enum.Parse<StopBits>(settings.StopBits));
            scanner = port;
            // CR, LF and Tab map to their characters; any other value, including CRLF, uses
            // "\r\n".
            var term = settings.Terminator switch { "CR" => "\r", "LF" => "\n", "Tab" => "\t", _ => "\r\n" };
            // Runs on a serial worker thread. It appends the new data and cuts off every complete
            // line at the terminator. Each line is posted to the UI thread. For example, with
            // CRLF, "ABC\r\nDE" posts "ABC" and keeps "DE" for the next read.
            port.DataReceived += (_, _) =>
            {
                try
                {
                    lock (serialLock)
                    {
                        serialBuffer += port.ReadExisting();
                        // If more than 8192 characters build up without a terminator, for example
                        // because the terminator setting is wrong, the whole buffer is discarded.
                        if (serialBuffer.Length > 8192) { serialBuffer = ""; return; }
                        int split;
                        while ((split = serialBuffer.IndexOf(term, StringComparison.Ordinal)) >= 0)
                        {
                            var value = serialBuffer[..split].Trim();
                            serialBuffer = serialBuffer[(split + term.Length)..];
                            // Lines that arrive after the form is disposed, or before its handle
                            // exists, are dropped because BeginInvoke needs a window handle.
                            if (!IsDisposed && IsHandleCreated)
                                BeginInvoke(async () => { if (ReferenceEquals(scanner, port)) await AcceptScan(value); });
                        }
                    }
                }
                catch (InvalidOperationException) { }
                catch (IOException) { }
            };
            port.Open();
            message!.Text = "Serial scanner connected: " + settings.Port;
        }
        catch (Exception exception)
        {
            message!.Text = "Scanner connection: " + exception.Message;
            message.ForeColor = Ui.Red;
        }
    }

    /// <summary>
    /// Opens a modal preview of the package's fixed label. It works on LabelDesign.Copy(p), so
    /// switching between Original and Reprint only changes the copy, never the real package.
    /// </summary>
    private void ShowLabel(Package p)
    {
        using var dialog = new Form { Text = "Label preview • " + p.Serial, Width = 940, Height = 670, StartPosition = FormStartPosition.CenterParent };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(220, 226, 234) };
        var preview = LabelDesign.Copy(p);
        // The dialog starts in Reprint when a reprint is pending or the package's PreviewReprint
        // flag is set.
        var mode = Ui.Combo(new[] { "Original", "Reprint" }, p.PendingPrintIsReprint || p.PreviewReprint ? "Reprint" : "Original");
        mode.Dock = DockStyle.Top;
        mode.AccessibleName = "Label preview mode";
        preview.PreviewReprint = mode.Text == "Reprint";
        mode.SelectedIndexChanged += (_, _) =>
        {
            preview.PreviewReprint = mode.Text == "Reprint";
            panel.Invalidate();
        };
        // Each repaint draws the copy's LabelSnapshot with the current PreviewReprint flag;
        // changing the mode invalidates the panel to redraw.
        panel.Paint += (_, e) => DrawLabel(e.Graphics, preview.LabelSnapshot, preview, panel.ClientRectangle);
        // The fill panel is added first, so WinForms docks it last and it takes the space left by
        // the top combo and bottom note.
        dialog.Controls.Add(panel);
        dialog.Controls.Add(mode);
        var note = Ui.Label("Encoded preview • printer fonts / QR encoding may differ; verify with a trial print.", 10);
        note.Dock = DockStyle.Bottom;
        dialog.Controls.Add(note);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Scales the label to fit the bounds, keeping a 25-pixel top-left margin and reserving 55
    /// pixels of width and 65 of height. For example, 900×600 bounds with a 100×60 label give
    /// min(845/100, 535/60) = 8.45.
    /// </summary>
    internal static void DrawLabel(Graphics g, LabelTemplate label, Package p, Rectangle bounds)
    {
        float scale = Math.Min((bounds.Width - 55) / (float)label.Width, (bounds.Height - 65) / (float)label.Height);
        // Bounds smaller than the reserved margins give a zero or negative scale, and nothing is
        // drawn.
        if (scale <= 0) return;
        // The graphics state is saved and restored so the translate and scale do not affect the
        // caller's later painting.
        var state = g.Save();
        g.TranslateTransform(25, 25);
        g.ScaleTransform(scale, scale);
        g.FillRectangle(Brushes.White, 0, 0, (float)label.Width, (float)label.Height);
        LabelDesign.Draw(g, label, p, false);
        g.Restore(state);
    }

    /// <summary>
    /// Shows the form and visits each page through Navigate, the same path the nav buttons use,
    /// saving one PNG per page into the directory. It adds shots of each Model settings tab, the
    /// two counter tabs of the serial editor, and the model page at minimum size, then restores the
    /// size and hides the form.
    /// </summary>
    internal void VerifyScreens(string directory)
    {
        Directory.CreateDirectory(directory);
        Show();
        foreach (var (name, action) in new (string Name, Action Action)[]
        {
            ("Operator station", OperatorPage),
            ("General settings", GeneralPage),
            ("Model settings", ModelsPage),
            ("Label designer", () => TemplateEditor(store.Get<LabelTemplate>("template", "Standard package"))),
            ("Serial rules", SerialPage),
            ("Users", UsersPage),
            ("Package logs", LogsPage),
            ("Backup & audit", BackupPage),
            ("Import export", ModelTransferPage)
        })
        {
            Navigate(name, action);
            PerformLayout();
            // DoEvents lets layout and painting finish before DrawToBitmap captures the window.
            Application.DoEvents();
            using var image = new Bitmap(Width, Height);
            DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
            image.Save(Path.Combine(directory, name + ".png"));

            if (name == "Model settings")
            {
                // The tab buttons are found by their text among all descendants and collected into
                // a list first, so clicking them cannot change the sequence being iterated.
                foreach (var tab in Descendants(content).OfType<Button>()
                    .Where(b => b.Text is "Barcode rules" or "Interlocking" or "Package label" or "Rule test").ToList())
                {
                    tab.PerformClick();
                    Application.DoEvents();
                    using var modelImage = new Bitmap(Width, Height);
                    DrawToBitmap(modelImage, new Rectangle(0, 0, Width, Height));
                    modelImage.Save(Path.Combine(directory, "Model-" + tab.Text + ".png"));
                }
            }
        }
        Navigate("Serial rules", () => SerialEditor(store.Get<SerialRule>("serial", "Daily package")));
        foreach (var tabName in new[] { "Automatic reset", "Manual reset" })
        {
            // Single throws if a tab button is missing or appears twice, which fails the run
            // instead of saving the wrong screen.
            Descendants(content).OfType<Button>().Single(b => b.Text == tabName).PerformClick();
            Application.DoEvents();
            using var counterImage = new Bitmap(Width, Height);
            DrawToBitmap(counterImage, new Rectangle(Point.Empty, Size));
            counterImage.Save(Path.Combine(directory, "Counter-" + tabName + ".png"));
        }
        // The form is captured at MinimumSize to record the smallest allowed layout, then returned
        // to 1600×950.
        Size = MinimumSize;
        Navigate("Model settings", ModelsPage);
        Application.DoEvents();
        using var responsiveImage = new Bitmap(Width, Height);
        DrawToBitmap(responsiveImage, new Rectangle(0, 0, Width, Height));
        responsiveImage.Save(Path.Combine(directory, "Minimum-window.png"));
        Size = new(1600, 950);
        Hide();
    }

    /// <summary>
    /// Self-test of the scanning cycle: it saves test rules and models, feeds barcodes through
    /// AcceptScan while pumping messages, and throws on the first expectation that fails. It covers
    /// model detection, mixed and duplicate rejection, completion, reprint, queuing behind a held
    /// gate, dashboard totals and serial advance.
    /// </summary>
    internal void VerifyOperatorCycle()
    {
        Show();
        Application.DoEvents();
        store.Save<SerialRule>("serial", "Cycle serial", new() { Name = "Cycle serial", Prefix = "CYCLE" }, "test");
        var ma = new ProductModel { Name = "Cycle A", Contains = "TSTA", Sample = "TSTA01", Quantity = 2, SerialRule = "Cycle serial" };
        var mb = new ProductModel { Name = "Cycle B", Contains = "TSTB", Sample = "TSTB01", Quantity = 2, SerialRule = "Cycle serial" };
        store.Save("model", ma.Name, ma, "test");
        store.Save("model", mb.Name, mb, "test");
        package = null;
        Navigate("Operator", OperatorPage);
        string screenFolder;
        // AcceptScan's continuations are posted back to the UI thread, so the loop pumps messages
        // instead of blocking; GetResult rethrows any failure.
        void Scan(string value)
        {
            var task = AcceptScan(value);
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
        }
        Scan("TSTA01");
        if (package?.Items.Count != 1) throw new Exception("Operator first scan failed.");
        // The carton is already Cycle A, so this Cycle B barcode is expected to be rejected and
        // the count stays at 1.
        Scan("TSTB01");
        if (package.Items.Count != 1) throw new Exception("Mixed model entered package.");
        Scan("TSTA01");
        if (package.Items.Count != 1) throw new Exception("Duplicate entered package.");
        // The second valid piece reaches Quantity 2, so completion is expected to end in "Preview
        // completed" with a serial and a visible Reprint button.
        Scan("TSTA02");
        if (package.Status != "Preview completed" || package.Serial == "" || !reprint!.Visible)
            throw new Exception("Full package did not complete: " + package.Status + " / " + package.Serial + " / " + message?.Text + " / visible=" + reprint?.Visible);
        var completedSerial = package.Serial;
        var reprintTask = PrintCurrent("Reprint");
        while (!reprintTask.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
        reprintTask.GetAwaiter().GetResult();
        if (package.Serial != completedSerial) throw new Exception("Reprint changed serial.");
        // The first scan after completion drops the finished carton and starts a new one, detected
        // as Cycle B, with Reprint hidden again.
        Scan("TSTB01");
        if (package.Model.Name != "Cycle B" || package.Items.Count != 1 || reprint!.Visible)
            throw new Exception("Auto next-cycle behavior failed.");

        // Exercise a held worker: additional hardware events must remain
        // available at the operator prompt, queue in order, and keep
        // keyboard input enabled.
        operationGate.Wait();
        var queued = new[] { AcceptScan("TSTB02"), AcceptScan("TSTA03"), AcceptScan("TSTA03"), AcceptScan("TSTA04") };
        if (queued.Any(x => x.IsCompleted) || !busy || !scanBox!.Enabled)
            throw new Exception("Busy scans were dropped or keyboard input was disabled.");
        operationGate.Release();
        // After release, TSTB02 completes the B carton, TSTA03 starts an A carton, the second
        // TSTA03 is rejected as a duplicate, and TSTA04 completes it, leaving items [TSTA03,
        // TSTA04].
        var drain = Task.WhenAll(queued);
        var queueDeadline = DateTime.UtcNow.AddSeconds(15);
        while (!drain.IsCompleted && DateTime.UtcNow < queueDeadline) { Application.DoEvents(); Thread.Sleep(1); }
        if (!drain.IsCompleted) throw new Exception("Scan queue did not drain.");
        drain.GetAwaiter().GetResult();
        if (busy || pendingScans != 0 || package?.Status != "Preview completed"
            || !package.Items.Select(x => x.Barcode).SequenceEqual(new[] { "TSTA03", "TSTA04" }))
            throw new Exception("Queued scans lost order or failed to recover after a duplicate.");
        // Builds a fixed barcode text followed by the index zero-padded to six digits; for
        // example, i = 7 ends in 000007.
        static string Unit(int i) => "002754162620020HI604200926" + i.ToString("000000");
        void CaptureDashboard(string name)
        {
            Application.DoEvents();
            using var image = new Bitmap(Width, Height);
            DrawToBitmap(image, new Rectangle(Point.Empty, Size));
            image.Save(Path.Combine(screenFolder, name + ".png"));
        }
        // The carton holding TSTB02 must be stored as completed, and Cancel must be disabled for
        // the completed current package.
        if (store.Packages("TSTB02").Single().Status != "Preview completed" || cancel!.Enabled)
            throw new Exception("Queued package boundary or completed cancellation protection failed.");
        // Loads the model, serial rule and label fixtures from Carton523292 into the store, so the
        // following scans run against them.
        var realModel = Carton523292.Model();
        var realRule = Carton523292.Rule();
        var realLabel = Carton523292.Label();
        store.Save("model", realModel.Name, realModel, "test");
        store.Save("serial", realRule.Name, realRule, "test");
        store.Save("template", realLabel.Name, realLabel, "test");
        package = null;
        Navigate("Operator", OperatorPage);
        Scan(Unit(1));
        Scan(Unit(1));
        if (package?.Items.Count != 1) throw new Exception("Carton duplicate increased count.");
        for (int i = 2; i <= 5; i++) Scan(Unit(i));
        // After five pieces, the ring must show 5 of 8 and the carton card must show the predicted
        // next serial "81".
        if (scanRing!.Count != 5 || scanRing.Target != 8 || cartonCard!.Value != "81")
            throw new Exception($"Dashboard progress or predicted serial is incorrect: {scanRing?.Count}/{scanRing?.Target}, serial={cartonCard?.Value}, package={package?.Items.Count}, message={message?.Text}");
        screenFolder = Path.Combine(AppContext.BaseDirectory, "screen-checks");
        Directory.CreateDirectory(screenFolder);
        CaptureDashboard("Production-dashboard-5-of-8");
        var previousSize = Size;
        Size = MinimumSize;
        CaptureDashboard("Production-dashboard-minimum");
        Size = previousSize;
        // A repeated piece must leave the ring count at 5.
        Scan(Unit(1));
        if (scanRing.Count != 5) throw new Exception("Dashboard counted a duplicate scan.");
        for (int i = 6; i <= 7; i++) Scan(Unit(i));
        // With seven of eight pieces, the carton must still have no serial.
        if (package.Serial != "" || package.Items.Count != 7) throw new Exception("Carton completed before eight scans.");
        // Completing the carton must add exactly one carton and eight pieces to the preview
        // totals, and the reprint afterwards must add nothing.
        var beforeCompletion = store.ProductionToday(store.Settings.Station, true);
        Scan(Unit(8));
        var afterCompletion = store.ProductionToday(store.Settings.Station, true);
        if (afterCompletion.CartonCount != beforeCompletion.CartonCount + 1
            || afterCompletion.PieceCount != beforeCompletion.PieceCount + 8
            || scanRing.Count != 8)
            throw new Exception("Dashboard completion totals are incorrect.");
        var eightUnitReprint = PrintCurrent("Reprint");
        while (!eightUnitReprint.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
        eightUnitReprint.GetAwaiter().GetResult();
        var afterReprint = store.ProductionToday(store.Settings.Station, true);
        if (afterReprint.CartonCount != afterCompletion.CartonCount || afterReprint.PieceCount != afterCompletion.PieceCount)
            throw new Exception("Reprint inflated dashboard totals.");
        if (package.Serial != "81" || package.Status != "Preview completed" || package.Items.Count != 8) throw new Exception("Eight-unit carton did not complete.");
        // This barcode now belongs to a completed carton, so a new empty carton is created and the
        // history check rejects the scan, leaving 0 items.
        Scan(Unit(1));
        if (package.Items.Count != 0) throw new Exception("Previously packed unit was accepted.");
        // Eight new pieces fill the next carton, whose serial must advance to "82".
        for (int i = 9; i <= 16; i++) Scan(Unit(i));
        if (package.Serial != "82" || package.Status != "Preview completed") throw new Exception("Next carton did not advance to 82.");
    }

    /// <summary>
    /// Builds the master-detail model page: a searchable grid on the left and the settings stack on
    /// the right. The model list is read once, so saved edits appear only when the page is rebuilt.
    /// Double-click or Edit Selected calls load with the Model cell.
    /// </summary>
    private (ComboBox Choice, FlowLayoutPanel Settings) ModelMasterShell(Action<string> load, Action fresh)
    {
        content.Controls.Clear();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Ui.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66));
        content.Controls.Add(layout);

        var master = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Ui.Panel,
            Padding = new(12), Margin = new(0, 0, 10, 0)
        };
        master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        master.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        master.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        master.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        master.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.Controls.Add(master, 0, 0);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        header.Controls.Add(Ui.Label("Model Master", 14), 0, 0);
        header.Controls.Add(Ui.Button("NEW MODEL", fresh, Ui.Green), 1, 0);
        master.Controls.Add(header, 0, 0);

        var search = Ui.Text("");
        search.PlaceholderText = "Search model or series...";
        search.Dock = DockStyle.Fill;
        master.Controls.Add(search, 0, 1);

        var grid = Ui.Grid();
        master.Controls.Add(grid, 0, 2);
        var values = store.All<ProductModel>("model");
        // Filters in memory by name or Contains text, ignoring case; an empty search matches every
        // model.
        void Fill() => grid.DataSource = values
            .Where(x => x.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase) ||
                x.Contains.Contains(search.Text, StringComparison.OrdinalIgnoreCase))
            .Select(x => new { Model = x.Name, Quantity = x.Quantity, Series = x.Contains, Status = x.Active ? "Active" : "Disabled" })
            .ToList();
        search.TextChanged += (_, _) => Fill();
        Fill();
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0) EditSelected();
        };
        void EditSelected()
        {
            var value = Convert.ToString(grid.CurrentRow?.Cells["Model"].Value);
            if (!string.IsNullOrEmpty(value)) load(value);
        }
        master.Controls.Add(Ui.Button("EDIT SELECTED", EditSelected), 0, 3);

        var details = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        details.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(details, 1, 0);
        var info = new Panel { Dock = DockStyle.Fill, BackColor = Ui.PanelAlt, Padding = new(12), Margin = new(0, 0, 0, 10) };
        var infoTitle = Ui.Label("Model configuration", 14);
        infoTitle.Location = new Point(12, 8);
        info.Controls.Add(infoTitle);
        var infoText = Ui.Label("Identify the series, set the package quantity, and link its label and serial rule.", 9);
        infoText.ForeColor = Ui.Muted;
        infoText.Location = new Point(12, 39);
        info.Controls.Add(infoText);
        details.Controls.Add(info, 0, 0);
        var settings = Ui.Stack();
        details.Controls.Add(settings, 0, 1);
        // The combo returned here is created but not placed on the form; the settings stack is
        // where the editor adds its fields.
        return (Ui.Combo(values.Select(x => x.Name), ""), settings);
    }

    /// <summary>
    /// Administrator page for moving a model to a .rbmodel file and back. Export and import are
    /// both refused while an unfinished carton is open.
    /// </summary>
    private void ModelTransferPage()
    {
        if (!Admin) throw new Exception("Administrator access is required.");
        var p = Ui.Stack();
        content.Controls.Add(p);
        p.Controls.Add(Ui.Label("Import / export model", 19));
        p.Controls.Add(Ui.Label("Transfer a model, its complete label design, serial rules and counter state in one .rbmodel file.", 10));
        var models = Ui.Combo(store.All<ProductModel>("model").Select(m => m.Name), "");
        Ui.Field(p, "Model to export", models);
        var includeHistory = Ui.Check("Include packing history and scanned barcodes", false);
        p.Controls.Add(includeHistory);
        p.Controls.Add(Ui.Button("Export model", () =>
        {
            if (package != null && package.Status is not ("Sent to printer" or "Preview completed" or "Cancelled"))
                throw new Exception("Finish the active carton before exporting.");
            // The bundle is built before the save dialog opens, so cancelling the dialog discards
            // it and writes no audit row.
            var bundle = store.ExportModel(models.Text, includeHistory.Checked, user.Login);
            using var dialog = new SaveFileDialog
            {
                Filter = "Printing Pro model|*.rbmodel",
                FileName = string.Concat(models.Text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".rbmodel",
                DefaultExt = "rbmodel", AddExtension = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The random temporary name sits beside the target, so File.Move with overwrite
            // replaces the final file in one step.
            var temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Never expose a partial export at the final path.
                File.WriteAllText(temporary, JsonSerializer.Serialize(bundle, Store.JsonOptions));
                File.Move(temporary, dialog.FileName, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // The export is recorded in the audit table only after the file is in place.
            using var c = store.Open();
            Store.Execute(c, "INSERT INTO audit(time,user,action,detail) VALUES($t,$u,'Export model',$d)",
                ("$t", DateTime.Now.ToString("O")), ("$u", user.Login),
                ("$d", $"{models.Text}; history: {includeHistory.Checked}; file: {dialog.FileName}"));
            MessageBox.Show("Model, design and counter exported successfully.", "Export model");
        }, Ui.Green));
        p.Controls.Add(Ui.Label("Import a model", 17));
        p.Controls.Add(Ui.Button("Choose import file", () =>
        {
            if (package != null && package.Status is not ("Sent to printer" or "Preview completed" or "Cancelled"))
                throw new Exception("Finish the active carton before importing.");
            using var dialog = new OpenFileDialog { Filter = "Printing Pro model|*.rbmodel|JSON files|*.json" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Store.ReadModelBundle loads the file, and the review dialog decides whether anything
            // is applied.
            ReviewModelImport(Store.ReadModelBundle(dialog.FileName));
        }));
        p.Controls.Add(Ui.Label("Import shows a review before applying changes. A verified backup is created automatically.\n" +
            "Packing history is optional; include it when moving barcode duplicate protection to another PC.\n" +
            "Transferred counters are independent: do not keep issuing the same serial range on two PCs.\n" +
            "Printer/scanner settings and interlock files remain workstation-specific.", 10));
    }

    /// <summary>
    /// Shows a summary of the bundle and lets the user choose between a new and a replaced model,
    /// the destination name, counter handling and history. Store.ImportModel runs only after a
    /// second confirmation. In screenshot mode, the dialog captures itself and cancels without
    /// importing.
    /// </summary>
    private void ReviewModelImport(ModelBundle bundle, string? screenshot = null)
    {
        using var dialog = new Form { Text = "Review model import", Size = new(820, 760), MinimumSize = new(700, 620), StartPosition = FormStartPosition.CenterParent };
        Ui.FormStyle(dialog);
        var p = Ui.Stack();
        dialog.Controls.Add(p);
        p.Controls.Add(Ui.Label("Review before importing", 18));
        p.Controls.Add(Ui.Label($"Model: {bundle.Model.Name} · {bundle.Model.Quantity} pieces per carton\n" +
            $"Design: {bundle.Label.Name} · {bundle.Label.Width} × {bundle.Label.Height} mm · {bundle.Label.Items.Count} objects\n" +
            $"Counter: {bundle.Rule.Name} · {bundle.Rule.Reset} reset\nNext serial at export: {bundle.NextSerial}\n" +
            $"Pending manual reset: {bundle.Reset?.NextValue?.ToString() ?? "None"}\n" +
            $"Packing history: {bundle.History.Count} cartons · exported {bundle.ExportedAt:g}", 10));
        var existing = store.All<ProductModel>("model").Select(m => m.Name).ToArray();
        // Replace is preselected when a model with the bundle's name already exists.
        var mode = Ui.Combo(new[] { "Import as new model", "Replace existing model" }, existing.Contains(bundle.Model.Name) ? "Replace existing model" : "Import as new model");
        Ui.Field(p, "Import action", mode);
        var target = Ui.Text(bundle.Model.Name);
        Ui.Field(p, "Destination model name", target);
        var choose = Ui.Combo(existing, bundle.Model.Name);
        Ui.Field(p, "Existing model to replace", choose);
        var counter = Ui.Combo(new[] { "Continue exported counter", "Keep existing rule and counter" }, "");
        Ui.Field(p, "Counter handling", counter);
        var history = Ui.Check("Import included packing history", bundle.IncludesHistory);
        history.Enabled = bundle.IncludesHistory;
        p.Controls.Add(history);
        var note = Ui.Label("New-model imports with a different name use that name in the serial prefix.\n" +
            "Designs and imported counters get separate records; other models are preserved.\n" +
            "Imported history keeps its original carton/model identities.\n" +
            "Issued serial identities transfer even when packing history is omitted.", 10);
        p.Controls.Add(note);
        if (bundle.Model.InterlockEnabled)
            p.Controls.Add(Ui.Label("Interlock folder: " + bundle.Model.Folder + "\n" +
                (Directory.Exists(bundle.Model.Folder) ? "Folder exists on this PC." : "Folder is missing here. Update the model's interlock path before scanning."), 10));
        // When replacing, the destination name mirrors the chosen existing model and counter
        // handling can be chosen. For a new model, the counter always continues from the export
        // and a clashing name gets " copy"; for example, "X" becomes "X copy".
        void ConfigureReplacement()
        {
            bool replacing = mode.SelectedIndex == 1;
            choose.Enabled = replacing;
            target.ReadOnly = replacing;
            counter.Enabled = replacing;
            if (replacing) target.Text = choose.Text;
            else
            {
                counter.SelectedIndex = 0;
                target.Text = bundle.Model.Name + (existing.Contains(bundle.Model.Name) ? " copy" : "");
            }
        }
        mode.SelectedIndexChanged += (_, _) => ConfigureReplacement();
        choose.SelectedIndexChanged += (_, _) => { if (mode.SelectedIndex == 1) target.Text = choose.Text; };
        ConfigureReplacement();
        p.Controls.Add(Ui.Button("Import reviewed model", () =>
        {
            if (MessageBox.Show($"{mode.Text}: {target.Text}\n{counter.Text}\nPacking history: {history.Checked}\n\nA backup will be saved before changes. Continue?",
                "Confirm model import", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Index 1 of mode means replace, and index 1 of counter means keep the existing rule
            // and counter; ImportModel returns the text shown as the backup.
            var result = store.ImportModel(bundle, target.Text, mode.SelectedIndex == 1,
                counter.SelectedIndex == 1, history.Checked, user.Login);
            MessageBox.Show("Import completed.\nBackup: " + result, "Import model");
            dialog.DialogResult = DialogResult.OK;
        }, Ui.Green));
        if (screenshot != null)
            dialog.Shown += (_, _) => dialog.BeginInvoke(() =>
            {
                dialog.PerformLayout();
                using var image = new Bitmap(dialog.Width, dialog.Height);
                dialog.DrawToBitmap(image, new Rectangle(Point.Empty, dialog.Size));
                image.Save(screenshot);
                dialog.DialogResult = DialogResult.Cancel;
            });
        // After a successful import, the transfer page is rebuilt so its model list includes the
        // result.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            ModelTransferPageReload();
    }
    /// <summary>
    /// Renders the import review for an export of model "523292", including history, and saves a
    /// screenshot without importing.
    /// </summary>
    internal void VerifyTransferReview(string directory)
    {
        var bundle = store.ExportModel("523292", true, user.Login);
        ReviewModelImport(bundle, Path.Combine(directory, "Model-import-review.png"));
    }

    private void ModelTransferPageReload()
    {
        content.Controls.Clear();
        ModelTransferPage();
    }

    /// <summary>
    /// Edits station, scanner and printer settings. Save writes the control values onto the
    /// settings object from store.Settings, requires a printer unless in preview mode, and stores
    /// it under "general". The scanner only reconnects when OperatorPage runs OpenScanner again.
    /// </summary>
    private void GeneralPage()
    {
        var s = store.Settings;
        var p = Ui.Stack();
        content.Controls.Add(p);
        p.Controls.Add(Ui.Label("Workstation & scanner", 17));
        var station = Ui.Text(s.Station); Ui.Field(p, "Station name", station);
        var scannerType = Ui.Combo(new[] { "Keyboard", "Serial COM" }, s.Scanner); Ui.Field(p, "Scanner input", scannerType);
        var port = Ui.Text(s.Port); Ui.Field(p, "COM port", port);
        // The allowed ranges are baud rate 300–921600 and data bits 5–8; the numeric controls
        // enforce them.
        var baud = Ui.Number(s.Baud, 300, 921600); Ui.Field(p, "Baud rate", baud);
        var bits = Ui.Number(s.DataBits, 5, 8); Ui.Field(p, "Data bits", bits);
        var parity = Ui.Combo(new[] { "None", "Odd", "Even", "Mark", "Space" }, s.Parity); Ui.Field(p, "Parity", parity);
        var stop = Ui.Combo(new[] { "One", "Two", "OnePointFive" }, s.StopBits); Ui.Field(p, "Stop bits", stop);
        var terminator = Ui.Combo(new[] { "CRLF", "CR", "LF", "Tab" }, s.Terminator); Ui.Field(p, "Serial end-of-scan terminator", terminator);
        p.Controls.Add(Ui.Label("TSC TTP-244 Pro • 203 DPI", 17));
        var mode = Ui.Combo(new[] { "Preview only", "TSC Windows printer" }, s.PrintMode); Ui.Field(p, "Print mode", mode);
        var printer = Ui.Combo(PrinterSettings.InstalledPrinters.Cast<string>(), s.Printer); Ui.Field(p, "Installed Windows printer", printer);
        var speed = Ui.Number(s.Speed, 1, 5); Ui.Field(p, "Speed (inches / second)", speed);
        var darkness = Ui.Number(s.Darkness, 0, 15); Ui.Field(p, "Darkness", darkness);
        var offsetX = Ui.Number(s.OffsetX, -20, 20);
        // Offsets allow two decimals in 0.1 steps within ±20, matching the millimetre captions.
        offsetX.DecimalPlaces = 2; offsetX.Increment = .1M;
        Ui.Field(p, "Print X offset (mm)", offsetX);
        var offsetY = Ui.Number(s.OffsetY, -20, 20);
        offsetY.DecimalPlaces = 2; offsetY.Increment = .1M;
        Ui.Field(p, "Print Y offset (mm)", offsetY);
        p.Controls.Add(Ui.Label("Offsets shift output only. Positive X moves right; positive Y moves down. Use a trial label to calibrate.", 10));
        var backup = Ui.Check("Create verified database backup on startup", s.AutoBackup); p.Controls.Add(backup);
        p.Controls.Add(Ui.Button("Save settings", () =>
        {
            s.Station = station.Text.Trim(); s.Scanner = scannerType.Text; s.Port = port.Text.Trim(); s.Baud = (int)baud.Value;
            s.DataBits = (int)bits.Value; s.Parity = parity.Text; s.StopBits = stop.Text; s.Terminator = terminator.Text;
            s.PrintMode = mode.Text; s.Printer = printer.Text; s.Speed = (int)speed.Value; s.Darkness = (int)darkness.Value;
            s.AutoBackup = backup.Checked; s.OffsetX = offsetX.Value; s.OffsetY = offsetY.Value;
            // This check runs after the fields are assigned, so it tests the newly chosen mode and
            // printer.
            if (s.PrintMode != "Preview only" && s.Printer == "") throw new Exception("Select a printer.");
            store.Save("settings", "general", s, user.Login);
            MessageBox.Show("Settings saved. Return to Operator to connect the scanner.");
        }, Ui.Green));
        p.Controls.Add(Ui.Label("Database: " + store.DatabasePath, 10));
        Ui.GroupTabs(p, "Workstation & scanner", "TSC TTP-244 Pro • 203 DPI");
    }

    /// <summary>
    /// The "Model Master" heading goes to the master-detail shell. Other editors get a top bar with
    /// a name combo, Load (by the combo's text) and New, above an empty settings stack.
    /// </summary>
    private (ComboBox Choice, FlowLayoutPanel Settings) EditorShell(string heading,
        IEnumerable<string> names, Action<string> load, Action fresh)
    {
        if (heading == "Model Master") return ModelMasterShell(load, fresh);
        content.Controls.Clear();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(root);
        var nav = Ui.Row();
        var select = Ui.Combo(names, "");
        nav.Controls.Add(Ui.Label(heading, 10)); nav.Controls.Add(select);
        nav.Controls.Add(Ui.Button("Load", () => load(select.Text)));
        nav.Controls.Add(Ui.Button("New", fresh));
        root.Controls.Add(nav, 0, 0);
        var settings = Ui.Stack();
        root.Controls.Add(settings, 0, 1);
        return (select, settings);
    }
    private void ModelsPage() => ModelEditor(null);
    /// <summary>
    /// Builds the model form in the settings stack. Load, New and Save each rebuild the whole page
    /// by calling this method again. Collect reads every control into a new ProductModel, and
    /// CheckModel must pass before testing or saving.
    /// </summary>
    private void ModelEditor(ProductModel? existing)
    {
        var product = existing ?? new ProductModel();
        var p = EditorShell("Model Master", store.All<ProductModel>("model").Select(x => x.Name), name => ModelEditor(store.Get<ProductModel>("model", name)), () => ModelEditor(null)).Settings;
        p.Controls.Add(Ui.Label("Selected model", 18));
        // The name is read-only for an existing model, because saving under a different name would
        // store a separate record.
        var name = Ui.Text(product.Name); name.ReadOnly = existing != null;
        Ui.Field(p, "Unique model name", name);
        var active = Ui.Check("Active", product.Active); p.Controls.Add(active);
        var count = Ui.Number(product.Quantity, 1, 10000); Ui.Field(p, "Products per package", count);
        p.Controls.Add(Ui.Label("Barcode rules", 17));
        var sample = Ui.Text(product.Sample); Ui.Field(p, "Scan sample barcode", sample);
        // The initial length counts the stored sample as is; later edits count the trimmed text.
        var length = Ui.Label("Calculated length: " + product.Sample.Length, 10); p.Controls.Add(length);
        sample.TextChanged += (_, _) => length.Text = "Calculated length: " + sample.Text.Trim().Length;
        var common = Ui.Text(product.Contains); Ui.Field(p, "Must contain string / model identifier", common);
        var validation = Ui.Combo(new[] { "Length + Must contain", "Must contain only", "Length only", "No additional validation" }, product.Validation);
        Ui.Field(p, "Validation type", validation);
        var duplicates = Ui.Check("Allow duplicate barcode within this package", product.AllowDuplicateInPackage);
        p.Controls.Add(duplicates);
        var previous = Ui.Check("Block barcodes already recorded in another package", product.BlockPreviouslyPacked);
        p.Controls.Add(previous);
        p.Controls.Add(Ui.Label("Previous-stage interlocking", 17));
        var interlock = Ui.Check("Enable previous-stage check", product.InterlockEnabled);
        p.Controls.Add(interlock);
        var interlockMode = Ui.Combo(new[] { "File exists", "File contains text", "Specific line", "CSV lookup" }, product.InterlockMode);
        Ui.Field(p, "Check mode", interlockMode);
        var folder = Ui.Text(product.Folder); Ui.Field(p, "Search folder", folder);
        p.Controls.Add(Ui.Button("Browse folder", () =>
        {
            using var d = new FolderBrowserDialog();
            if (d.ShowDialog() == DialogResult.OK) folder.Text = d.SelectedPath;
        }));
        var pattern = Ui.Text(product.FilePattern); Ui.Field(p, "Filename pattern", pattern);
        var pass = Ui.Text(product.PassText); Ui.Field(p, "PASS text / accepted CSV values", pass);
        var line = Ui.Number(product.LineNumber, 1, 100000); Ui.Field(p, "Line number", line);
        var age = Ui.Number(product.MaximumAgeDays, 0, 36500); Ui.Field(p, "Maximum file age in days (0 = disabled)", age);
        var barcodeColumn = Ui.Text(product.CsvBarcodeColumn); Ui.Field(p, "CSV barcode column", barcodeColumn);
        var resultColumn = Ui.Text(product.CsvResultColumn); Ui.Field(p, "CSV result header", resultColumn);
        p.Controls.Add(Ui.Label("Package label & serial", 17));
        var template = Ui.Combo(store.All<LabelTemplate>("template").Select(x => x.Name), product.Template);
        Ui.Field(p, "Print template", template);
        var serial = Ui.Combo(store.All<SerialRule>("serial").Select(x => x.Name), product.SerialRule);
        Ui.Field(p, "Serial rule", serial);
        p.Controls.Add(Ui.Label("Rule test", 17));
        var test = Ui.Text(""); Ui.Field(p, "Rule test barcode", test);
        p.Controls.Add(Ui.Button("Test local rule", () =>
        {
            var m = Collect(); CheckModel(m);
            Validation.Local(m, test.Text.Trim());
            MessageBox.Show("PASS — barcode matches the local model rule.");
        }));
        var testInterlock = Ui.Button("Test interlock", () => { });
        // The button is disabled while the interlock check runs, so repeated clicks cannot start
        // overlapping checks; it fails after 5 seconds.
        testInterlock.Click += async (_, _) =>
        {
            testInterlock.Enabled = false;
            try
            {
                var m = Collect(); CheckModel(m);
                MessageBox.Show(await Task.Run(() => Validation.Interlock(m, test.Text.Trim())).WaitAsync(TimeSpan.FromSeconds(5)));
            }
            catch (Exception exception) { MessageBox.Show(exception.Message); }
            finally { testInterlock.Enabled = true; }
        };
        p.Controls.Add(testInterlock);
        p.Controls.Add(Ui.Button("Save model", () =>
        {
            var m = Collect(); CheckModel(m);
            // Only new models are checked for a clashing name; an existing model is overwritten
            // under its own read-only name.
            if (existing == null && store.Get<ProductModel>("model", m.Name) != null) throw new Exception("Model name already exists. Load it to edit.");
            store.Save("model", m.Name, m, user.Login);
            ModelEditor(m);
        }, Ui.Green));
        Ui.GroupTabs(p, "Selected model", "Barcode rules", "Previous-stage interlocking",
            "Package label & serial", "Rule test");
        ProductModel Collect() => new()
        {
            Name = name.Text.Trim(), Active = active.Checked, Quantity = (int)count.Value,
            Sample = sample.Text.Trim(), Contains = common.Text.Trim(), Validation = validation.Text,
            AllowDuplicateInPackage = duplicates.Checked, BlockPreviouslyPacked = previous.Checked,
            InterlockEnabled = interlock.Checked, InterlockMode = interlockMode.Text, Folder = folder.Text.Trim(),
            FilePattern = pattern.Text.Trim(), PassText = pass.Text, LineNumber = (int)line.Value,
            MaximumAgeDays = (int)age.Value, CsvBarcodeColumn = barcodeColumn.Text.Trim(), CsvResultColumn = resultColumn.Text.Trim(),
            Template = template.Text, SerialRule = serial.Text
        };
    }
    /// <summary>
    /// Requires a name and Contains text. Any validation type containing "Length" needs a sample,
    /// from which the length is taken. A template and serial rule are required. Interlocking needs
    /// a folder and file pattern, plus non-blank PASS text for every mode except "File exists".
    /// </summary>
    private static void CheckModel(ProductModel m)
    {
        if (m.Name == "" || m.Contains == "") throw new Exception("Model name and common identification string are required.");
        if (m.Validation.Contains("Length") && m.Sample == "") throw new Exception("Scan a sample to calculate expected length.");
        if (m.Template == "" || m.SerialRule == "") throw new Exception("Select a label template and serial rule.");
        if (m.InterlockEnabled)
        {
            if (m.Folder == "" || m.FilePattern == "") throw new Exception("Interlocking requires a folder and filename pattern.");
        }
        if (m.InterlockEnabled && m.InterlockMode != "File exists" && string.IsNullOrWhiteSpace(m.PassText))
            throw new Exception("Enter the required PASS text.");
    }

    private void SerialPage() => SerialEditor(null);
    /// <summary>
    /// Adds the admin reset section for a saved rule. The model list only offers models that use
    /// this rule, and it is active only for Model scope. Refresh shows the predicted next serial
    /// and any pending reset. Set checks the role and reason, confirms, and queues the reset
    /// through the store.
    /// </summary>
    private void AddManualCounterReset(FlowLayoutPanel panel, SerialRule rule)
    {
        panel.Controls.Add(Ui.Label("Admin-only reset", 14));
        var models = Ui.Combo(store.All<ProductModel>("model").Where(m => m.SerialRule == rule.Name)
            .Select(m => m.Name).ToArray(), "");
        models.Enabled = rule.Scope == "Model";
        Ui.Field(panel, "Model (for model-scoped rules)", models);
        // The allowed range is 0 to 1 000 000 000; the rule's Start is the default counter value.
        var next = Ui.Number(rule.Start, 0, 1000000000);
        Ui.Field(panel, "Set next carton counter to", next);
        var current = Ui.Label("", 10); panel.Controls.Add(current);
        var pending = Ui.Label("", 10); panel.Controls.Add(pending);
        void Refresh()
        {
            current.Text = "Current next serial: " + store.PeekNextSerial(rule, models.Text);
            pending.Text = store.ResetDescription(rule.Name, models.Text);
        }
        models.SelectedIndexChanged += (_, _) => Refresh();
        Refresh();
        var reason = Ui.Text(""); reason.Width = 440;
        Ui.Field(panel, "Reason (required)", reason);
        panel.Controls.Add(Ui.Label(
            "A manual reset adds a new -R batch suffix to prevent duplicate identities.\n" +
            "It waits for active cartons to finish and preserves all production history.", 10));
        panel.Controls.Add(Ui.Button("Set next counter", () =>
        {
            if (!Admin) throw new Exception("Administrator access is required.");
            if (string.IsNullOrWhiteSpace(reason.Text)) throw new Exception("Enter a reason for the reset.");
            var before = store.PeekNextSerial(rule, models.Text);
            var result = MessageBox.Show(
                $"Rule: {rule.Name}\nScope: {(rule.Scope == "Model" ? models.Text : "All models using this rule")}\n" +
                $"Current next serial: {before}\nRequested counter: {next.Value}\n" +
                "A new -R batch suffix will be added.\n\n" +
                $"Reason: {reason.Text.Trim()}\n\nApply after active cartons finish?",
                "Confirm counter reset", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes) return;
            // The reset is queued rather than applied immediately, and the store's returned
            // message is shown to the user.
            var message = store.QueueCounterReset(rule.Name, models.Text, (long)next.Value, reason.Text, user.Login);
            // The active carton's rule copy is reloaded afterwards, since queuing may change what
            // the store holds for it.
            ReloadActiveRuleSnapshot();
            Refresh();
            MessageBox.Show(message, "Counter reset");
        }, Ui.Orange));
    }

    /// <summary>
    /// Replaces the open carton's rule copy with the one currently stored for the same package id,
    /// and keeps the in-memory copy when the store has no such package.
    /// </summary>
    private void ReloadActiveRuleSnapshot()
    {
        if (package != null)
        {
            package.SerialRuleSnapshot = store.Packages("")
                .FirstOrDefault(p => p.Id == package.Id)?.SerialRuleSnapshot ?? package.SerialRuleSnapshot;
        }
    }

    /// <summary>
    /// Administrator editor for serial rules: counter format, automatic reset settings, and manual
    /// reset for saved rules. Save rebuilds the editor from the saved rule and refreshes the open
    /// carton's rule copy.
    /// </summary>
    private void SerialEditor(SerialRule? existing)
    {
        if (!Admin) throw new Exception("Administrator access is required.");
        var rule = existing ?? new SerialRule();
        var p = EditorShell("Serial rules", store.All<SerialRule>("serial").Select(x => x.Name), n => SerialEditor(store.Get<SerialRule>("serial", n)), () => SerialEditor(null)).Settings;
        p.Controls.Add(Ui.Label("Counter format", 17));
        var name = Ui.Text(rule.Name); name.ReadOnly = existing != null; Ui.Field(p, "Unique rule name", name);
        var prefix = Ui.Text(rule.Prefix); Ui.Field(p, "Prefix", prefix);
        var suffix = Ui.Text(rule.Suffix); Ui.Field(p, "Suffix", suffix);
        var digits = Ui.Number(rule.Digits, 1, 12); Ui.Field(p, "Counter digits", digits);
        var start = Ui.Number(rule.Start, 0, 1000000000); Ui.Field(p, "Restart / starting value", start);
        var scope = Ui.Combo(new[] { "Global", "Model" }, rule.Scope);
        Ui.Field(p, "Counter scope (Model adds model name to serial)", scope);
        p.Controls.Add(Ui.Label("Automatic reset", 17));
        var reset = Ui.Combo(new[] { "Never", "Daily", "Weekly", "Monthly", "Custom days", "After count" }, rule.Reset);
        Ui.Field(p, "Reset mode", reset);
        var period = Ui.Check("Include period / batch identifier to preserve uniqueness", rule.IncludePeriod);
        p.Controls.Add(period);
        var weekday = Ui.Combo(Enum.GetNames<DayOfWeek>(), rule.WeeklyResetDay.ToString()); Ui.Field(p, "Weekly reset day", weekday);
        var monthday = Ui.Number(rule.MonthlyResetDay, 1, 31); Ui.Field(p, "Monthly reset day (short months use last day)", monthday);
        var count = Ui.Number(rule.ResetCount, 1, 1000000000); Ui.Field(p, "Reset after this many cartons", count);
        var days = Ui.Number(rule.CustomDays, 1, 36500); Ui.Field(p, "Custom interval in days", days);
        var anchorPicker = new DateTimePicker { Value = rule.Anchor, Width = 340, Format = DateTimePickerFormat.Short };
        Ui.Field(p, "Custom interval anchor date", anchorPicker);
        p.Controls.Add(Ui.Label("Automatic resets include a period / batch identifier.\nRule edits apply to new cartons; active cartons retain their saved rule.", 10));
        p.Controls.Add(Ui.Button("Save serial rule", () =>
        {
            // Any reset mode other than Never requires the period identifier, so serials issued
            // after a reset stay distinct.
            if (reset.Text != "Never" && !period.Checked)
                throw new Exception("Include a period identifier when resetting the counter to preserve uniqueness.");
            if (existing == null && store.Get<SerialRule>("serial", name.Text.Trim()) != null) throw new Exception("Rule already exists. Load it to edit.");
            // Start, ResetCount and CustomDays come from controls capped at 1 000 000 000 or
            // lower, so the int casts stay in range. The anchor keeps the date only.
            var r = new SerialRule { Name = name.Text.Trim(), Prefix = prefix.Text, Suffix = suffix.Text, Digits = (int)digits.Value,
                Start = (int)start.Value, Scope = scope.Text, Reset = reset.Text, IncludePeriod = period.Checked,
                ResetCount = (int)count.Value, CustomDays = (int)days.Value, Anchor = anchorPicker.Value.Date,
                WeeklyResetDay = Enum.Parse<DayOfWeek>(weekday.Text), MonthlyResetDay = (int)monthday.Value };
            store.SaveSerialRule(r, user.Login);
            ReloadActiveRuleSnapshot();
            SerialEditor(r);
        }, Ui.Green));
        p.Controls.Add(Ui.Label("Manual reset", 17));
        // Manual reset is offered only for a rule already loaded from the store, since the reset
        // is queued by rule name.
        if (existing != null) AddManualCounterReset(p, existing);
        else p.Controls.Add(Ui.Label("Save this counter rule first to enable manual reset.", 10));
        Ui.GroupTabs(p, "Counter format", "Automatic reset", "Manual reset");
    }

    /// <summary>
    /// Lists users and edits one at a time. Selecting a row fills the form and clears the password.
    /// Save passes the fields to Store.SaveUser, with a blank password left for the store to
    /// handle, then reloads the grid.
    /// </summary>
    private void UsersPage()
    {
        var p = Ui.Stack();
        content.Controls.Add(p);
        var grid = Ui.Grid();
        grid.Dock = DockStyle.None; grid.Width = 800; grid.Height = 210;
        grid.DataSource = store.Table("SELECT login,name,role,active FROM users");
        p.Controls.Add(grid);
        var login = Ui.Text(""); var name = Ui.Text(""); var pass = Ui.Text(""); pass.UseSystemPasswordChar = true;
        var role = Ui.Combo(new[] { "Operator", "Admin" }, ""); var active = Ui.Check("Active", true);
        Ui.Field(p, "Login ID", login); Ui.Field(p, "Name", name); Ui.Field(p, "Password (blank keeps existing password)", pass); Ui.Field(p, "Role", role); p.Controls.Add(active);
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentRow == null) return;
            login.Text = Convert.ToString(grid.CurrentRow.Cells["login"].Value) ?? ""; name.Text = Convert.ToString(grid.CurrentRow.Cells["name"].Value) ?? "";
            // active is read as an integer and only the value 1 counts as checked.
            role.SelectedItem = Convert.ToString(grid.CurrentRow.Cells["role"].Value); active.Checked = Convert.ToInt32(grid.CurrentRow.Cells["active"].Value) == 1;
            pass.Clear();
        };
        p.Controls.Add(Ui.Button("New user", () => { login.Clear(); name.Clear(); pass.Clear(); role.SelectedItem = "Operator"; active.Checked = true; }));
        p.Controls.Add(Ui.Button("Save user", () =>
        {
            store.SaveUser(login.Text.Trim(), name.Text.Trim(), role.Text, pass.Text, active.Checked, user.Login);
            grid.DataSource = store.Table("SELECT login,name,role,active FROM users"); pass.Clear();
        }, Ui.Green));
        p.Controls.Add(Ui.Label("Creating an active replacement Admin disables the initial admin account.", 10));
    }

    /// <summary>
    /// Searches packages and offers details, events and CSV export for the selected row. Filter
    /// keeps the full Package objects in records, and the hidden Id column maps a grid row back to
    /// one of them.
    /// </summary>
    private void LogsPage()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        content.Controls.Add(layout);
        var search = Ui.Text(""); search.PlaceholderText = "Package serial, product barcode, or model";
        var row = Ui.Row(); row.Controls.Add(search);
        var grid = Ui.Grid();
        List<Package> records = new();
        void Filter()
        {
            records = store.Packages(search.Text.Trim());
            grid.DataSource = records.Select(x => new { x.Id, x.Serial, Model = x.Model.Name, Count = x.Items.Count, x.Operator, x.Started, x.Status }).ToList();
            if (grid.Columns.Contains("Id")) grid.Columns["Id"].Visible = false;
        }
        // Throws "Select a package." when no row matches, so the actions below never receive a
        // null package.
        Package? Selected() => records.FirstOrDefault(x => x.Id == Convert.ToString(grid.CurrentRow?.Cells["Id"].Value))
            ?? throw new Exception("Select a package.");
        row.Controls.Add(Ui.Button("Search", Filter));
        layout.Controls.Add(row, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        var actions = Ui.Row();
        actions.Controls.Add(Ui.Button("Package details", () => Ui.ShowText("Package details", JsonSerializer.Serialize(Selected(), Store.JsonOptions))));
        actions.Controls.Add(Ui.Button("Event history", () => {
            using var d = new Form { Text = "Package events", Width = 1000, Height = 620, StartPosition = FormStartPosition.CenterParent };
            // The package id is passed as a query parameter, and events are listed in insertion
            // order by id.
            var events = Ui.Grid(); events.DataSource = store.Table("SELECT time,user,action,detail FROM events WHERE package_id=$p ORDER BY id", ("$p", Selected()!.Id));
            d.Controls.Add(events); d.ShowDialog(this);
        }));
        actions.Controls.Add(Ui.Button("Export package CSV", () =>
        {
            var p = Selected()!;
            // The file is named after the serial, or after the package id when no serial was
            // assigned.
            using var d = new SaveFileDialog { Filter = "CSV files|*.csv", FileName = (p.Serial == "" ? p.Id : p.Serial) + ".csv" };
            if (d.ShowDialog() != DialogResult.OK) return;
            var rows = new List<string> { "PackageSerial,Model,Operator,Station,Status,ScanNumber,ProductBarcode,ScanTime,Validation" };
            for (int i = 0; i < p.Items.Count; i++)
            {
                var x = p.Items[i];
                // Writes one row per scan, numbered from 1; every field goes through Csv, so
                // commas and quotes stay inside their cells.
                rows.Add(string.Join(",", new[] { p.Serial, p.Model.Name, p.Operator, p.Station, p.Status, (i + 1).ToString(), x.Barcode, x.Time.ToString("O"), x.Validation }.Select(Csv)));
            }
            File.WriteAllLines(d.FileName, rows, Encoding.UTF8);
        }));
        layout.Controls.Add(actions, 0, 2);
        Filter();
    }

    /// <summary>
    /// Creates a verified backup on request (Store.Backup returns the text shown) and lists the 500
    /// newest audit rows; double-clicking a row shows its full detail.
    /// </summary>
    private void BackupPage()
    {
        var p = Ui.Stack();
        content.Controls.Add(p);
        p.Controls.Add(Ui.Label("Database backups & configuration audit", 18));
        p.Controls.Add(Ui.Label("Database: " + store.DatabasePath, 10));
        p.Controls.Add(Ui.Button("Create verified backup", () => MessageBox.Show("Backup verified:\n" + store.Backup()), Ui.Green));
        p.Controls.Add(Ui.Label("Backups are stored in the Backups folder beside the database.\nRestore is reserved for a later build to avoid rolling back issued serial numbers.", 10));
        var grid = Ui.Grid(); grid.Dock = DockStyle.None; grid.Width = 920; grid.Height = 430;
        grid.DataSource = store.Table("SELECT time,user,action,detail FROM audit ORDER BY id DESC LIMIT 500");
        p.Controls.Add(grid);
        grid.CellDoubleClick += (_, _) => { if (grid.CurrentRow != null) Ui.ShowText("Audit details", Convert.ToString(grid.CurrentRow.Cells["detail"].Value) ?? ""); };
    }

    /// <summary>
    /// Lays out the window: a 270-pixel nav column spanning the header and content rows, a 64-pixel
    /// header, the content area, and a 32-pixel status bar spanning both columns. Admin-only pages
    /// get nav entries only for administrators.
    /// </summary>
    private void BuildShell()
    {
        Ui.FormStyle(this);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty, BackColor = Ui.Background };
        root.ColumnStyles.Add(new(SizeType.Absolute, 270));
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 64));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 32));
        Controls.Add(root);
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Ui.Rail, Padding = new(14, 18, 14, 14), Margin = Padding.Empty };
        root.Controls.Add(nav, 0, 0); root.SetRowSpan(nav, 2);
        var identity = new Panel { Width = 238, Height = 205, BackColor = Ui.Rail };
        var logo = Ui.Logo(38);
        logo.Location = new(2, 2);
        identity.Controls.Add(logo);
        var brand = Ui.Label("RB PRINTING PRO", 11);
        brand.Location = new(50, 12);
        identity.Controls.Add(brand);
        var company = Ui.Label("OBVATRO SOFTECH PVT LTD", 8);
        company.ForeColor = Ui.Orange;
        company.Location = new(50, 44);
        identity.Controls.Add(company);
        var metadata = new TableLayoutPanel();
        metadata.Location = new(2, 76);
        metadata.Size = new(232, 124);
        metadata.ColumnCount = 2;
        metadata.RowCount = 5;
        metadata.ColumnStyles.Add(new(SizeType.Absolute, 76));
        metadata.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Each call adds a 24-pixel row with a muted caption and an ellipsised value.
        void AddMetadata(int index, string label, string value)
        {
            metadata.RowStyles.Add(new(SizeType.Absolute, 24));
            var labelControl = Ui.Label(label, 8);
            labelControl.ForeColor = Ui.Muted;
            var valueControl = Ui.Label(value, 8);
            valueControl.AutoSize = false;
            valueControl.Dock = DockStyle.Fill;
            valueControl.AutoEllipsis = true;
            labelControl.Margin = valueControl.Margin = new(2, 4, 2, 2);
            metadata.Controls.Add(labelControl, 0, index);
            metadata.Controls.Add(valueControl, 1, index);
        }
        AddMetadata(0, "Product:", "RB PRINTING PRO");
        AddMetadata(1, "Version:", "0.1 • Review build");
        AddMetadata(2, "Station:", store.Settings.Station);
        AddMetadata(3, "Printer:", "TSC TTP-244 Pro");
        AddMetadata(4, "Database:", "SQLite / Local");
        identity.Controls.Add(metadata);
        nav.Controls.Add(identity);
        var iconMap = new Dictionary<string, string>
        {
            ["Operator station"] = "\uE9D9", ["General settings"] = "\uE713", ["Model settings"] = "\uE8B7",
            ["Label designer"] = "\uE749", ["Serial rules"] = "\uE8A5", ["Users"] = "\uE77B",
            ["Package logs"] = "\uE9D2", ["Backup & audit"] = "\uE74E", ["Import / export"] = "\uE8B5",
            ["Sign out"] = "\uE8AC"
        };
        // The collapse toggle flips this flag; the button Paint handlers read it to decide whether
        // to draw page names.
        bool collapsed = false;
        var toggle = Ui.Button("COLLAPSE MENU", () => { }, Color.FromArgb(18, 39, 66));
        toggle.Width = 238;
        toggle.Height = 28;
        nav.Controls.Add(toggle);
        // A nav button has empty Text and is drawn by its own Paint handler as an icon glyph plus
        // the page name. Its click goes through Navigate, so the busy and unsaved-designer checks
        // apply.
        Button AddNav(string name, Action action)
        {
            var b = Ui.Button(name, () => Navigate(name, action), Color.FromArgb(18, 39, 66));
            b.Text = "";
            b.Tag = name;
            b.Width = 238; b.Height = 35; b.Margin = new(0, 4, 0, 4);
            b.AccessibleName = name;
            navButtons[name] = b;
            b.Paint += (_, e) =>
            {
                using var icon = new Font("Segoe MDL2 Assets", 14);
                using var font = new Font("Segoe UI Semibold", 10);
                using var brush = new SolidBrush(b.ForeColor);
                // Each name given to AddNav has an entry in iconMap; the indexer throws for a name
                // without one.
                e.Graphics.DrawString(iconMap[name], icon, brush, 14, 8);
                if (!collapsed) TextRenderer.DrawText(e.Graphics, name, font, new Rectangle(50, 0, b.Width - 54,
                    b.Height), b.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                // The side marker is drawn when the back colour equals SelectNavigation's selected
                // colour, so the two colours must stay in step.
                if (b.BackColor == Color.FromArgb(38, 82, 124))
                    e.Graphics.FillRectangle(Brushes.SeaGreen, 0, 5, 4, b.Height - 10);
            };
            nav.Controls.Add(b);
            return b;
        }
        AddNav("Operator station", OperatorPage);
        if (Admin) { AddNav("General settings", GeneralPage); AddNav("Model settings", ModelsPage); AddNav("Label designer", TemplatesPage);
            AddNav("Serial rules", SerialPage); AddNav("Users", UsersPage); AddNav("Package logs", LogsPage);
            AddNav("Backup & audit", BackupPage); AddNav("Import / export", ModelTransferPage); }
        // Sign out sets LogoutRequested and closes, and the FormClosing handler still applies its
        // busy and designer checks.
        AddNav("Sign out", () => { if (CanLeave()) { LogoutRequested = true; Close(); } });
        toggle.Click += (_, _) =>
        {
            collapsed = !collapsed;
            identity.Visible = !collapsed;
            // Collapsing narrows the nav column to 74 pixels and the buttons to 44, leaving room
            // for the icons only; Invalidate repaints them without names.
            root.ColumnStyles[0].Width = collapsed ? 74 : 270;
            toggle.Width = collapsed ? 44 : 238;
            toggle.Text = collapsed ? ">>" : "COLLAPSE MENU";
            foreach (var control in navButtons.Values)
            {
                control.Width = collapsed ? 44 : 238;
                control.Invalidate();
            }
        };
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(8, 18, 34),
            Padding = new(18, 6, 18, 6),
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.Absolute, 360));
        title.AutoSize = false; title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft;
        header.Controls.Add(title, 0, 0);
        var userLabel = Ui.Label("User: " + user.Name + "   |   Role: " + user.Role.ToUpperInvariant(), 9);
        userLabel.ForeColor = Ui.Muted;
        userLabel.AutoSize = false; userLabel.Dock = DockStyle.Fill; userLabel.TextAlign = ContentAlignment.MiddleRight;
        header.Controls.Add(userLabel, 1, 0);
        root.Controls.Add(header, 1, 0);
        content.Margin = Padding.Empty;
        root.Controls.Add(content, 1, 1);
        var status = Ui.Label("SQLite: Connected   |   License: ACTIVE   |   Station: " + store.Settings.Station + "   |   " + store.Settings.PrintMode, 9);
        status.ForeColor = Ui.Orange;
        status.BackColor = Color.FromArgb(18, 29, 43);
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Padding = new(12, 0, 0, 0);
        status.Margin = Padding.Empty;
        root.Controls.Add(status, 0, 2);
        root.SetColumnSpan(status, 2);
        SelectNavigation("Operator station");
    }

    /// <summary>
    /// Highlights the button whose key equals name and dims the rest; a name with no button leaves
    /// every button unselected.
    /// </summary>
    private void SelectNavigation(string name)
    {
        foreach (var pair in navButtons)
        {
            pair.Value.BackColor = pair.Key == name ? Color.FromArgb(38, 82, 124) : Color.FromArgb(18, 39, 66);
            pair.Value.ForeColor = pair.Key == name ? Color.White : Ui.Muted;
            pair.Value.Invalidate();
        }
    }

    /// <summary>
    /// Opens the first stored template, or a blank designer when no template exists.
    /// </summary>
    private void TemplatesPage() => TemplateEditor(store.All<LabelTemplate>("template").FirstOrDefault());
    /// <summary>
    /// Returns true without asking when there is no designer, it is disposed, or it has no unsaved
    /// edits; otherwise the user decides.
    /// </summary>
    private bool LeaveDesigner() => activeDesigner == null || activeDesigner.IsDisposed || !activeDesigner.IsDirty ||
        MessageBox.Show("Discard unsaved label changes?", "Label designer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    /// <summary>
    /// Rebuilds the designer page for a template. Callers run LeaveDesigner first, because the
    /// previous designer is disposed here without asking. The designer is given a factory for a
    /// ten-item sample package used by previews, checks and trial prints.
    /// </summary>
    private void TemplateEditor(LabelTemplate? existing)
    {
        activeDesigner?.Dispose();
        content.Controls.Clear();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        content.Controls.Add(layout);
        var nav = Ui.Row();
        nav.Dock = DockStyle.Fill;
        var list = Ui.Combo(store.All<LabelTemplate>("template").Select(x => x.Name), existing?.Name ?? "");
        list.Width = 250;
        nav.Controls.Add(Ui.Label("Label templates", 10));
        nav.Controls.Add(list);
        nav.Controls.Add(Ui.Button("Load", () => { if (LeaveDesigner()) TemplateEditor(store.Get<LabelTemplate>("template", list.Text)); }));
        nav.Controls.Add(Ui.Button("New", () => { if (LeaveDesigner()) TemplateEditor(null); }));
        layout.Controls.Add(nav, 0, 0);
        var designer = new LabelDesigner(existing ?? new(), () => new()
        {
            Model = new() { Name = "SAMPLE" }, Serial = "RB20260926000001", Operator = user.Login, Station = store.Settings.Station,
            Completed = DateTime.Now, Items = Enumerable.Range(1, 10).Select(x => new ScanItem("SAMPLE" + x, DateTime.Now, "Preview")).ToList()
        });
        activeDesigner = designer;
        layout.Controls.Add(designer, 0, 1);
        // Validates the template and builds a print command only to surface build errors, then
        // returns the sample package.
        Package? Sample()
        {
            LabelDesign.Validate(designer.Template);
            var sample = designer.Sample(); Printer.Build(sample, store.Settings, false); return sample;
        }
        void SaveTemplate(bool saveAs)
        {
            var copy = LabelDesign.Copy(designer.Template);
            if (saveAs)
            {
                using var dialog = new Form { Text = "Save template as", Size = new(440, 160), StartPosition = FormStartPosition.CenterParent };
                Ui.FormStyle(dialog);
                var text = Ui.Text(copy.Name + " copy"); text.Dock = DockStyle.Top;
                var ok = Ui.Button("Save", () => dialog.DialogResult = DialogResult.OK); ok.Dock = DockStyle.Bottom;
                dialog.Controls.Add(text); dialog.Controls.Add(ok); dialog.AcceptButton = ok;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                copy.Name = text.Text.Trim();
            }
            copy.Name = copy.Name.Trim();
            LabelDesign.Validate(copy);
            // A name clash is checked for Save as, for a renamed template, and for a new template,
            // where existing is null so the names differ.
            if (saveAs || existing?.Name != copy.Name)
            {
                if (store.Get<LabelTemplate>("template", copy.Name) != null)
                    throw new Exception("That template name already exists. Choose another name or load the existing template.");
            }
            // MarkSaved clears the unsaved state before the page is rebuilt from the saved copy.
            store.Save("template", copy.Name, copy, user.Login); designer.MarkSaved(); TemplateEditor(copy);
        }
        var actions = Ui.Row();
        actions.Dock = DockStyle.Fill;
        actions.Controls.Add(Ui.Button("Save template", () => SaveTemplate(false), Ui.Green));
        actions.Controls.Add(Ui.Button("Save as…", () => SaveTemplate(true)));
        actions.Controls.Add(Ui.Button("Check label", () =>
        {
            var sample = Sample();
            var warnings = LabelDesign.Warnings(designer.Template, sample);
            Ui.ShowText("Label checks", warnings.Count == 0
                ? "No sample-data layout warnings. Verify a physical trial before production."
                : string.Join(Environment.NewLine, warnings));
        }));
        actions.Controls.Add(Ui.Button("Preview command", () => Ui.ShowText("TSC command preview", Printer.Build(Sample()!, store.Settings, false))));
        actions.Controls.Add(Ui.Button("Trial print", () =>
        {
            var settings = store.Settings;
            var sample = Sample();
            // In preview mode, the trial opens the preview dialog; otherwise it confirms, listing
            // any layout warnings, and sends one sample label on the UI thread.
            if (settings.PrintMode == "Preview only") ShowLabel(sample!);
            else
            {
                var warnings = LabelDesign.Warnings(designer.Template, sample!);
                var caution = warnings.Count > 0 ? "\n\nLayout warnings:\n" + string.Join("\n", warnings) : "";
                if (MessageBox.Show("Print one SAMPLE label on " + settings.Printer + "?" + caution, "Trial print", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                Printer.Send(settings.Printer, Printer.Build(sample!, settings, false)); MessageBox.Show("Sample label sent to printer.");
            }
        }));
        layout.Controls.Add(actions, 0, 2);
    }
    /// <summary>
    /// Yields every nested control lazily, in depth-first pre-order, with each parent before its
    /// children.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
    /// <summary>
    /// Always wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
