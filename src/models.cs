/*
 * Defines the data shapes shared by the program: users, product models, scans, packages, serial
 * rules, label items and templates, and station settings. Each class is a mutable property bag
 * with default values and no logic. A package carries its own SerialRuleSnapshot and LabelSnapshot
 * so it can be rendered with the settings it started with. PreviewReprint is marked JsonIgnore, so
 * only that package flag is left out of System.Text.Json output.
 */
namespace PrintingPro;

public sealed record User(string Login,string Name,string Role);
/// <summary>
/// SerialRule and Template refer to other stored objects by name; the tests link models to rules
/// this way.
/// </summary>
public sealed class ProductModel
{
 public string Name{get;set;}="";
 public bool Active{get;set;}=true;
 public int Quantity{get;set;}=8;
 public string Sample{get;set;}="";
 public string Contains{get;set;}="";
 public string Validation{get;set;}="Length + Must contain";
 public bool BlockPreviouslyPacked{get;set;}=true;
 public bool AllowDuplicateInPackage{get;set;}=false;
 public string Template{get;set;}="Standard package";
 public string SerialRule{get;set;}="Daily package";
 public bool InterlockEnabled{get;set;}=false;
 public string InterlockMode{get;set;}="File exists";
 public string Folder{get;set;}="";
 public string FilePattern{get;set;}="{BARCODE}.txt";
 public string PassText{get;set;}="PASS";
 public int LineNumber{get;set;}=1;
 public string CsvBarcodeColumn{get;set;}="BARCODE";
 public string CsvResultColumn{get;set;}="RESULT";
 public int MaximumAgeDays{get;set;}=0;
}
/// <summary>
/// Validation holds the result text for the scan, such as "PASS" in the tests.
/// </summary>
public sealed record ScanItem(string Barcode,DateTime Time,string Validation);
public sealed class Package
{
 /// <summary>
 /// The "N" format gives 32 hex digits with no hyphens, and every new instance gets a fresh value.
 /// </summary>
 public string Id{get;set;}=Guid.NewGuid().ToString("N");
 public string Serial{get;set;}="";
 public ProductModel Model{get;set;}=new();
 public string Operator{get;set;}="";
 public string Station{get;set;}="";
 public DateTime Started{get;set;}=DateTime.Now;
 public DateTime? Completed{get;set;}
 public string Status{get;set;}="Collecting";
 public List<ScanItem> Items{get;set;}=new();
 public string Command{get;set;}="";
 public bool PendingPrintIsReprint{get;set;}=false;
 public string ReprintCommand{get;set;}="";
 public SerialRule? SerialRuleSnapshot{get;set;}
 /// <summary>
 /// Not serialized, so after a save and reload this flag is always false.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore]
 public bool PreviewReprint{get;set;}=false;
 public LabelTemplate? LabelSnapshot{get;set;}
}
public sealed class SerialRule
{
 public string Name{get;set;}="";
 public string Prefix{get;set;}="RB";
 public string Suffix{get;set;}="";
 public bool IncludePeriod{get;set;}=true;
 public string Scope{get;set;}="Global";
 public string Reset{get;set;}="Daily";
 public int Start{get;set;}=1;
 public int Digits{get;set;}=6;
 /// <summary>
 /// ResetCount, CustomDays, WeeklyResetDay and MonthlyResetDay only matter for the matching Reset
 /// mode.
 /// </summary>
 public int ResetCount{get;set;}=1000;
 public int CustomDays{get;set;}=7;
 public DayOfWeek WeeklyResetDay{get;set;}=DayOfWeek.Monday;
 public int MonthlyResetDay{get;set;}=1;
 public DateTime Anchor{get;set;}=new(2026,1,1);
}
public sealed class LabelItem
{
 public string Name{get;set;}="";
 public string Type{get;set;}="Text";
 public string Value{get;set;}="{MODEL}";
 public bool Visible{get;set;}=true;
 public bool Locked{get;set;}=false;
 /// <summary>
 /// An item with OnlyOnReprint set is left out of the original print and preview, and is drawn only
 /// on a reprint.
 /// </summary>
 public bool OnlyOnReprint{get;set;}=false;
 public decimal X{get;set;}=5;
 public decimal Y{get;set;}=5;
 public decimal Width{get;set;}=60;
 public decimal Height{get;set;}=8;
 public int Rotation{get;set;}=0;
 public int Size{get;set;}=1;
}
public sealed class LabelTemplate
{
 public string Name{get;set;}="";
 public decimal Width{get;set;}=100;
 public decimal Height{get;set;}=60;
 public decimal Gap{get;set;}=3;
 /// <summary>
 /// A new template starts with the standard package layout: model, Code 128 serial, serial and
 /// quantity/date.
 /// </summary>
 public List<LabelItem> Items{get;set;}=[Carton523292.TextItem("{MODEL}",5,4,2),new LabelItem{Name="Serial barcode",Type="Barcode",Value="{SERIAL}",X=5,Y=13,Width=90,Height=15},
  Carton523292.TextItem("{SERIAL}",5,32,2),Carton523292.TextItem("QTY {QUANTITY}  {DATE}",5,42,2)];
}
public sealed class AppSettings
{
 /// <summary>
 /// Defaults to the machine name, so each computer identifies itself as a separate station until
 /// this is changed.
 /// </summary>
 public string Station{get;set;}=Environment.MachineName;
 public string Scanner{get;set;}="Keyboard";
 public string Port{get;set;}="COM1";
 public int Baud{get;set;}=9600;
 public int DataBits{get;set;}=8;
 public string Parity{get;set;}="None";
 public string StopBits{get;set;}="One";
 public string Terminator{get;set;}="CRLF";
 public string Printer{get;set;}="";
 public string PrintMode{get;set;}="Preview only";
 public int Speed{get;set;}=3;
 public int Darkness{get;set;}=8;
 public bool AutoBackup{get;set;}=true;
 /// <summary>
 /// Offsets shift newly built print output; a saved reprint command is reused on retry and does not
 /// pick up later offset changes.
 /// </summary>
 public decimal OffsetX{get;set;}=0;
 public decimal OffsetY{get;set;}=0;
}
