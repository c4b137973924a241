/*
 * Edits a label template in a WinForms control, with a toolbar and dimension fields on top, an
 * object tree on the left, a scaled drawing canvas in the middle, and a property grid and sample
 * values on the right. Edits come from the toolbar, context menu, property grid, tree drag, canvas
 * drag and keyboard, and each one pushes the current Template onto a LabelHistory before changing
 * it. Most of them then call RefreshView, which rebuilds the tree, fields and status line. The
 * shared selected field ties the tree, grid and canvas together. The refreshing flag stops
 * RefreshView's own control updates from being handled as user edits, and unsaved changes are
 * found by comparing the template's JSON with a snapshot.
 */
using System.Text.Json;

namespace PrintingPro;

public sealed class LabelDesigner : UserControl
{
    /// <summary>
    /// Replaced as a whole by Undo and Redo, so code that holds on to an old Template object may be
    /// editing a state that is no longer shown.
    /// </summary>
    public LabelTemplate Template { get; private set; }
    /// <summary>
    /// Index 1 of the print view combo is "Reprint", so selecting it shows reprint-only objects in
    /// the preview.
    /// </summary>
    public bool PreviewReprint => printView.SelectedIndex == 1;
    private readonly ToolStripComboBox printView = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 95, AccessibleName = "Print preview mode" };
    /// <summary>
    /// Any value other than true selects "Original" (index 0). Setting the index raises
    /// SelectedIndexChanged, which rebuilds the view.
    /// </summary>
    internal void SetPreviewReprint(bool value) => printView.SelectedIndex = value ? 1 : 0;
    private readonly LabelHistory history = new();
    private readonly TreeView tree = new()
    { Dock = DockStyle.Fill, BackColor = Ui.Panel, ForeColor = Ui.Ink, BorderStyle = BorderStyle.None,
      HideSelection = false, FullRowSelect = true, ItemHeight = 29, AllowDrop = true };
    private readonly PropertyGrid properties = new()
    { Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = true, PropertySort = PropertySort.Categorized,
      ViewBackColor = Ui.Panel, ViewForeColor = Ui.Ink, HelpBackColor = Ui.PanelAlt, HelpForeColor = Ui.Ink,
      CategoryForeColor = Ui.Ink, LineColor = Ui.Border };
    /// <summary>
    /// Adapts one LabelItem for the PropertyGrid, which gives the categories, display names and
    /// dropdowns. Each setter checks its value first and only then goes through Set, so a rejected
    /// value throws before any history entry is recorded.
    /// </summary>
    public sealed class ItemProperties
    {
        private LabelDesigner owner;
        private LabelItem item;
        public ItemProperties(LabelDesigner owner, LabelItem item) { this.owner = owner; this.item = item; }
        /// <summary>
        /// Refuses edits to a locked item. The unlock flag lets the Locked property itself be
        /// changed, because otherwise a locked object could never be unlocked from the grid.
        /// History is pushed before the change so that Undo restores the value from before the
        /// edit.
        /// </summary>
        private void Set(Action action, bool unlock = false)
        {
            if (item.Locked && !unlock) throw new Exception("Unlock the object before editing.");
            owner.history.Push(owner.Template); action();
        }
        [System.ComponentModel.Category("Identity")] public string Name { get => item.Name; set => Set(() => item.Name = value); }
        [System.ComponentModel.Category("Identity"), System.ComponentModel.TypeConverter(typeof(ObjectTypeConverter))]
        public string Type { get => item.Type; set => Set(() => item.Type = value); }
        [System.ComponentModel.Category("Identity")] public bool Locked { get => item.Locked; set => Set(() => item.Locked = value, true); }
        [System.ComponentModel.Category("Identity")] public bool Visible { get => item.Visible; set => Set(() => item.Visible = value); }
        [System.ComponentModel.Category("Printing"), System.ComponentModel.DisplayName("Only on reprint"), System.ComponentModel.Description("Hide this object on the original label; include it on explicit reprints.")]
        public bool OnlyOnReprint { get => item.OnlyOnReprint; set => Set(() => item.OnlyOnReprint = value); }
        [System.ComponentModel.Category("Content")] public string Value { get => item.Value; set => Set(() => item.Value = value); }
        /// <summary>
        /// X is checked against the whole label width, not against the width minus the object's
        /// width. A value equal to Template.Width is therefore accepted here, although dragging and
        /// the arrow keys clamp further.
        /// </summary>
        [System.ComponentModel.Category("Position (mm)")] public decimal X { get => item.X; set { if (value < 0 || value > owner.Template.Width) throw new Exception("X must be inside the label."); Set(() => item.X = value); } }
        [System.ComponentModel.Category("Position (mm)")] public decimal Y { get => item.Y; set { if (value < 0 || value > owner.Template.Height) throw new Exception("Y must be inside the label."); Set(() => item.Y = value); } }
        [System.ComponentModel.Category("Object area (mm)"), System.ComponentModel.Description("Selection area; native text and code widths depend on content and size.")]
        public decimal Width { get => item.Width; set { if (value <= 0 || value > 108) throw new Exception("Width must be greater than 0 and at most 108 mm."); Set(() => item.Width = value); } }
        [System.ComponentModel.Category("Object area (mm)")]
        public decimal Height { get => item.Height; set { if (value <= 0 || value > 500) throw new Exception("Height must be greater than 0 and at most 500 mm."); Set(() => item.Height = value); } }
        [System.ComponentModel.Category("Content"), System.ComponentModel.Description("Text multiplier (1–10); QR module size in dots (2–10). Code 128 uses 2-dot modules.")]
        public int Size { get => item.Size; set { if (value is < 1 or > 10) throw new Exception("Size must be 1–10."); Set(() => item.Size = value); } }
        [System.ComponentModel.Category("Content"), System.ComponentModel.Description("Clockwise around the object's X/Y anchor. Boxes and lines do not rotate.")]
        public int Rotation { get => item.Rotation; set { if (value is not (0 or 90 or 180 or 270)) throw new Exception("Use 0, 90, 180 or 270."); Set(() => item.Rotation = value); } }
    }
    /// <summary>
    /// Returning true from GetStandardValuesExclusive turns the Type cell into a closed dropdown of
    /// the five object types that the "+ Add" menu also offers.
    /// </summary>
    public sealed class ObjectTypeConverter : System.ComponentModel.StringConverter
    {
        public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext? context) => true;
        public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext? context) => true;
        public override StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext? context) =>
            new(new[] { "Text", "Barcode", "QR", "Box", "Line" });
    }
    private readonly Panel viewport = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Background };
    /// <summary>
    /// A double-buffered drawing surface that can take focus, so that keyboard shortcuts reach it
    /// after it is clicked.
    /// </summary>
    private sealed class DesignCanvas : Panel
    {
        public DesignCanvas()
        { DoubleBuffered = true; TabStop = true; BackColor = Ui.Background; SetStyle(ControlStyles.Selectable, true); }
        /// <summary>
        /// Arrow keys would normally be used for focus navigation and never reach KeyDown. Marking
        /// them as input keys lets HandleKey nudge the selected object.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            return key is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
        }
    }
    private readonly DesignCanvas canvas = new();
    private readonly ToolStrip tools = new() { GripStyle = ToolStripGripStyle.Hidden, BackColor = Ui.PanelAlt, ForeColor = Ui.Ink, Padding = new(4) };
    private readonly ToolStripButton undo = new("Undo"), redo = new("Redo"), grid = new("Grid") { CheckOnClick = true, Checked = true };
    private readonly ToolStripButton snap = new("Snap 1 mm") { CheckOnClick = true, Checked = true };
    private readonly ToolStripButton sample = new("Sample data") { CheckOnClick = true, Checked = true };
    private readonly Label status = new()
    { Dock = DockStyle.Fill, ForeColor = Ui.Muted, AutoEllipsis = true, Padding = new(5), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    private readonly TextBox name = Ui.Text(""); private readonly NumericUpDown width = Ui.Number(100, 10, 108),
        height = Ui.Number(60, 10, 500), gap = Ui.Number(3, 0, 20);
    private readonly TextBox sampleModel = Ui.Text("SAMPLE"), sampleSerial = Ui.Text("RB20260926000001");
    /// <summary>
    /// Called each time sample data is needed. Sample then overwrites the model, serial, snapshot
    /// and reprint flag on the package it returns.
    /// </summary>
    private readonly Func<Package> sampleFactory;
    /// <summary>
    /// selected is the single object that the tree, grid, canvas and keyboard all act on. clipboard
    /// holds a copy that Paste copies again, so one clipboard entry can be pasted many times.
    /// </summary>
    private LabelItem? selected, clipboard;
    /// <summary>
    /// refreshing is true while RefreshView is writing into the controls. fit makes ResizeCanvas
    /// compute the zoom from the viewport. dragRecorded makes sure a drag pushes history only once.
    /// </summary>
    private bool refreshing, fit = true, dragging, dragRecorded;
    private float zoom = 1;
    private System.Drawing.Point dragStart;
    /// <summary>
    /// The object's position when the drag began. Each mouse move is computed from these and
    /// dragStart, so rounding errors do not build up across events.
    /// </summary>
    private decimal originalX, originalY;
    /// <summary>
    /// The JSON of the template at construction or at the last MarkSaved, compared by IsDirty.
    /// </summary>
    private string saved;

    public LabelDesigner(LabelTemplate template, Func<Package> sampleFactory)
    {
        // Edits are made on the result of LabelDesign.Copy, not on the template argument itself.
        Template = LabelDesign.Copy(template);
        saved = JsonSerializer.Serialize(Template);
        this.sampleFactory = sampleFactory;
        selected = Template.Items.FirstOrDefault();
        Dock = DockStyle.Fill; BackColor = Ui.Background;
        // Rows, top to bottom: the dimension fields (48 px), the toolbar (36 px), the three-column
        // editor (fills the rest) and the status line (42 px).
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); Controls.Add(root);
        var dims = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
        // Gives each numeric field the same width, a 0.5 mm step with one decimal place, and an
        // accessible name, then adds it after its caption label.
        void Field(string label, NumericUpDown field)
        {
            field.Width = 65; field.DecimalPlaces = 1; field.Increment = .5M; field.AccessibleName = label;
            dims.Controls.Add(Ui.Label(label)); dims.Controls.Add(field);
        }
        name.Width = 180; name.AccessibleName = "Template name"; dims.Controls.Add(Ui.Label("Name")); dims.Controls.Add(name);
        Field("Width mm", width); Field("Height mm", height); Field("Gap mm", gap);
        root.Controls.Add(dims, 0, 0); root.Controls.Add(tools, 0, 1);
        // Columns: the 205 px object tree, the canvas viewport taking the remaining width, and the
        // 255 px properties panel.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 255));
        root.Controls.Add(layout, 0, 2);
        var treePanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Ui.Panel };
        treePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); treePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        treePanel.Controls.Add(Ui.Label("OBJECTS / LAYERS"), 0, 0); treePanel.Controls.Add(tree, 0, 1);
        layout.Controls.Add(treePanel, 0, 0);
        layout.Controls.Add(viewport, 1, 0); viewport.Controls.Add(canvas);
        var propertiesPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Ui.Panel };
        propertiesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); propertiesPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        propertiesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); propertiesPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        propertiesPanel.Controls.Add(Ui.Label("OBJECT PROPERTIES"), 0, 0); propertiesPanel.Controls.Add(properties, 0, 1);
        propertiesPanel.Controls.Add(Ui.Label("SAMPLE VALUES (preview only)", 9), 0, 2);
        var samples = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        sampleModel.Width = 225; sampleModel.AccessibleName = "Sample model"; sampleSerial.Width = 225; sampleSerial.AccessibleName = "Sample serial";
        samples.Controls.Add(sampleModel); samples.Controls.Add(sampleSerial);
        propertiesPanel.Controls.Add(samples, 0, 3);
        layout.Controls.Add(propertiesPanel, 2, 0);
        root.Controls.Add(status, 0, 3);

        var add = new ToolStripDropDownButton("+ Add");
        foreach (var type in new[] { "Text", "Barcode", "QR", "Box", "Line" })
        add.DropDownItems.Add(type, null, (_, _) => Add(type));
        tools.Items.Add(add);
        ToolStripButton Button(string text, Action action)
        { var b = new ToolStripButton(text); b.Click += (_, _) => Ui.Guard(action); tools.Items.Add(b); return b; }
        Button("Duplicate", Duplicate); Button("Delete", Delete);
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(undo); tools.Items.Add(redo);
        undo.Click += (_, _) => Undo(); redo.Click += (_, _) => Redo();
        tools.Items.Add(new ToolStripSeparator());
        // A zoom step turns fit mode off. "Fit" turns it back on so the canvas follows the
        // viewport size again.
        Button("−", () => Zoom(.8F)); Button("+", () => Zoom(1.25F)); Button("Fit", () => { fit = true; ResizeCanvas(); });
        tools.Items.Add(grid); tools.Items.Add(snap); tools.Items.Add(sample);
        printView.Items.AddRange(["Original", "Reprint"]); printView.SelectedIndex = 0;
        // Places the Original/Reprint selector right after the "+ Add" dropdown.
        tools.Items.Insert(1, printView);
        printView.SelectedIndexChanged += (_, _) => RefreshView(true);
        grid.CheckedChanged += (_, _) => canvas.Invalidate();
        sample.CheckedChanged += (_, _) => RefreshView(true);
        var insert = new ToolStripDropDownButton("Insert field");
        foreach (var value in new[] { "MODEL", "SERIAL", "QUANTITY", "DATE", "TIME", "OPERATOR", "STATION", "BARCODE1", "BARCODES" })
            insert.DropDownItems.Add(value, null, (_, _) => Change(() =>
            { if (selected != null && !selected.Locked) selected.Value += "{" + value + "}"; }));
        tools.Items.Add(insert);
        var align = new ToolStripDropDownButton("Align");
        foreach (var target in new[] { "Left", "Center", "Right", "Top", "Middle", "Bottom" })
        {
            align.DropDownItems.Add(target, null, (_, _) =>
            {
                if (selected == null || selected.Locked) return;
                Change(() =>
                {
                    // Only the horizontal targets change X, and only the vertical targets change
                    // Y. For example, Center on a 100 mm label with a 40 mm object sets X to 30.
                    // Math.Max keeps the result at 0 or more when the object is wider than the
                    // label.
                    selected!.X = target switch { "Left" => 0, "Center" => Math.Max(0, (Template.Width - selected.Width) / 2), "Right" => Math.Max(0, Template.Width - selected.Width), _ => selected.X };
                    selected.Y = target switch { "Top" => 0, "Middle" => Math.Max(0, (Template.Height - selected.Height) / 2), "Bottom" => Math.Max(0, Template.Height - selected.Height), _ => selected.Y };
                });
            });
        }
        tools.Items.Add(align);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Duplicate", null, (_, _) => Duplicate());
        menu.Items.Add("Delete", null, (_, _) => Delete());
        menu.Items.Add("Copy", null, (_, _) => { if (selected != null) clipboard = LabelDesign.Copy(selected); });
        menu.Items.Add("Paste", null, (_, _) => Paste());
        menu.Items.Add("Move up", null, (_, _) => Reorder(-1));
        menu.Items.Add("Move down", null, (_, _) => Reorder(1));
        tree.ContextMenuStrip = menu;
        // Ignored during RefreshView, because rebuilding the tree and restoring its selection
        // would otherwise overwrite selected.
        tree.AfterSelect += (_, e) =>
        { if (refreshing) return; selected = e.Node?.Tag as LabelItem; ShowProperties(); canvas.Invalidate(); };
        // Grid edits change the item through ItemProperties.Set and are shown only after this full
        // refresh.
        properties.PropertyValueChanged += (_, _) => RefreshView();
        // Selects the node on any mouse button, so a right-click context menu acts on the node
        // that was clicked.
        tree.NodeMouseClick += (_, e) => tree.SelectedNode = e.Node;
        tree.ItemDrag += (_, e) => { if (e.Item is TreeNode n && n.Tag is LabelItem item && !item.Locked) tree.DoDragDrop(n, DragDropEffects.Move); };
        tree.DragOver += (_, e) => e.Effect = e.Data?.GetData(typeof(TreeNode)) is TreeNode ? DragDropEffects.Move : DragDropEffects.None;
        tree.DragDrop += (_, e) =>
        {
            // Does nothing unless a LabelItem node is dropped onto a different LabelItem node.
            // Locked items cannot start a drag (see ItemDrag), but they can be drop targets.
            if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode { Tag: LabelItem item } || tree.GetNodeAt(tree.PointToClient(new(e.X, e.Y)))?.Tag is not LabelItem target || ReferenceEquals(target, item)) return;
            // The target's index is read before the moved item is removed. With [A, B, C],
            // dropping A on C gives [B, C, A], and dropping C on A gives [C, A, B].
            Change(() => { var index = Template.Items.IndexOf(target); Template.Items.Remove(item); Template.Items.Insert(index, item); selected = item; });
        };
        // These fields are skipped while refreshing, because RefreshView writes them itself and
        // each real change would otherwise push a history entry.
        name.TextChanged += (_, _) => { if (!refreshing) Change(() => Template.Name = name.Text); };
        width.ValueChanged += (_, _) => { if (!refreshing) Change(() => Template.Width = width.Value); };
        height.ValueChanged += (_, _) => { if (!refreshing) Change(() => Template.Height = height.Value); };
        gap.ValueChanged += (_, _) => { if (!refreshing) Change(() => Template.Gap = gap.Value); };
        // A sample text change only redraws and updates the warnings. The tree and grid are not
        // rebuilt.
        sampleModel.TextChanged += (_, _) => RefreshView(false); sampleSerial.TextChanged += (_, _) => RefreshView(false);
        viewport.SizeChanged += (_, _) => ResizeCanvas();
        canvas.Paint += PaintCanvas; canvas.MouseDown += MouseStart; canvas.MouseMove += MouseDrag; canvas.MouseUp += (_, _) => EndDrag();
        // Ends the drag if mouse capture is lost without a MouseUp, for example when another
        // window takes focus.
        canvas.MouseCaptureChanged += (_, _) => { if (!canvas.Capture) EndDrag(); };
        canvas.KeyDown += HandleKey; tree.KeyDown += HandleKey;
        RefreshView();
    }

    /// <summary>
    /// Builds the preview package that feeds the canvas drawing, placeholder expansion and the
    /// warnings. The live Template object is attached as the snapshot.
    /// </summary>
    public Package Sample()
    {
        var package = sampleFactory();
        package.Model = new() { Name = sampleModel.Text }; package.Serial = sampleSerial.Text;
        package.LabelSnapshot = Template; package.PreviewReprint = PreviewReprint;
        return package;
    }
    /// <summary>
    /// Call after the template has been written out, so IsDirty and the "Unsaved" marker in the
    /// status line reset.
    /// </summary>
    public void MarkSaved() { saved = JsonSerializer.Serialize(Template); RefreshView(); }
    /// <summary>
    /// Compares serialized JSON, so a change that is then changed back counts as clean.
    /// </summary>
    public bool IsDirty => JsonSerializer.Serialize(Template) != saved;

    /// <summary>
    /// The standard edit path: record the template, change it, then rebuild the view. Anything that
    /// mutates Template without going through this has no undo step.
    /// </summary>
    private void Change(Action action) { history.Push(Template); action(); RefreshView(); }
    private void ShowProperties() => properties.SelectedObject = selected == null ? null : new ItemProperties(this, selected);

    /// <summary>
    /// With rebuild false, only the undo/redo buttons, status line and canvas are updated, and the
    /// tree, grid and dimension fields stay as they are. The refreshing flag is set for the whole
    /// method so that control events fired here are ignored.
    /// </summary>
    private void RefreshView(bool rebuild = true)
    {
        refreshing = true;
        if (rebuild)
        {
            name.Text = Template.Name;
            // Clamped because NumericUpDown throws when Value is set outside its range, and a
            // loaded template may have sizes the fields do not allow.
            width.Value = Math.Clamp(Template.Width, width.Minimum, width.Maximum); height.Value = Math.Clamp(Template.Height, height.Minimum, height.Maximum);
            gap.Value = Math.Clamp(Template.Gap, gap.Minimum, gap.Maximum);
            tree.BeginUpdate(); tree.Nodes.Clear();
            var root = tree.Nodes.Add("Label: " + (Template.Name == "" ? "Untitled" : Template.Name));
            foreach (var item in Template.Items)
            {
                var node = root.Nodes.Add((item.Locked ? "[locked] " : "") + (item.Visible ? "" : "[hidden] ") + (item.OnlyOnReprint ? "[reprint] " : "") + LabelDesign.Caption(item));
                node.Tag = item; node.ForeColor = item.Visible ? Ui.Ink : Ui.Muted;
                // Selecting the node inside the refresh restores the highlight, and the
                // AfterSelect handler ignores it.
                if (ReferenceEquals(item, selected)) tree.SelectedNode = node;
            }
            root.Expand(); tree.EndUpdate(); ShowProperties();
        }
        undo.Enabled = history.CanUndo; redo.Enabled = history.CanRedo;
        var warnings = LabelDesign.Warnings(Template, Sample());
        // Shows the first warning and a count of the others. For example, three warnings give
        // "first (+2 more)". With no warnings a usage hint is shown instead.
        status.Text = (IsDirty ? "Unsaved • " : "") + Template.Items.Count.ToString() + " objects • " + (warnings.Count > 0 ? warnings[0] + (warnings.Count > 1 ? $" (+{warnings.Count - 1} more)" : "") : "Drag to move • arrows: 1 mm • Shift+arrows: 0.1 mm");
        status.ForeColor = warnings.Count > 0 ? Ui.Orange : Ui.Muted;
        refreshing = false; ResizeCanvas();
    }

    /// <summary>
    /// Pixels per millimetre. The base is 8 px/mm times zoom, and it never goes below 0.25 even at
    /// the smallest zoom of 0.025, where 8 × 0.025 = 0.2.
    /// </summary>
    private float CanvasScale => Math.Max(.25F, 8F * zoom);
    private void ResizeCanvas()
    {
        viewport.AutoScroll = !fit; if (fit) canvas.Location = System.Drawing.Point.Empty;
        // The 65 px margin leaves room for the 32 px rulers on the left and top. For example, a
        // 865×465 viewport and a 100×60 mm label give min(8, 6.67) / 8 ≈ 0.83 zoom, which is about
        // 6.67 px/mm.
        if (fit) zoom = Math.Clamp(Math.Min(
            (viewport.ClientSize.Width - 65) / (float)Template.Width,
            (viewport.ClientSize.Height - 65) / (float)Template.Height) / 8F, .025F, 4F);
        canvas.Size = new(Math.Max(100, (int)((float)Template.Width * CanvasScale) + 65), Math.Max(100, (int)((float)Template.Height * CanvasScale) + 65));
        canvas.Invalidate();
    }
    private void Zoom(float factor) { fit = false; zoom = Math.Clamp(zoom * factor, .025F, 4F); ResizeCanvas(); }
    /// <summary>
    /// Draws the white label at a 32 px offset, rulers every 10 mm, an optional 5 mm grid, the
    /// label contents, and then the selection outlines in millimetre coordinates.
    /// </summary>
    private void PaintCanvas(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics; var scale = CanvasScale; var width = (float)Template.Width * scale; var height = (float)Template.Height * scale;
        g.FillRectangle(Brushes.White, 32, 32, width, height);
        using var ruler = new Pen(Ui.Muted);
        using var rulerText = new SolidBrush(Ui.Muted); using var rulerFont = new Font("Segoe UI", 8F);
        for (var x = 0; x <= Template.Width; x += 10) { g.DrawLine(ruler, 32 + x * scale, 27, 32 + x * scale, 32); g.DrawString(x.ToString(), rulerFont, rulerText, 32 + x * scale, 8); }
        for (var y = 0; y <= Template.Height; y += 10) { g.DrawLine(ruler, 27, 32 + y * scale, 32, 32 + y * scale); g.DrawString(y.ToString(), rulerFont, rulerText, 0, 32 + y * scale); }
        var state = g.Save(); g.TranslateTransform(32, 32); g.ScaleTransform(scale, scale);
        // Pen widths are divided by the scale so the lines stay about one pixel wide after
        // ScaleTransform.
        if (grid.Checked) using (var gridPen = new Pen(Color.FromArgb(230, 235, 240), 1F / scale))
        { for (var x = 0; x <= Template.Width; x += 5) g.DrawLine(gridPen, x, 0, x, (float)Template.Height); for (var y = 0; y <= Template.Height; y += 5) g.DrawLine(gridPen, 0, y, (float)Template.Width, y); }
        LabelDesign.Draw(g, Template, sample.Checked ? Sample() : null, PreviewReprint);
        // The dashed rectangle is the stored object area. It is orange for a locked object, and it
        // is not drawn for a reprint-only object while the original is previewed.
        if (selected != null && (!selected.OnlyOnReprint || PreviewReprint))
        {
            using var pen = new Pen(selected.Locked ? Color.Orange : Color.DodgerBlue, 1.5F / scale) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(pen, (float)selected.X, (float)selected.Y, (float)selected.Width, (float)selected.Height);
            try
            {
                // The green rectangle shows the printed bounds, worked out from the expanded
                // sample text when sample data is on. Any exception skips this outline only.
                var bounds = LabelDesign.PrintedBounds(selected, sample.Checked ? Printer.Expand(selected.Value, Sample()) : selected.Value);
                using var actual = new Pen(Color.FromArgb(150, 30, 150, 70), 1F / scale); g.DrawRectangle(actual, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
            catch { }
        }
        g.Restore(state);
    }

    private void MouseStart(object? sender, MouseEventArgs e)
    {
        canvas.Focus();
        if (e.Button != MouseButtons.Left) return;
        // Converts the mouse position to label millimetres by removing the 32 px offset and
        // dividing by the scale.
        var x = (e.X - 32) / CanvasScale; var y = (e.Y - 32) / CanvasScale;
        // When objects overlap, the last matching item in the list is chosen. Hidden objects, and
        // reprint-only objects while the original is previewed, cannot be clicked, and a click on
        // empty space clears the selection.
        selected = Template.Items.LastOrDefault(i => i.Visible && (!i.OnlyOnReprint || PreviewReprint) && new RectangleF((float)i.X, (float)i.Y, (float)i.Width, (float)i.Height).Contains(x, y));
        RefreshView(); if (selected == null || selected.Locked) return;
        // Capturing the mouse keeps MouseMove events coming while the pointer is outside the
        // canvas.
        dragging = true; dragRecorded = false; dragStart = e.Location; originalX = selected.X; originalY = selected.Y; canvas.Capture = true;
    }
    private void MouseDrag(object? sender, MouseEventArgs e)
    {
        if (!dragging || selected == null) return;
        var step = snap.Checked ? 1M : .1M;
        // New position equals the start position plus the pixel delta divided by the scale,
        // rounded to the snap step. For example, at 8 px/mm with 1 mm snap, starting at 10 mm and
        // moving 22 px gives 12.75, which rounds to 13.
        var x = Math.Round((originalX + (decimal)((e.X - dragStart.X) / CanvasScale)) / step) * step;
        var y = Math.Round((originalY + (decimal)((e.Y - dragStart.Y) / CanvasScale)) / step) * step;
        // Keeps the whole object area on the label. A value of 0 is used when the object is larger
        // than the label.
        x = Math.Clamp(x, 0, Math.Max(0, Template.Width - selected.Width)); y = Math.Clamp(y, 0, Math.Max(0, Template.Height - selected.Height));
        if (x == selected.X && y == selected.Y) return;
        // History is pushed only on the first move that actually changes the position, so a click
        // without movement adds no undo step.
        if (!dragRecorded) { history.Push(Template); dragRecorded = true; }
        // Only repaints during the drag. The full RefreshView runs in EndDrag.
        selected.X = x; selected.Y = y; canvas.Invalidate();
    }
    private void EndDrag()
    {
        if (!dragging) return;
        dragging = false; canvas.Capture = false; RefreshView();
    }

    /// <summary>
    /// Placeholder values by type: QR and Barcode get {SERIAL}, Box and Line get an empty value,
    /// and Text gets {MODEL}. Sizes are capped at 5 mm less than the label, so on a 30 mm wide
    /// label the width is 25 instead of 40.
    /// </summary>
    public void Add(string type) => Change(() =>
    {
        var item = new LabelItem { Type = type, Value = type is "QR" or "Barcode" ? "{SERIAL}" : type is "Box" or "Line" ? "" : "{MODEL}" };
        item.Width = Math.Min(40, Template.Width - 5);
        item.Height = type == "QR" ? Math.Min(20, Template.Height - 5) : type == "Barcode" ? Math.Min(15, Template.Height - 5) : Math.Min(8, Template.Height - 5);
        selected = item; Template.Items.Add(selected);
    });

    public void Duplicate()
    {
        if (selected == null) return;
        // Goes through the clipboard, so duplicating replaces whatever was copied before.
        clipboard = LabelDesign.Copy(selected); Paste();
    }

    private void Paste()
    {
        if (clipboard == null) return;
        // The pasted object is unlocked, renamed from its caption plus " copy", and moved 2 mm
        // right and down within the label. It is added last, so it wins click hit-tests over
        // objects it overlaps.
        Change(() => { selected = LabelDesign.Copy(clipboard); selected.Name = LabelDesign.Caption(selected) + " copy"; selected.Locked = false; selected.X = Math.Clamp(selected.X + 2, 0, Math.Max(0, Template.Width - selected.Width)); selected.Y = Math.Clamp(selected.Y + 2, 0, Math.Max(0, Template.Height - selected.Height)); Template.Items.Add(selected); });
    }
    public void Delete() { if (selected == null || selected.Locked) return; Change(() => { Template.Items.Remove(selected!); selected = null; }); }
    private void Reorder(int delta)
    {
        if (selected == null || selected.Locked) return;
        // The target index is clamped, so moving the first object up or the last one down puts it
        // back where it was. A history step is still recorded.
        Change(() => { var index = Template.Items.IndexOf(selected!); var target = Math.Clamp(index + delta, 0, Template.Items.Count - 1); Template.Items.RemoveAt(index); Template.Items.Insert(target, selected!); });
    }
    /// <summary>
    /// Selection is restored by list position rather than by object, because the restored template
    /// holds different item objects. If that position no longer exists, nothing is selected.
    /// </summary>
    public void Undo() { var index = selected == null ? -1 : Template.Items.IndexOf(selected); Template = history.Undo(Template); selected = index >= 0 && index < Template.Items.Count ? Template.Items[index] : null; RefreshView(); }
    /// <summary>
    /// Redo clears the selection instead of mapping it by position.
    /// </summary>
    public void Redo() { Template = history.Redo(Template); selected = null; RefreshView(); }
    private void HandleKey(object? sender, KeyEventArgs e)
    {
        // Ctrl shortcuts are checked before Delete and the arrows. Keys that match nothing return
        // early and stay unhandled, so the tree still gets its normal navigation.
        if (e.Control && e.KeyCode == Keys.Z) Undo();
        else if (e.Control && e.KeyCode == Keys.Y) Redo();
        else if (e.Control && e.KeyCode == Keys.D) Duplicate();
        else if (e.Control && e.KeyCode == Keys.C) { if (selected != null) clipboard = LabelDesign.Copy(selected); }
        else if (e.Control && e.KeyCode == Keys.V) Paste();
        else if (e.KeyCode == Keys.Delete) Delete();
        else if (selected is { Locked: false } && e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            // Shift nudges by 0.1 mm and plain arrows by 1 mm. Each key press is its own undo
            // step, and the position is clamped so the object stays on the label.
            var step = e.Shift ? .1M : 1M;
            Change(() =>
            {
                selected!.X = Math.Clamp(selected.X + (e.KeyCode == Keys.Left ? -step : e.KeyCode == Keys.Right ? step : 0), 0, Math.Max(0, Template.Width - selected.Width));
                selected.Y = Math.Clamp(selected.Y + (e.KeyCode == Keys.Up ? -step : e.KeyCode == Keys.Down ? step : 0), 0, Math.Max(0, Template.Height - selected.Height));
            });
        }
        else return;
        // Marking the key handled and suppressing the key press stops the tree or canvas from also
        // acting on the same key.
        e.Handled = e.SuppressKeyPress = true;
    }
}
