/*
 * Measures, checks and draws label objects, and keeps an undo/redo history of templates.
 * PrintedSize encodes barcode and QR values to get their size, PrintedBounds turns that size
 * around the object origin, and Warnings tests those bounds using values expanded from a sample
 * package. Draw uses the same cell sizes, character spacing and rotation, so the preview matches
 * what Warnings measured. Validate checks only the stored object areas, not the printed content.
 * LabelHistory keeps JSON snapshots, so a restored template shares no objects with the one being
 * edited.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using ZXing;
using ZXing.Common;

namespace PrintingPro;

/// <summary>Label geometry, validation, warnings, drawing and a small edit history.</summary>
public static class LabelDesign {
    /// Deep-copy a serializable model through JSON.
    public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// User-visible object name; falls back to type and value when unnamed.
    public static string Caption(LabelItem i) => string.IsNullOrWhiteSpace(i.Name) ? i.Type + ": " + i.Value : i.Name;

    /// Encode as a ZXing matrix without margin.
    public static BitMatrix Encode(LabelItem i, string value) => new MultiFormatWriter().encode(value, i.Type == "QR" ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, 0, 0,
        new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });

    /// Printed object size before rotation; X/Y in the model is the rotation origin.
    public static System.Drawing.SizeF PrintedSize(LabelItem i, string value) {
        if (i.Type is "Barcode" or "QR") {
            var matrix = Encode(i, value);
            // QR cells are a clamped Size divided by 8, so Size 1 draws like Size 2 (0.25) and a
            // 21-module QR at Size 4 is 10.5 wide; barcode modules are always 0.25 wide.
            float cell = i.Type == "QR" ? Math.Clamp(i.Size, 2, 10) / 8f : 0.25f;
            // A barcode matrix is one row, so its height comes from the object's Height rather
            // than the matrix.
            return new SizeF(matrix.Width * cell, i.Type == "QR" ? matrix.Height * cell : (float)i.Height);
        }
        // Each character is 2×Size wide and 3×Size tall, so "ABC" at Size 2 measures 12 by 6,
        // which matches the per-character steps in Draw.
        if (i.Type == "Text") return new SizeF(value.Length * 2 * i.Size, 3 * i.Size);
        return new SizeF((float)i.Width, (float)i.Height);
    }

    /// Printed bounds after rotation around the object origin.
    public static RectangleF PrintedBounds(LabelItem i, string value) {
        var size = PrintedSize(i, value);
        float x = (float)i.X, y = (float)i.Y;
        // Box and Line ignore Rotation here and in Draw.
        if (i.Type is "Box" or "Line") return new RectangleF(x, y, size.Width, size.Height);
        // A positive angle turns clockwise with y pointing down, so at 90 the content spans from x
        // − height to x. Any other angle is treated as 0.
        return i.Rotation switch {
            90 => new RectangleF(x - size.Height, y, size.Height, size.Width),
            180 => new RectangleF(x - size.Width, y - size.Height, size.Width, size.Height),
            270 => new RectangleF(x, y - size.Width, size.Height, size.Width),
            _ => new RectangleF(x, y, size.Width, size.Height)
        };
    }

    /// <summary>
    /// Throws on the first problem found and returns nothing when the template passes.
    /// </summary>
    public static void Validate(LabelTemplate t) {
        if (string.IsNullOrWhiteSpace(t.Name) || t.Items.Count == 0) throw new Exception("Enter a template name and add at least one object.");
        if (t.Width is < 10 or > 108 || t.Height is < 10 or > 500 || t.Gap is < 0 or > 20) throw new Exception("Label size or gap is outside the supported range.");
        foreach (var i in t.Items) {
            if (i.Type is not ("Text" or "Barcode" or "QR" or "Box" or "Line")) throw new Exception("Choose Text, Barcode, QR, Box or Line.");
            // Only the object's own area is checked here; content that overflows it is reported by
            // Warnings.
            if (i.X < 0 || i.Y < 0 || i.Width <= 0 || i.Height <= 0 || i.X + i.Width > t.Width || i.Y + i.Height > t.Height) throw new Exception(Caption(i) + ": object area must fit inside the label.");
            if (i.Size is < 1 or > 10 || i.Rotation is not (0 or 90 or 180 or 270)) throw new Exception("Size must be 1–10 and rotation 0, 90, 180 or 270.");
        }
    }

    public static List<string> Warnings(LabelTemplate t, Package sample) {
        var result = new List<string>();
        // Reprint-only objects are checked only when the sample package asks for a reprint
        // preview.
        foreach (var i in t.Items.Where(x => x.Visible && (!x.OnlyOnReprint || sample.PreviewReprint))) {
            try {
                var value = Printer.Expand(i.Value, sample); var r = PrintedBounds(i, value);
                if (r.Left < 0 || r.Top < 0 || r.Right > (float)t.Width || r.Bottom > (float)t.Height) result.Add(Caption(i) + ": printed content may extend outside label.");
                // Rotated objects are skipped because their bounds swap width and height.
                if (i.Rotation == 0 && (r.Width > (float)i.Width || r.Height > (float)i.Height)) result.Add(Caption(i) + ": printed content exceeds its object area.");
                // The margin is four QR cells (Size 4 gives 2) or ten barcode modules (10 × 0.25 =
                // 2.5).
                float quiet = i.Type == "QR" ? Math.Clamp(i.Size, 2, 10) / 2f : i.Type == "Barcode" ? 2.5f : 0;
                if (quiet > 0 && (r.Left < quiet || r.Top < quiet || r.Right + quiet > (float)t.Width || r.Bottom + quiet > (float)t.Height)) result.Add(Caption(i) + ": leave more blank space around the code.");
            } catch (Exception ex) { result.Add(Caption(i) + ": " + ex.Message); }
        }
        return result;
    }

    /// Render the object model, filled with a package's values when one is given.
    public static void Draw(Graphics g, LabelTemplate t, Package? p, bool reprint = false) {
        // Reprint-only objects are drawn when the caller or the package asks for a reprint.
        foreach (var i in t.Items.Where(x => x.Visible && (!x.OnlyOnReprint || reprint || (p?.PreviewReprint ?? false)))) {
            // Restoring the state in finally keeps one object's translation and rotation from
            // moving the next object.
            var state = g.Save();
            // An ArgumentException draws a red outline of the object area, and any other failure
            // draws red text. Both are drawn in the object's moved space.
            try {
                // Without a package the raw template value is drawn.
                string value = p == null ? i.Value : Printer.Expand(i.Value, p);
                g.TranslateTransform((float)i.X, (float)i.Y);
                if (i.Type is not ("Box" or "Line")) g.RotateTransform(i.Rotation);
                // Text is drawn one character at a time, 2×Size apart, with a 3×Size pixel font,
                // so its width follows PrintedSize rather than the font's own spacing.
                if (i.Type is "Barcode" or "QR") {
                    var m = Encode(i, value);
                    float cell = i.Type == "QR" ? Math.Clamp(i.Size, 2, 10) / 8f : 0.25f;
                    // Each dark cell becomes a QR square or a full-height barcode bar starting at
                    // y 0.
                    for (int y = 0; y < m.Height; y++) for (int x = 0; x < m.Width; x++) if (m[x, y]) g.FillRectangle(Brushes.Black, x * cell, i.Type == "QR" ? y * cell : 0, cell, i.Type == "QR" ? cell : (float)i.Height);
                } else if (i.Type == "Box") using (var pen = new Pen(Color.Black, .25f)) g.DrawRectangle(pen, 0, 0, (float)i.Width, (float)i.Height);
                else if (i.Type == "Line") g.FillRectangle(Brushes.Black, 0, 0, (float)i.Width, (float)i.Height);
                else using (var font = new Font("Consolas", 3 * i.Size, GraphicsUnit.Pixel))
                    using (var format = (StringFormat)StringFormat.GenericTypographic.Clone()) for (int x = 0; x < value.Length; x++) g.DrawString(value[x].ToString(), font, Brushes.Black, x * 2 * i.Size, 0, format);
            } catch (ArgumentException) { using var pen = new Pen(Color.Red, .3f); g.DrawRectangle(pen, 0, 0, (float)i.Width, (float)i.Height); }
            catch (Exception) { g.DrawString("Invalid field", SystemFonts.DefaultFont, Brushes.Red, 0, 0); }
            finally { g.Restore(state); }
        }
    }
}

/// Snapshot-based undo/redo for designer edits.
public sealed class LabelHistory {
    /// <summary>
    /// Serialized snapshots, with the newest last.
    /// </summary>
    private readonly List<string> undo = [], redo = [];
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    /// <summary>
    /// Call before each edit. Only the newest 100 snapshots are kept, and a new edit clears the
    /// redo list.
    /// </summary>
    public void Push(LabelTemplate t) { undo.Add(JsonSerializer.Serialize(t)); if (undo.Count > 100) undo.RemoveAt(0); redo.Clear(); }
    public LabelTemplate Undo(LabelTemplate t) => Move(undo, redo, t);
    public LabelTemplate Redo(LabelTemplate t) => Move(redo, undo, t);
    /// <summary>
    /// The current template goes onto the other list so the step can be reversed. An empty source
    /// list returns the current template unchanged.
    /// </summary>
    private static LabelTemplate Move(List<string> from, List<string> to, LabelTemplate current) {
        if (from.Count == 0) return current;
        to.Add(JsonSerializer.Serialize(current));
        var next = JsonSerializer.Deserialize<LabelTemplate>(from[^1])!;
        from.RemoveAt(from.Count - 1);
        return next;
    }
}
