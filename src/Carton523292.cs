/*
 * Supplies the fixed setup for carton 523292: a product model, its serial rule and a 100x150 label
 * template. The model names the rule and the template by the same strings that Rule and Label set
 * as their Name values.
 */
namespace PrintingPro;

public static class Carton523292
{
    /// <summary>
    /// Template and SerialRule hold the same strings as the Name values in Label and Rule.
    /// </summary>
    public static ProductModel Model() => new()
    {
        Name = "523292",
        Quantity = 8,
        Sample = "002754162620020HI604200926003253",
        Contains = "00275416262002",
        Validation = "Length + Must contain",
        AllowDuplicateInPackage = false,
        BlockPreviouslyPacked = true,
        Template = "523292 Master carton 100x150",
        SerialRule = "523292 Master carton"
    };
    public static SerialRule Rule() => new()
    {
        Name = "523292 Master carton",
        Prefix = "",
        Suffix = "",
        IncludePeriod = false,
        Scope = "Global",
        Reset = "Never",
        Start = 81,
        Digits = 1
    };
    public static LabelTemplate Label()
    {
        var qr = new LabelItem
        {
            Name = "Carton QR",
            Type = "QR",
            Value = "{SERIAL}\r\n00275416262002\r\n{MODEL}\r\n24\r\n{QUANTITY}\r\n{DATE_DDMMYY}",
            Y = 7,
            Width = 36,
            Height = 36,
            Size = 8
        };
        // Centres the QR code on the 100-wide label by measuring it with a filled-in sample of its
        // text; for example, a printed width of 36 gives X = (100 - 36) / 2 = 32.
        qr.X = (100 - (decimal)LabelDesign.PrintedSize(qr, "81\r\n00275416262002\r\n523292\r\n24\r\n8\r\n14-09-26").Width) / 2;
        return new()
        {
            Name = "523292 Master carton 100x150",
            Width = 100,
            Height = 150,
            Gap = 3,
            Items =
            [
                qr,
                TextItem("MASTER CARTON - {SERIAL}", 12, 48, 2),
                TextItem("CUSTOMER PART NO", 12, 65),
                TextItem("00275416262002", 12, 73, 2),
                TextItem("INDICATION PART NO", 12, 88),
                TextItem("{MODEL}", 12, 96, 2),
                TextItem("OPERATING VOLTAGE", 12, 110),
                TextItem("24", 12, 117, 2),
                TextItem("QUANTITY", 12, 130),
                TextItem("DATE", 60, 130),
                TextItem("{QUANTITY}", 12, 138, 2),
                TextItem("{DATE_DDMMYY}", 60, 138, 2)
            ]
        };
    }
    /// <summary>
    /// Width reaches to 5 units short of the right edge (x 12 gives 83, x 60 gives 35), and Height
    /// is 3 per size step, so size 2 gives 6.
    /// </summary>
    internal static LabelItem TextItem(string value, decimal x, decimal y, int size = 1) => new()
    {
        Value = value,
        X = x,
        Y = y,
        Width = 100 - x - 5,
        Height = 3 * size,
        Size = size
    };
}
