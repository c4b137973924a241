/*
 * Stores passwords as a PBKDF2-SHA256 hash with a random salt, and runs a feature test suite
 * against a fresh on-disk Store. Passwords.Hash writes a "salt:hash" string, and Verify reads it
 * back with the same iteration count and output length. FeatureTests.Run passes each outcome to
 * the caller's check callback, so a failed expectation never stops the run. The checks cover
 * manual counter resets, serial batches, original versus reprint print commands, counter period
 * boundaries, production totals and reprint-only label items.
 */
using System.Diagnostics;using System.IO;using System.Reflection;
using System.Data.Common;using System.Globalization;using System.Collections.Concurrent;
using System.Security.Cryptography;using Microsoft.Data.Sqlite;using System.Text.Json;
namespace PrintingPro;
public static class Passwords
{
 public static string Hash(string password)
 {
  // Each call draws a new 16-byte salt, so hashing the same password twice gives different
  // strings; Verify recovers the salt from the stored text.
  byte[] salt=RandomNumberGenerator.GetBytes(16);
  byte[] hash=Rfc2898DeriveBytes.Pbkdf2(password,salt,150_000,HashAlgorithmName.SHA256,32);
  // Base64 never produces ':', so Verify can split this string into exactly salt and hash.
  return Convert.ToBase64String(salt)+":"+Convert.ToBase64String(hash);
 }
 public static bool Verify(string password,string encoded)
 {
  // parts[0] is the salt and parts[1] the hash; the 150_000 iterations and 32-byte length below
  // must match Hash, or no password will ever verify.
  var parts=encoded.Split(':');
  byte[] expected=Convert.FromBase64String(parts[1]);
  // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false if the
  // lengths differ.
  byte[] actual=Rfc2898DeriveBytes.Pbkdf2(password,Convert.FromBase64String(parts[0]),150_000,HashAlgorithmName.SHA256,32);return CryptographicOperations.FixedTimeEquals(expected,actual);
 }
}
public static class FeatureTests
{
 public static void Run(Action<bool,string> check)
 {
  // A Guid-named temp folder gives every run an empty store, so counters and audit rows start from
  // nothing.
  var store=new Store(Path.Combine(Path.GetTempPath(),"PrintingPro-reset-tests-"+Guid.NewGuid().ToString("N")));
  var rule=Carton523292.Rule();store.SaveSerialRule(rule,"admin");
  var model=Carton523292.Model();store.Save("model",model.Name,model,"admin");
  var label=Carton523292.Label();
  // The reprint-only marker lets later checks tell the original command from the reprint command.
  label.Items!.Add(new LabelItem{Value="* REPRINT *",X=5,Y=145,Width=60,Height=3,OnlyOnReprint=true});
  // Each call gives a new Id, its own copy of the rule as a snapshot and eight passing scans,
  // which the totals checks rely on.
  Package NewPackage()=>new Package{Model=model,Station="reset-test",SerialRuleSnapshot=LabelDesign.Copy(rule),
   Items=Enumerable.Range(0,8).Select(n=>new ScanItem("B"+n,DateTime.Now,"PASS")).ToList()};
  store.SaveUser("operator","Operator","Operator","test",true,"admin");
  check(Throws(()=>store.QueueCounterReset(rule.Name,model.Name,1,"test","operator")),"Operator cannot manually reset counters");
  check(Throws(()=>store.QueueCounterReset(rule.Name,model.Name,1,"","admin")),"Manual reset requires a reason");
  var active=NewPackage();store.SavePackage(active);
  store.QueueCounterReset(rule.Name,model.Name,1,"New batch","admin");
  // The package saved before the reset was queued must still peek its old number, so a queued
  // reset only takes effect later.
  check(store.PeekNextSerial(rule,model.Name,null,active.Id)=="81","Queued reset leaves active carton number unchanged");
  check(Throws(()=>store.QueueCounterReset(rule.Name,model.Name,2,"replace","admin")),"A pending reset cannot be silently replaced");
  store.FinalizePackage(active,rule,label,new AppSettings());
  check(active.Serial=="81" && !active.Command.Contains("* REPRINT *") && active.ReprintCommand.Contains("* REPRINT *"),"Original hides reprint marker and snapshot stores reprint variant");
  // A package that has only been printed as an original gets back its stored Command on "Retry".
  check(MainForm.PreparePrintCommand(active,new AppSettings(),"Retry")==active.Command,"Initial failed-print retry remains an original");
  string reprintCommand=MainForm.PreparePrintCommand(active,new AppSettings(),"Reprint");
  store.SavePackage(active);
  var reloaded=store.Packages().Single(p=>p.Id==active.Id);
  // The reloaded package is given a different OffsetX, yet its retry must equal the reprint
  // command built before saving, so a retry reuses the saved command instead of rebuilding it.
  check(MainForm.PreparePrintCommand(reloaded,new AppSettings{OffsetX=9},"Retry")==reprintCommand,"Reprint retry survives restart and preserves saved print command");
  // Completing the active carton is what lets the queued reset apply to the next finalized
  // package.
  active.Status="Preview completed";store.SavePackage(active);
  var afterReset=NewPackage();
  store.FinalizePackage(afterReset,rule,label,new AppSettings());
  // Reset serials take the form counter, "-R", then a three-digit batch: 1-R001, 2-R001, and after
  // a second reset 1-R002.
  check(afterReset.Serial=="1-R001","Manual reset starts a unique batch after active carton completes");
  afterReset.Status="Preview completed";store.SavePackage(afterReset);
  afterReset=NewPackage();
  store.FinalizePackage(afterReset,rule,label,new AppSettings());
  check(afterReset.Serial=="2-R001","Reset counter increments within its new batch");
  afterReset.Status="Preview completed";store.SavePackage(afterReset);
  store.QueueCounterReset(rule.Name,model.Name,1,"Second batch","admin");
  afterReset=NewPackage();
  store.FinalizePackage(afterReset,rule,label,new AppSettings());
  check(afterReset.Serial=="1-R002","Repeated manual resets never reuse a carton identity");
  afterReset.Status="Preview completed";store.SavePackage(afterReset);
  // Only the two resets queued so far on the shared rule are counted; the model-scoped reset is
  // queued after this check.
  using(var history=store.Open())check(Store.Scalar(history,"SELECT COUNT(*) FROM audit WHERE action='Manual counter reset'")=="2","Manual resets record an audit history");
  var legacy=NewPackage();legacy.SerialRuleSnapshot=null;store.SavePackage(legacy);
  var changed=LabelDesign.Copy(rule);changed.Prefix="NEW";store.SaveSerialRule(changed,"admin");
  var legacyAfter=store.Packages().Single(p=>p.Id==legacy.Id);
  // The legacy package was saved with no snapshot, yet after the rule's Prefix becomes "NEW" it
  // must report an empty prefix while the stored rule reports "NEW".
  check(legacyAfter.SerialRuleSnapshot?.Prefix=="" && store.Get<SerialRule>("serial",rule.Name)?.Prefix=="NEW","Rule changes preserve the active carton's original settings");
  // With Sunday as the reset day, a Saturday belongs to the period keyed by the Sunday before it,
  // and the next Sunday opens a new key.
  check(Store.CounterPeriod(new SerialRule{Reset="Weekly",WeeklyResetDay=DayOfWeek.Sunday},new(2026,10,3))=="W20260927" && Store.CounterPeriod(new SerialRule{Reset="Weekly",WeeklyResetDay=DayOfWeek.Sunday},new(2026,10,4))=="W20261004","Weekly reset uses the selected weekday");
  var monthly=new SerialRule{Reset="Monthly",MonthlyResetDay=31};
  // Day 31 does not exist in a short month, so its last day opens the period and the day before
  // still belongs to the previous month's period.
  check(Store.CounterPeriod(monthly,new(2026,2,27))=="M20260131" && Store.CounterPeriod(monthly,new(2026,2,28))=="M20260228","Monthly reset handles short months");
  // A rule with no weekday chosen keeps the "yearWweek" key, so a day early in the next year can
  // still fall in week 53 of the previous year.
  check(Store.CounterPeriod(new SerialRule{Reset="Weekly"},new(2027,1,1))=="2026W53","Legacy Monday weekly period remains compatible across years");
  var scoped=new SerialRule{Name="Scoped reset",Scope="Model",Reset="Never",IncludePeriod=false};
  store.SaveSerialRule(scoped,"admin");
  store.Save("model","One",new ProductModel{Name="One",SerialRule=scoped.Name},"admin");
  store.Save("model","Two",new ProductModel{Name="Two",SerialRule=scoped.Name},"admin");
  // Model Two's next serial is captured before the reset so the check can prove it did not change.
  string untouchedTwoBefore=store.PeekNextSerial(scoped,"Two",null);
  store.QueueCounterReset(scoped.Name,"One",9,"Only model One","admin");
  // A start of 9 is padded to the rule's six default digits, giving the ending "000009-R001".
  check(store.PeekNextSerial(scoped,"One",null).EndsWith("000009-R001") && store.PeekNextSerial(scoped,"Two",null)==untouchedTwoBefore,"Model-scoped reset does not affect other models");
  // Report totals must not collapse daily, weekly and monthly production to one day.
  var reportStore=new Store(Path.Combine(Path.GetTempPath(),"PrintingPro-period-tests-"+Guid.NewGuid().ToString("N")));
  // The four dates cover the anchor day, an earlier day in its week, an earlier day in its month
  // and a day in the previous month.
  foreach(DateTime date in new[]{new DateTime(2026,9,30),new DateTime(2026,9,28),new DateTime(2026,9,1),new DateTime(2026,8,31)})
  {
   var reportPackage=NewPackage();
   reportPackage.Status="Sent to printer";
   reportPackage.Completed=date;
   reportStore.SavePackage(reportPackage);
  }
  var anchor=new DateTime(2026,9,30);
  // Each package holds eight scans, so the second tuple value grows by 8 for each package counted:
  // one, two and three packages.
  check(reportStore.ProductionTotals("reset-test",false,"Today",anchor)==(1,8)
      && reportStore.ProductionTotals("reset-test",false,"This week",anchor)==(2,16)
      && reportStore.ProductionTotals("reset-test",false,"This month",anchor)==(3,24),
   "Dashboard reports distinct daily, weekly and monthly totals");
  foreach(string type in new[]{"Text","QR","Barcode","Box","Line"})
  {
   var reprintOnlyPackage=new Package{Serial="TEST"};
   reprintOnlyPackage.LabelSnapshot=new LabelTemplate{Name="Reprint",Items=new(){new LabelItem{
    Type=type,OnlyOnReprint=true,Value="TEST",X=5,Y=5,Width=20,Height=10}}};
   check(Printer.Build(reprintOnlyPackage,new AppSettings(),false)!=Printer.Build(reprintOnlyPackage,new AppSettings(),true),type+" supports reprint-only output");
   // At a scale of 3, the item placed at 5,5 with size 20 by 10 draws well inside the 240 by 180
   // bitmap.
   using var originalPreview=new System.Drawing.Bitmap(240,180);
   using var reprintPreview=new System.Drawing.Bitmap(240,180);
   using(var gfxOriginal=System.Drawing.Graphics.FromImage(originalPreview))
   {gfxOriginal.Clear(System.Drawing.Color.White);gfxOriginal.ScaleTransform(3,3);
    LabelDesign.Draw(gfxOriginal,reprintOnlyPackage.LabelSnapshot!,reprintOnlyPackage,false);}
   using(var gfxReprint=System.Drawing.Graphics.FromImage(reprintPreview))
   {gfxReprint.Clear(System.Drawing.Color.White);gfxReprint.ScaleTransform(3,3);
    LabelDesign.Draw(gfxReprint,reprintOnlyPackage.LabelSnapshot!,reprintOnlyPackage,true);}
   bool originalHasLabel=false,reprintHasLabel=false;
   // Any pixel that is not white means something was drawn.
   for(int py=0;py<180;py++)for(int px=0;px<240;px++)
   {originalHasLabel|=originalPreview.GetPixel(px,py).ToArgb()!=System.Drawing.Color.White.ToArgb();
    reprintHasLabel|=reprintPreview.GetPixel(px,py).ToArgb()!=System.Drawing.Color.White.ToArgb();}
   // The original preview must stay blank and the reprint preview must show the item.
   check(!originalHasLabel && reprintHasLabel,type+" original/reprint previews match visibility");
  }
 }
 /// <summary>
 /// The bare catch accepts any exception, so a check passes whatever error was thrown.
 /// </summary>
 internal static bool Throws(Action action){try{action();return false;}catch{return true;}}
}
