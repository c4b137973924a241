using System.Text.Json;

namespace PrintingPro;

/// <summary>
/// Content of a .rbmodel file: a model with its label, serial rule and counter state, and
/// optionally its packing history.
/// </summary>
public sealed class ModelBundle
{
    /// <summary>
    /// ReadModelBundle refuses a file whose Format or Version differs from these defaults, with
    /// "Unsupported model export format/version."
    /// </summary>
    public string Format { get; set; } = "ObvaTro.Model";
    public int Version { get; set; } = 1;
    public DateTime ExportedAt { get; set; } = DateTime.Now;
    public ProductModel Model { get; set; } = null!;
    public SerialRule Rule { get; set; } = null!;
    public LabelTemplate Label { get; set; } = null!;
    public bool IncludesHistory { get; set; }
    /// <summary>
    /// Serial to be issued after the exported counters, e.g. "82" once a package has taken "81".
    /// </summary>
    public string NextSerial { get; set; } = "";
    public List<TransferCounter> Counters { get; set; } = new();
    public TransferReset? Reset { get; set; }
    public List<string> IssuedSerials { get; set; } = new();
    public List<Package> History { get; set; } = new();
    public List<TransferEvent> Events { get; set; } = new();
}
public sealed record TransferCounter(string Period, long Value);
public sealed record TransferReset(long Generation, long? NextValue);
public sealed record TransferEvent(string Time, string PackageId, string User, string Action, string Detail);

/// <summary>
/// Run reports each outcome through check(passed, description), so a failed expectation does not
/// stop the later checks.
/// </summary>
public static class ModelTransferTests
{
    /// <summary>
    /// Exports a model with history from one throwaway store through a file and imports it into a
    /// second one.
    /// </summary>
    public static void Run(Action<bool, string> check)
    {
        // The GUID suffix gives every run its own source, file and target paths, so runs never
        // share a store.
        string Temporary(string name) => Path.Combine(Path.GetTempPath(), "PrintingPro-transfer-" + name + "-" + Guid.NewGuid().ToString("N"));
        var source = new Store(Temporary("source"));
        var rule = Carton523292.Rule(); var model = Carton523292.Model(); var label = Carton523292.Label();
        source.SaveSerialRule(rule, "admin"); source.Save("model", model.Name, model, "admin"); source.Save("template", label.Name, label, "admin");
        var packed = new Package { Model = model, Station = "transfer-test", Items = Enumerable.Range(1, 8).Select(n => new ScanItem("TRANSFER" + n, DateTime.Now, "PASS")).ToList() };
        source.FinalizePackage(packed, rule, label, new AppSettings());
        packed.Status = "Preview completed"; source.SavePackage(packed); source.Event(packed, "admin", "Initial print", packed.Status);
        var file = Temporary("file") + ".rbmodel";
        File.WriteAllText(file, JsonSerializer.Serialize(source.ExportModel(model.Name, true, "admin"), Store.JsonOptions));
        var bundle = Store.ReadModelBundle(file);
        var target = new Store(Temporary("target"));
        target.ImportModel(bundle, model.Name, false, false, true, "admin");
        var imported = target.Get<ProductModel>("model", model.Name);
        check(imported?.Quantity == 8 && target.Get<LabelTemplate>("template", imported.Template)?.Items.Count == label.Items.Count, "Imported model arrives with its label");
        // Both the file and the target must show "82": the package packed above took "81", and the
        // import must not restart the counter.
        check(bundle.NextSerial == "82" && target.PeekNextSerial(target.Get<SerialRule>("serial", imported!.SerialRule)!, model.Name) == "82", "Imported counter continues the exported serial");
        using (var db = target.Open())
            check(target.Packages("TRANSFER1").Single().Serial == "81" && Store.Scalar(db, "SELECT COUNT(*) FROM events WHERE package_id=$p", ("$p", packed.Id)) == "1"
                && Store.Scalar(db, "SELECT COUNT(*) FROM serial_reservations WHERE serial='81'") == "1", "Imported history, events and issued serials arrive");
        // An active Operator account is needed before the role check below can be exercised.
        target.SaveUser("operator", "Operator", "Operator", "test", true, "admin");
        check(FeatureTests.Throws(() => target.ImportModel(bundle, "Operator copy", false, false, true, "operator")), "Operator cannot import a model");
        // Only the operator of a package already imported into the target is changed, so that
        // history entry conflicts.
        var clash = LabelDesign.Copy(bundle); clash.History[0].Operator = "someone else";
        // The refusal must leave nothing behind, not even the model under its new name.
        check(FeatureTests.Throws(() => target.ImportModel(clash, "Clash copy", false, false, true, "admin")) && target.Get<ProductModel>("model", "Clash copy") == null, "Import conflicting with existing history is refused");
    }
}
