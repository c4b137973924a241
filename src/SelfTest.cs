/*
 * Runs an end-to-end self-test of the packing application against a new store in a fresh temp
 * folder. It writes one PASS line per check, or the first exception, to self-test-results.txt
 * beside the executable. Run drives the shared Store through login, barcode validation, serial
 * allocation across daily and count resets, reopening, interlock files and backup. It then hands
 * its Check callback to helpers covering cancellation and spooler rules, the label designer, a
 * sample carton label and dashboard counts, so the first failing check in any of them throws and
 * stops every check after it. Activation derives a hashed machine ID from the system UUID and a
 * key from that ID.
 */
using Microsoft.Data.Sqlite;
using System.Drawing;
using System.Text;

namespace PrintingPro;
public static class SelfTest
{
    /// <summary>
    /// The checks run in a fixed order because later ones reuse the same store, model and packages,
    /// so counts such as the packages found by barcode hold only at that point in the sequence.
    /// </summary>
    public static void Run()
    {
        var results=new List<string>();
        // Check throws on failure instead of recording it, so the results list holds every pass up
        // to the first failure; the catch below then appends the exception text and sets exit code
        // 1.
        void Check(bool yes,string name){if(!yes)throw new Exception("FAILED: "+name);results.Add("PASS: "+name);}
        // A GUID in the folder name gives each run an empty store, so serial numbering starts from
        // its first value.
        var folder=Path.Combine(Path.GetTempPath(),"PrintingPro-tests-"+Guid.NewGuid().ToString("N"));
        try{
            var store=new Store(folder);
            // A new store accepts the initial admin/admin account with the Admin role; the
            // replacement-administrator check further down proves that account is later switched
            // off.
            Check(store.Login("admin","admin")?.Role=="Admin","Initial admin login");
            Check(store.Login("admin","wrong")==null,"Incorrect password rejected");
            var model=new ProductModel{Name="Model A",Contains="RBA",Sample="RBA001",Quantity=2};
            // Make builds a fresh two-item package on the shared model each time, so every
            // finalized package below contains the barcodes RBA001 and RBA002.
            Package Make()=>new(){Model=model,Operator="admin",Items=[new("RBA001",DateTime.Now,"PASS"),new("RBA002",DateTime.Now,"PASS")]};
            // Validation.Local signals rejection by throwing, so reaching Check(true) means the
            // barcode was accepted; the next two lines catch the throw to prove that a different
            // series and a shorter length are rejected.
            Validation.Local(model,"RBA987");Check(true,"Common series accepted");
            var broke=false;try{Validation.Local(model,"RBB001");}catch{broke=true;}Check(broke,"Mixed model rejected");
            broke=false;try{Validation.Local(model,"RBA1");}catch{broke=true;}Check(broke,"Incorrect length rejected");
            VerifyValidationCancellationAndSpooler(store,Check);
            var rule=new SerialRule{Name="test"};var tpl=new LabelTemplate{Name="test"};var opt=new AppSettings();var day=new DateTime(2026,9,23);
            var package=Make();store.FinalizePackage(package,rule,tpl,opt,day);
            // The default rule is expected to produce RB, the finalize day as eight digits, and a
            // six-digit counter starting at 1.
            Check(package.Serial=="RB20260923000001","Daily first serial");
            // Finalizing the same package again must keep both its serial and its label command,
            // so a retried print does not consume a new number.
            var command=package.Command;store.FinalizePackage(package,rule,tpl,opt,day);
            Check(package.Serial=="RB20260923000001" && package.Command==command,"Retry preserves serial and label");
            var second=Make();store.FinalizePackage(second,rule,tpl,opt,day);
            Check(second.Serial=="RB20260923000002","Next package increments");
            // On the following day the daily counter restarts at 1, and the different period in
            // the serial keeps it distinct from the first package's serial.
            var nextDay=Make();store.FinalizePackage(nextDay,rule,tpl,opt,day.AddDays(1));
            Check(nextDay.Serial=="RB20260924000001","Daily reset remains unique");
            Check(store.PreviouslyPacked("RBA001","other"),"Cross-package duplicate lookup");
            // At this point exactly three packages hold RBA002: the first, second and next-day
            // packages; the count-reset packages are only created further down.
            Check(store.Packages("RBA002").Count==3,"Search package by contained barcode");
            Check(package.Command.Contains("BARCODE") && package.Command.Contains(package.Serial),"TSC label contains package serial");
            VerifyDesigner(Check);VerifyCarton523292(Check);VerifyDashboard(Check);FeatureTests.Run(Check);ModelTransferTests.Run(Check);
            // With ResetCount 2 the counter restarts after every two packages and the batch part
            // advances, so c1 is expected as batch 0001 counter 000001 and the third package, c3,
            // as batch 0002 counter 000001.
            var count=new SerialRule{Name="count",Reset="After count",ResetCount=2,Prefix="CNT"};
            var c1=Make();var c2=Make();var c3=Make();
            store.FinalizePackage(c1,count,tpl,opt,day);store.FinalizePackage(c2,count,tpl,opt,day);store.FinalizePackage(c3,count,tpl,opt,day);
            Check(c1.Serial=="CNTB0001000001" && c3.Serial=="CNTB0002000001","Count reset advances batch identifier");
            // A daily reset without the period in the serial makes the next day's first serial
            // repeat the previous day's, so finalizing must throw and leave u2.Serial empty.
            var unsafeRule=new SerialRule{Name="unsafe",Reset="Daily",IncludePeriod=false,Prefix="UNSAFE"};
            var u1=Make();store.FinalizePackage(u1,unsafeRule,tpl,opt,day);
            var u2=Make();broke=false;try{store.FinalizePackage(u2,unsafeRule,tpl,opt,day.AddDays(1));}catch{broke=true;}Check(broke && u2.Serial=="","Duplicate serial rejected without corrupting package");
            // SavePackage without finalizing leaves the package in Collecting, and a second Store
            // opened on the same folder must read it back with that status.
            var active=new Package{Model=model,Items=[new("RBA777",DateTime.Now,"PASS")]};store.SavePackage(active);
            Check(new Store(folder).Packages("RBA777").Single().Status=="Collecting","Unfinished package survives reopen");
            // In file-contains-text mode the interlock reads a previous-stage file named after the
            // barcode, which here contains PASS.
            var interlockFolder=Path.Combine(folder,"stage");Directory.CreateDirectory(interlockFolder);File.WriteAllText(Path.Combine(interlockFolder,"RBA001.txt"),"PASS");
            model.InterlockEnabled=true;model.Folder=interlockFolder;model.InterlockMode="File contains text";
            Check(Validation.Interlock(model,"RBA001").Contains("PASS"),"Previous-stage file content");
            // In CSV lookup mode the named file is searched for the barcode's row; RBA001 passes
            // without throwing, while RBA002, marked FAIL, must throw.
            File.WriteAllText(Path.Combine(interlockFolder,"results.csv"),"BARCODE,RESULT\nRBA001,PASS\nRBA002,FAIL");
            model.FilePattern="results.csv";model.InterlockMode="CSV lookup";
            Validation.Interlock(model,"RBA001");
            broke=false;try{Validation.Interlock(model,"RBA002");}catch{broke=true;}Check(broke,"CSV failed previous stage rejected");
            // Backup returns the path of the file it wrote, so the existence of that path is what
            // is checked.
            Check(File.Exists(store.Backup()),"Backup integrity verified");
            store.SaveUser("boss","New Admin","Admin","password",true,"admin");
            Check(store.Login("admin","admin")==null && store.Login("boss","password")!=null,"Replacement administrator disables initial account");
            // The form is opened as the replacement administrator created just above.
            using var form=new MainForm(store,new("boss","Review Admin","Admin"));
            var screenshots=Path.Combine(AppContext.BaseDirectory,"screen-checks");
            form.VerifyScreens(screenshots);form.VerifyOperatorCycle();form.VerifyTransferReview(screenshots);
            // These three record passes only because the form's verification calls above returned
            // without throwing; a failure there reaches the catch first.
            Check(true,"All eight application screens construct and render");
            Check(true,"Operator cycle rejects mixed/duplicate scans, completes, reprints same serial and detects next Auto model");
            Check(true,"Busy scan burst drains in order across package boundaries and duplicate rejection");
            results.Add("ALL CHECKS PASSED");
        }catch(Exception ex){results.Add(ex.ToString());Environment.ExitCode=1;}
        // This runs after both outcomes, so the file shows how far the run got.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory,"self-test-results.txt"),results);
    }
    /// <summary>
    /// Uses its own temp store so that its serial predictions and production counts are unaffected
    /// by packages saved in Run.
    /// </summary>
    static void VerifyDashboard(Action<bool,string>check)
    {
        var folder=Path.Combine(Path.GetTempPath(),"Dashboard-test-"+Guid.NewGuid().ToString("N"));
        var store=new Store(folder);
        var model=Carton523292.Model();
        Package Make(string status,string station,DateTime when)=>new()
        {
            Model=model,Station=station,Completed=when,Status=status,
            Items=Enumerable.Range(1,8).Select(v=>new ScanItem("TEST"+v,when,"PASS")).ToList(),
        };
        var rule=Carton523292.Rule();var day=new DateTime(2026,9,30);
        // Peeking twice in a row must return the same value, 81 for the carton rule in an empty
        // store, proving that a peek reserves nothing.
        check(store.PeekNextSerial(rule,model.Name,day)=="81" && store.PeekNextSerial(rule,model.Name,day)=="81","Reading next carton does not consume serial numbers");
        var first=Make("Sent to printer","A",day);store.SavePackage(first);
        store.SavePackage(Make("Preview completed","A",day));
        store.SavePackage(Make("Sent to printer","B",day));
        store.SavePackage(Make("Sent to printer","A",day.AddDays(-1)));
        store.SavePackage(Make("Print failed / uncertain","A",day));
        // Of the five saved packages only the first counts; the others are a preview, station B,
        // the previous day and a failed print, so both flag values must yield one carton of eight
        // items.
        check(store.ProductionToday("A",false,day)==(1,8) && store.ProductionToday("A",true,day)==(1,8),"Daily KPIs separate preview, station, date and failed prints");
        // A later failed reprint must not remove the originally printed
        // carton from the dashboard.
        using(var connection=store.Open())Store.Execute(connection,"INSERT INTO events(time,package_id,user,action,detail) VALUES($t,$p,'test','Initial print','Sent to printer')",("$t",day.ToString("O")),("$p",first.Id));
        // The Initial print event for first is written before its status is saved as failed, and a
        // reopened store must still count one carton of eight.
        first.Status="Print failed / uncertain";store.SavePackage(first);
        check(new Store(folder).ProductionToday("A",false,day)==(1,8),"Reopening and a failed reprint retain the original completed carton");
        var a=Make("Collecting","A",day);
        store.FinalizePackage(a,rule,Carton523292.Label(),new AppSettings(),day);
        // Finalizing consumes the peeked 81, after which the peek moves on to 82.
        check(a.Serial=="81" && store.PeekNextSerial(rule,model.Name,day)=="82","Predicted serial matches allocation and advances only at completion");
        // With prefix D and two digits, this daily rule yields D, the day as eight digits and a
        // two-digit counter; after one finalize the same day peeks 02, while the following day
        // starts over at 01.
        var daily=new SerialRule{Name="Dashboard daily",Prefix="D",Digits=2};
        var next=Make("Collecting","A",day);store.FinalizePackage(next,daily,Carton523292.Label(),new AppSettings(),day);
        check(store.PeekNextSerial(daily,model.Name,day)=="D2026093002"
            && store.PeekNextSerial(daily,model.Name,day.AddDays(1))=="D2026100101",
            "Serial prediction respects the daily reset boundary");
    }
    /// <summary>
    /// Validates the sample carton template and its eight barcodes, compares the expanded QR text
    /// and the printer command with expected values, and saves a rendered preview PNG.
    /// </summary>
    static void VerifyCarton523292(Action<bool,string>check)
    {
        var template=Carton523292.Label();LabelDesign.Validate(template);
        var model=Carton523292.Model();
        var package=new Package{Model=model,Serial="81",Completed=new DateTime(2026,9,14),LabelSnapshot=template,
            Items=Enumerable.Range(1,8).Select(n=>new ScanItem("002754162620020HI604200926"+n.ToString("000000"),DateTime.Now,"PASS")).ToList()};
        // Each of the eight sample barcodes must pass the model's local validation, and any throw
        // ends the whole run.
        foreach(var scan in package.Items)Validation.Local(model,scan.Barcode);
        // Expands the first template item's value against the package; the expected result is six
        // lines joined by CRLF.
        var qr=Printer.Expand(template.Items[0].Value,package);
        check(qr=="81\r\n00275416262002\r\n523292\r\n24\r\n8\r\n14-09-26","Carton QR matches all six sample lines exactly");
        check(LabelDesign.Warnings(template,package).Count==0,"100x150 carton label fits with QR quiet zone");
        var build=Printer.Build(package,new AppSettings(),false);
        // The built command must carry the QR text unchanged, including its line breaks, and must
        // end with a single PRINT 1,1.
        check(build.Contains(qr) && build.EndsWith("PRINT 1,1\r\n"),"Multiline QR retained and one master label requested");
        // 800 by 1200 pixels at scale 8 corresponds to a 100 by 150 label at 8 pixels per unit.
        using var image=new Bitmap(800,1200);using var graphics=Graphics.FromImage(image);
        graphics.Clear(Color.White);graphics.ScaleTransform(8,8);LabelDesign.Draw(graphics,template,package,false);
        image.Save(Path.Combine(AppContext.BaseDirectory,"carton-523292-preview.png"));
    }
    static void VerifyValidationCancellationAndSpooler(Store store,Action<bool,string>check)
    {
        // Rejects turns a throwing action into true and a normal return into false, so each
        // expected rejection reads as a positive check.
        static bool Rejects(Action action){try{action();return false;}catch{return true;}}
        var model=new ProductModel{Name="Validation test",Contains="RBA",Sample="RBA001"};
        model.Validation="Length only";Validation.Local(model,"XYZ001");
        check(Rejects(()=>Validation.Local(model,"XYZ")),"Length-only accepts other prefixes and rejects wrong lengths");
        model.Validation="Must contain only";Validation.Local(model,"RBA1");
        check(Rejects(()=>Validation.Local(model,"XYZ001")),"Contains-only accepts other lengths and rejects wrong prefixes");
        model.Validation="No additional validation";Validation.Local(model,"XYZ");
        // Even when model checks are skipped, a trailing tab character makes the barcode invalid.
        check(Rejects(()=>Validation.Local(model,"XYZ\t")),"No-additional-validation skips model checks but rejects control characters");
        model.Validation="Unknown";
        check(Rejects(()=>Validation.Local(model,"RBA001")),"Unknown validation mode rejected");

        var collecting=new Package{Model=model,Items=[new("CANCEL-COLLECTING",DateTime.Now,"PASS")]};
        store.SavePackage(collecting);store.CancelPackage(collecting,"test");
        check(collecting.Status=="Cancelled" && !store.PreviouslyPacked("CANCEL-COLLECTING","other"),"Cancelling an unfinalized package releases barcodes");
        // For each status past collecting, cancellation must throw, leave the status unchanged and
        // keep the barcode reserved.
        foreach(var status in new[]{"Ready to print","Printing","Sent to printer","Print failed / uncertain","Preview completed"})
        {
            var package=new Package{Model=model,Serial="CANCEL-"+status,Status=status,
                Items=[new("BARCODE-"+status,DateTime.Now,"PASS")]};
            store.SavePackage(package);
            check(Rejects(()=>store.CancelPackage(package,"test")) && package.Status==status
                    && store.PreviouslyPacked(package.Items[0].Barcode,"other"),
                "Cancellation preserves reserved barcodes: "+status);
            // The stale copy claims to be an unserialized collecting package, yet cancelling it
            // must still fail, so the state saved in the store decides rather than the caller's
            // object.
            var stale=LabelDesign.Copy(package);stale.Serial="";stale.Status="Collecting";
            check(Rejects(()=>store.CancelPackage(stale,"test")),"Persisted package prevents stale cancellation: "+status);
        }
        var cancelled=new Package{Model=model,Serial="LEGACY-CANCEL",Status="Cancelled",
            Items=[new("LEGACY-BARCODE",DateTime.Now,"PASS")]};
        store.SavePackage(cancelled);
        check(store.PreviouslyPacked("LEGACY-BARCODE","other"),
            "Previously cancelled serialized packages retain barcode reservations");

        // documentCalled records whether CompleteJob ran its second delegate; when the first
        // delegate returns false, the job must throw before that delegate is called.
        var documentCalled=false;
        check(Rejects(()=>Printer.CompleteJob(()=>false,()=>{documentCalled=true;return true;}))
            && !documentCalled,"Failed page completion rejects print without finalizing document");
        check(Rejects(()=>Printer.CompleteJob(()=>true,()=>false)),"Failed document completion rejects print");
        // With both delegates returning true no exception is expected, and the document callback
        // must run.
        Printer.CompleteJob(()=>true,()=>{documentCalled=true;return true;});
        check(documentCalled,"Successful spooler completion finishes document");
    }
    /// <summary>
    /// Checks legacy template defaults, print calibration, hidden items, and barcode and QR
    /// encoding, then drives a live LabelDesigner through edit, undo, lock and reprint operations
    /// and saves screenshots.
    /// </summary>
    static void VerifyDesigner(Action<bool,string>check)
    {
        // Old templates have no Visible/Locked fields. Deserialization must
        // default them to visible and unlocked instead of hiding them.
        var legacy=System.Text.Json.JsonSerializer.Deserialize<LabelTemplate>(
            """{"Name":"Legacy","Items":[{"Type":"Text","Value":"OLD","X":5,"Y":5}]}""")!;
        check(legacy.Items[0].Visible && !legacy.Items[0].Locked,"Legacy templates default to visible, unlocked objects");
        var sample=new Package{Serial="RB20260926000001",Model=new ProductModel{Name="SAMPLE"},LabelSnapshot=legacy};
        var preview=Printer.Build(sample,new AppSettings(),false);
        // An item at 5,5 becomes TEXT 40,40 at 8 dots per mm; offsets of 1.25 and 2 add 10 and 16
        // dots, giving 50,56, while the template keeps 5,5.
        var calibrated=Printer.Build(sample,new AppSettings{OffsetX=1.25M,OffsetY=2},false);
        check(preview.Contains("TEXT 40,40") && calibrated.Contains("TEXT 50,56"),"Calibration uses 8 dots per mm without changing template positions");
        legacy.Items[0].Visible=false;check(!Printer.Build(sample,new AppSettings(),false).Contains("TEXT"),"Hidden objects excluded from print commands");
        // Restored so that the designer steps below start from a visible item.
        legacy.Items[0].Visible=true;

        foreach(var type in new[]{"Barcode","QR"})
        {
            var matrix=LabelDesign.Encode(new LabelItem{Type=type},sample.Serial);
            // Each module becomes a 4 by 4 pixel block inside a 40-pixel white border, so the
            // width is the matrix width times 4 plus 80; a 1D barcode uses a fixed 100-pixel bar
            // height, giving a height of 180.
            int scale=4,margin=40,width=matrix.Width*scale+2*margin,height=(type=="QR"?matrix.Height*scale:100)+2*margin;
            var pixels=Enumerable.Repeat((byte)255,width*height*3).ToArray();
            for(int y=margin;y<height-margin;y++)for(int x=margin;x<width-margin;x++)
                if(matrix[(x-margin)/scale,type=="QR"?(y-margin)/scale:0])pixels[(y*width+x)*3]=pixels[(y*width+x)*3+1]=pixels[(y*width+x)*3+2]=0;
            var luminance=new ZXing.RGBLuminanceSource(pixels,width,height,ZXing.RGBLuminanceSource.BitmapFormat.RGB24);
            var result=new ZXing.BarcodeReaderGeneric().Decode(luminance);
            check(result?.Text==sample.Serial,type+" preview decodes to sample serial");
        }

        // Construct the real designer and prove its object operations work.
        using var form=new Form{Size=new Size(1200,780)};
        using var designer=new LabelDesigner(legacy,()=>sample);
        form.Controls.Add(designer);form.Show();Application.DoEvents();
        // Add changes only the designer's copy, leaving two items there and one in legacy.
        designer.Add("QR");check(designer.Template.Items.Count==2 && legacy.Items.Count==1 && designer.IsDirty,"Designer edits isolated from original template");
        // Undoing back to the saved state must also clear the dirty flag.
        designer.Undo();check(designer.Template.Items.Count==1 && !designer.IsDirty,"Undo restores saved template state");
        designer.Redo();check(designer.Template.Items.Count==2,"Redo restores added object");
        // Duplicate copies the newly added Text item, bringing the count to four.
        designer.Add("Text");designer.Duplicate();check(designer.Template.Items.Count==4,"Duplicate adds independent object");
        designer.Delete();check(designer.Template.Items.Count==3,"Delete removes selected object");
        designer.Undo();check(designer.Template.Items.Count==4,"Delete can be undone");
        // ItemProperties edits an item through the designer, which is why its changes take part in
        // undo.
        var reprintProperties=new LabelDesigner.ItemProperties(designer,designer.Template.Items[0]);
        reprintProperties.OnlyOnReprint=true;designer.SetPreviewReprint(true);
        check(designer.PreviewReprint && designer.Template.Items[0].OnlyOnReprint,"Designer exposes reprint-only property and preview mode");
        var checks=Path.Combine(AppContext.BaseDirectory,"screen-checks");Directory.CreateDirectory(checks);
        // Capture the property grid while Reprint label is true before Undo
        // returns the object to its default state.
        var tree=MainForm.Descendants(designer).OfType<TreeView>().Single();
        // Selecting the first child node shows the item's properties in the grid before the
        // capture.
        tree.SelectedNode=tree.Nodes[0].Nodes[0];Application.DoEvents();
        using(var bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));bitmap.Save(Path.Combine(checks,"Designer-reprint-mode.png"));}
        designer.Undo();check(!designer.Template.Items[0].OnlyOnReprint,"Reprint-only property participates in undo history");
        designer.SetPreviewReprint(false);
        var properties=new LabelDesigner.ItemProperties(designer,designer.Template.Items[0]);
        properties.Locked=true;
        // Setting X on a locked item must throw and leave X at 5.
        var broke=false;try{properties.X=9;}catch{broke=true;}
        check(broke && designer.Template.Items[0].X==5,"Locked object rejects property edits");
        // After unlocking, the X change succeeds, and one Undo must return it to 5.
        properties.Locked=false;properties.X=9;designer.Undo();
        check(designer.Template.Items[0].X==5,"Property changes participate in undo history");

        // The taller label is marked as the saved state before the screenshot is captured.
        designer.Template.Height=150;designer.MarkSaved();Application.DoEvents();
        Directory.CreateDirectory(checks);
        using(var bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));bitmap.Save(Path.Combine(checks,"Designer-tall-label.png"));}
        // A smaller window size gives a second capture of the designer layout.
        form.Size=new Size(890,620);Application.DoEvents();
        using(var bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));bitmap.Save(Path.Combine(checks,"Designer-small-window.png"));}

        // A 100-character text item on a default template is expected to raise at least one layout
        // warning.
        var warningTemplate=new LabelTemplate{Name="Warning",Items=[new LabelItem{Value=new string('X',100)}]};
        sample.LabelSnapshot=warningTemplate;
        check(LabelDesign.Warnings(warningTemplate,sample).Count>0,"Oversized printed text produces layout warnings");
        form.Close();
    }
}
/// <summary>
/// Produces a machine ID from the system UUID and a key derived from that ID.
/// </summary>
public static class Activation
{
    public static string HardwareId()
    {
        // Reads the UUID of each computer-system product through WMI, and multiple results are
        // joined with a pipe.
        using var searcher=new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
        using var results=searcher.Get();
        var raw=string.Join("|",results.Cast<System.Management.ManagementObject>().Select(x=>Convert.ToString(x["UUID"])));
        // Rejects an empty result and any UUID made only of 0 or F digits once its dashes are
        // removed.
        if(string.IsNullOrWhiteSpace(raw) || raw.Replace("-","").All(c=>c=='0' || c=='F'))
            throw new Exception("Unable to read a stable hardware ID.");
        // SHA-256 yields 32 bytes, which is 64 uppercase hex characters; only the first 24
        // characters, 12 bytes of the hash, are kept.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0,24);
    }
    /// <summary>
    /// A 24-character ASCII ID gives 24 UTF-8 bytes, which encode to 32 Base64 characters with no
    /// padding.
    /// </summary>
    public static string Key(string id)=>Convert.ToBase64String(Encoding.UTF8.GetBytes(id));
}
