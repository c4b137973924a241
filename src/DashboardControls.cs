namespace PrintingPro;

/// <summary>
/// A production dashboard card: a small muted caption, a large value and a small detail line on the
/// panel colour, marked on the left with its accent colour.
/// </summary>
public sealed class DashboardCard : Control
{
    private readonly Color accent;
    private string caption, value = "", detail = "";
    public string Caption { get => caption; set { caption = value; Invalidate(); } }
    public string Value { get => value; set { this.value = value; Invalidate(); } }
    public string Detail { get => detail; set { detail = value; Invalidate(); } }
    public DashboardCard(string caption, Color accent)
    { this.caption = caption; this.accent = accent; Dock = DockStyle.Fill; Margin = new(0, 0, 10, 0); BackColor = Ui.Panel; DoubleBuffered = true; ResizeRedraw = true; }
    protected override void OnPaint(PaintEventArgs e)
    {
        using (var bar = new SolidBrush(accent)) e.Graphics.FillRectangle(bar, 0, 0, 5, Height);
        using var small = new Font("Segoe UI", 9); using var large = new Font("Segoe UI Semibold", 22);
        TextRenderer.DrawText(e.Graphics, caption, small, new Rectangle(18, 10, Width - 24, 20), Ui.Muted, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, value, large, new Rectangle(16, 30, Width - 22, 46), Ui.Ink, TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, detail, small, new Rectangle(18, Height - 30, Width - 24, 20), Ui.Muted, TextFormatFlags.EndEllipsis);
    }
}
/// <summary>
/// Shows scanned pieces against the carton quantity as a ring whose arc is Count / Target of the
/// circle, with "Count / Target" in the middle.
/// </summary>
public sealed class ScanProgressRing : Control
{
    public int Count { get; private set; }
    public int Target { get; private set; }
    public ScanProgressRing() { DoubleBuffered = true; ResizeRedraw = true; }
    public void SetProgress(int count, int target) { Count = count; Target = target; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var size = Math.Min(Width, Height) - 24;
        if (size <= 0) return;
        var ring = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var track = new Pen(Ui.Border, 14)) e.Graphics.DrawEllipse(track, ring);
        if (Target > 0) using (var arc = new Pen(Count >= Target ? Ui.Green : Ui.Blue, 14)) e.Graphics.DrawArc(arc, ring, -90, 360f * Math.Min(Count, Target) / Target);
        using var font = new Font("Segoe UI Semibold", 20);
        TextRenderer.DrawText(e.Graphics, $"{Count} / {Target}", font, ring, Ui.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
