namespace PrintingPro.Tests;

/// <summary>Needs the printer stand-in of stubs/printer (its start script) running.</summary>
public class PrinterTests
{
    [Fact]
    public void CartonLabelReachesThePrinterAndUnknownPrinterIsRefused()
    {
        var labels = Environment.GetEnvironmentVariable("LABELS") ?? Path.Combine(AppContext.BaseDirectory, "../../../../stubs/printer/labels.prn");
        // Only text appended after this length is searched, so earlier labels cannot match.
        var before = File.Exists(labels) ? File.ReadAllText(labels).Length : 0;
        // A random serial makes this command unique in the file.
        var package = new Package { Serial = "PRINT-" + Guid.NewGuid().ToString("N")[..8], Model = new ProductModel { Name = "Printer test" }, LabelSnapshot = new LabelTemplate() };
        var command = Printer.Build(package, new AppSettings());
        Printer.Send("TSC_TTP-244_Pro", command);
        // Output may reach the file after Send returns, so the file is polled for up to 20
        // seconds.
        var deadline = DateTime.Now.AddSeconds(20);
        while (DateTime.Now < deadline && !(File.Exists(labels) && File.ReadAllText(labels).Length >= before + command.Length)) Thread.Sleep(100);
        Assert.Contains(command, File.ReadAllText(labels).Substring(before));
        Assert.ThrowsAny<Exception>(() => Printer.Send("No such printer", command));
    }
}
