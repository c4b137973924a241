/*
 * Persists a packing station's data in a local SQLite file: JSON configuration rows keyed by kind
 * and name, users, packages with their scanned barcodes, serial counters, queued manual counter
 * resets, package events and an audit log. Instance members open a fresh connection per call, and
 * most multi-step writes run inside a transaction that is committed only as the last step, so an
 * exception leaves the earlier steps rolled back. Serials come from CounterPeriod, NextSerial and
 * ReadReset, which both preview a serial and, inside FinalizePackage, commit one. ExportModel,
 * ReadModelBundle and ImportModel move a model with its label, counter state and optional finished
 * history between databases.
 */
namespace PrintingPro;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Text.Json;
public sealed class Store
{ public string Folder{get;}
    /// <summary>
    /// Every connection from Open points at this one file inside Folder.
    /// </summary>
    public string DatabasePath=>Path.Combine(Folder,"printing.db");
    public Store(string?folder=null)
    {
        // A null folder falls back to a fixed subfolder of the per-user local application data
        // directory.
        Folder=folder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObvaTro","PrintingPro");
        // CreateDirectory does nothing when the folder already exists, so constructing a Store
        // repeatedly is harmless.
        Directory.CreateDirectory(Folder);
        using var db=Open();
        // Every statement uses IF NOT EXISTS, so running this on an existing database leaves its
        // tables and rows as they are. The partial unique index lets any number of packages share
        // a NULL or empty serial while still keeping issued serials unique. The items table has no
        // key, because WritePackage deletes and rewrites a package's items as a whole.
        // counter_resets.wait_for holds a JSON array of package IDs.
        Execute(db,@"CREATE TABLE IF NOT EXISTS config(kind TEXT NOT NULL,name TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(kind,name));
CREATE TABLE IF NOT EXISTS users(login TEXT PRIMARY KEY,name TEXT NOT NULL,role TEXT NOT NULL,hash TEXT NOT NULL,active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS packages(id TEXT PRIMARY KEY,serial TEXT,status TEXT NOT NULL,model TEXT NOT NULL,started TEXT NOT NULL,json TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS unique_serial ON packages(serial) WHERE serial IS NOT NULL AND serial<>'';
CREATE TABLE IF NOT EXISTS items(package_id TEXT NOT NULL,barcode TEXT NOT NULL,time TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS barcode_lookup ON items(barcode);
CREATE TABLE IF NOT EXISTS model_history_links(model TEXT NOT NULL,package_id TEXT NOT NULL,PRIMARY KEY(model,package_id));
CREATE TABLE IF NOT EXISTS serial_reservations(serial TEXT PRIMARY KEY);
CREATE TABLE IF NOT EXISTS counters(rule TEXT NOT NULL,scope TEXT NOT NULL,period TEXT NOT NULL,value INTEGER NOT NULL,PRIMARY KEY(rule,scope,period));
CREATE TABLE IF NOT EXISTS events(id INTEGER PRIMARY KEY,time TEXT NOT NULL,package_id TEXT NOT NULL,user TEXT NOT NULL,action TEXT NOT NULL,detail TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS counter_resets(rule TEXT NOT NULL,scope TEXT NOT NULL,generation INTEGER NOT NULL DEFAULT 0,next_value INTEGER,wait_for TEXT NOT NULL DEFAULT '[]',PRIMARY KEY(rule,scope));
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY,time TEXT NOT NULL,user TEXT NOT NULL,action TEXT NOT NULL,detail TEXT NOT NULL);");
        // Scalar returns COUNT(*) as text, so "0" means an empty users table, and only then is a
        // single active Admin account seeded.
        if(Scalar(db,"SELECT COUNT(*) FROM users")=="0")Execute(db,"INSERT INTO users VALUES('admin','Administrator','Admin',$h,1)",("$h",Passwords.Hash("admin")));
        // The defaults are written through Save, so each seeded row also gets an audit entry with
        // the actor "system". Save opens a second connection while db is still open here.
        if(Get<LabelTemplate>("template","Standard package")==null)Save("template","Standard package",new LabelTemplate{Name="Standard package"},"system");
        if(Get<SerialRule>("serial","Daily package")==null)Save("serial","Daily package",new SerialRule{Name="Daily package"},"system");
    }
    public SqliteConnection Open(){var db=new SqliteConnection($"Data Source={DatabasePath};Default Timeout=5");db.Open();Execute(db,"PRAGMA foreign_keys=ON;");return db;}
    public static void Execute(SqliteConnection db,string sql,params(string,object?)[] args){using var c=Command(db,sql,args);c.ExecuteNonQuery();}
    /// <summary>
    /// A null argument is bound as DBNull.Value, so it is stored as SQL NULL.
    /// </summary>
    public static SqliteCommand Command(SqliteConnection db,string sql,params(string,object?)[] args){var c=db.CreateCommand();c.CommandText=sql;foreach(var(n,v)in args)c.Parameters.AddWithValue(n,v??DBNull.Value);return c;}
    /// <summary>
    /// When there is no row or the value is NULL, Convert.ToString gives an empty string, which
    /// callers throughout this class test for instead of null.
    /// </summary>
    public static string Scalar(SqliteConnection db,string sql,params(string,object?)[] args){using var c=Command(db,sql,args);return Convert.ToString(c.ExecuteScalar())??"";}
    /// <summary>
    /// A missing row comes back from Scalar as "", and that maps to default(T) rather than to a
    /// deserialization attempt.
    /// </summary>
    public T? Get<T>(string kind,string name) {using var db=Open();var json=Scalar(db,"SELECT json FROM config WHERE kind=$k AND name=$n",("$k",kind),("$n",name));return json==""?default:JsonSerializer.Deserialize<T>(json);}
    /// <summary>
    /// Rows are returned sorted by name; the null-forgiving operator assumes no stored row holds
    /// the JSON literal null.
    /// </summary>
    public List<T> All<T>(string kind){using var db=Open();using var c=Command(db,"SELECT json FROM config WHERE kind=$k ORDER BY name",("$k",kind));using var r=c.ExecuteReader();var result=new List<T>();while(r.Read())result.Add(JsonSerializer.Deserialize<T>(r.GetString(0))!);return result;}
    /// <summary>
    /// Upserts one config row and logs an audit entry holding the JSON before and after the change,
    /// both in one transaction. For a new row the "Before" text is empty.
    /// </summary>
    public void Save<T>(string kind,string name,T value,string actor)
    {if(string.IsNullOrWhiteSpace(name))throw new Exception("A unique name is required.");using var db=Open();using var tx=db.BeginTransaction();var before=Scalar(db,"SELECT json FROM config WHERE kind=$k AND name=$n",("$k",kind),("$n",name));var json=JsonSerializer.Serialize(value,JsonOptions);
        Execute(db,"INSERT INTO config VALUES($k,$n,$j) ON CONFLICT(kind,name) DO UPDATE SET json=excluded.json",("$k",kind),("$n",name),("$j",json));Execute(db,"INSERT INTO audit(time,user,action,detail) VALUES($t,$u,$a,$d)",("$t",DateTime.Now.ToString("O")),("$u",actor),("$a","Save "+kind),("$d",name+"\nBefore: "+before+"\nAfter: "+json));tx.Commit();}
    /// <summary>
    /// When no general settings have been saved, a default AppSettings instance is returned; it is
    /// not written to the database.
    /// </summary>
    public AppSettings Settings=>Get<AppSettings>("settings","general")??new();
    /// <summary>
    /// Inactive logins are filtered out in SQL. An unknown login and a wrong password both return
    /// null, so the two cases cannot be told apart.
    /// </summary>
    public User? Login(string login,string password){using var db=Open();using var c=Command(db,"SELECT name,role,hash FROM users WHERE login=$l AND active=1",("$l",login));using var r=c.ExecuteReader();return r.Read()&&Passwords.Verify(password,r.GetString(2))?new User(login,r.GetString(0),r.GetString(1)):null;}
    /// <summary>
    /// Creates or updates a user and logs the change; the password hash is replaced only when a new
    /// password is given.
    /// </summary>
    public void SaveUser(string login,string name,string role,string password,bool active,string actor)
    {if(string.IsNullOrWhiteSpace(login)||string.IsNullOrWhiteSpace(name))throw new Exception("Login and name are required.");using var db=Open();using var tx=db.BeginTransaction();
        // oldHash is empty only when the login does not exist yet, so an empty password is
        // rejected for new users and means "keep the current hash" for existing ones. An
        // administrator cannot deactivate or demote the login they are acting as.
        var oldHash=Scalar(db,"SELECT hash FROM users WHERE login=$l",("$l",login));if(password.Length==0&&oldHash.Length==0)throw new Exception("A password is required for a new user.");if(login==actor&&(!active||role!="Admin"))throw new Exception("You cannot disable or demote your own administrator account.");
        Execute(db,"INSERT INTO users VALUES($l,$n,$r,$h,$a) ON CONFLICT(login) DO UPDATE SET name=excluded.name,role=excluded.role,hash=excluded.hash,active=excluded.active",("$l",login),("$n",name),("$r",role),("$h",password.Length==0?oldHash:Passwords.Hash(password)),("$a",active?1:0));
        // Once any other login is saved as an active Admin, the seeded "admin" account is
        // deactivated in the same transaction.
        if(login!="admin"&&role=="Admin"&&active)Execute(db,"UPDATE users SET active=0 WHERE login='admin'");
        // The audit detail records login, role and active flag but never the password or its hash.
        Execute(db,"INSERT INTO audit(time,user,action,detail) VALUES($t,$u,'User change',$d)",("$t",DateTime.Now.ToString("O")),("$u",actor),("$d",$"{login}; {role}; active={active}"));tx.Commit();}
    /// <summary>
    /// Wrapping WritePackage in a transaction makes the package row and its items change together.
    /// </summary>
    public void SavePackage(Package p){using var db=Open();using var tx=db.BeginTransaction();WritePackage(db,p);tx.Commit();}
    /// <summary>
    /// Only a package with no serial, still collecting or left in the failed/uncertain print state,
    /// can be cancelled.
    /// </summary>
    public static bool CanCancel(Package p)=>p.Serial.Length==0&&p.Status is"Collecting"or"Print failed / uncertain";
    /// <summary>
    /// The stored copy is checked as well as the caller's copy, so a package finalized elsewhere
    /// cannot be cancelled from a stale in-memory object. A package never saved falls back to the
    /// caller's object.
    /// </summary>
    public void CancelPackage(Package p,string actor)
    {using var db=Open();using var tx=db.BeginTransaction();var json=Scalar(db,"SELECT json FROM packages WHERE id=$i",("$i",p.Id));var current=json.Length==0?p:JsonSerializer.Deserialize<Package>(json)!;
        if(!CanCancel(current)||!CanCancel(p))throw new Exception("A package with a reserved serial cannot be cancelled. Its barcodes must remain reserved.");
        // The Cancelled status is written to a copy made by a JSON round trip, and the caller's
        // object is changed only after Commit succeeds, so a failed write leaves it untouched.
        var archived=JsonSerializer.Deserialize<Package>(JsonSerializer.Serialize(current))!;archived.Status="Cancelled";WritePackage(db,archived);Execute(db,"INSERT INTO events(time,package_id,user,action,detail) VALUES($t,$p,$u,'Cancel','Package cancelled')",("$t",DateTime.Now.ToString("O")),("$p",p.Id),("$u",actor));tx.Commit();p.Status="Cancelled";}
    /// <summary>
    /// The upsert refreshes serial, status and JSON, but model and started keep the values from the
    /// first insert. The items are then deleted and reinserted from p.Items, so the table always
    /// matches the package's current list.
    /// </summary>
    private static void WritePackage(SqliteConnection db,Package p)
    {Execute(db,"INSERT INTO packages VALUES($i,$s,$t,$m,$d,$j) ON CONFLICT(id) DO UPDATE SET serial=excluded.serial,status=excluded.status,json=excluded.json",("$i",p.Id),("$s",p.Serial),("$t",p.Status),("$m",p.Model.Name),("$d",p.Started.ToString("O")),("$j",JsonSerializer.Serialize(p)));Execute(db,"DELETE FROM items WHERE package_id=$i",("$i",p.Id));foreach(var i in p.Items)Execute(db,"INSERT INTO items VALUES($i,$b,$t)",("$i",p.Id),("$b",i.Barcode),("$t",i.Time.ToString("O")));}
    /// <summary>
    /// Counts the barcode in any other package except those cancelled without a serial. Cancelling
    /// an unserialized package therefore frees its barcodes for reuse, while serialized packages
    /// keep theirs reserved.
    /// </summary>
    public bool PreviouslyPacked(string barcode,string current){using var db=Open();return Scalar(db,"SELECT COUNT(*) FROM items i JOIN packages p ON p.id=i.package_id WHERE i.barcode=$b AND p.id<>$i AND (p.status<>'Cancelled' OR COALESCE(p.serial,'')<>'')",("$b",barcode),("$i",current))!="0";}
    /// <summary>
    /// The search text is wrapped in % wildcards, so an empty search matches every package through
    /// the NOT NULL model column. The LEFT JOIN and DISTINCT keep packages with no items and list
    /// each package once. At most the 1000 newest by start time are returned.
    /// </summary>
    public List<Package> Packages(string search="")
    {using var db=Open();using var c=Command(db,"SELECT DISTINCT p.json FROM packages p LEFT JOIN items i ON i.package_id=p.id WHERE p.serial LIKE $q OR p.model LIKE $q OR i.barcode LIKE $q ORDER BY p.started DESC LIMIT 1000",("$q","%"+search+"%"));using var r=c.ExecuteReader();var list=new List<Package>();while(r.Read())list.Add(JsonSerializer.Deserialize<Package>(r.GetString(0))!);return list;}
    /// <summary>
    /// Writes one event row with the current local time, outside any transaction.
    /// </summary>
    public void Event(Package p,string user,string action,string detail){using var db=Open();Execute(db,"INSERT INTO events(time,package_id,user,action,detail) VALUES($t,$p,$u,$a,$d)",("$t",DateTime.Now.ToString("O")),("$p",p.Id),("$u",user),("$a",action),("$d",detail));}
    /// <summary>
    /// The reader is fully loaded into the DataTable before the connection is disposed, so the
    /// table stays usable afterwards.
    /// </summary>
    public DataTable Table(string sql,params(string,object?)[] args){using var db=Open();using var c=Command(db,sql,args);using var r=c.ExecuteReader();var t=new DataTable();t.Load(r);return t;}
    /// <summary>
    /// Returns at once for a package that already has a serial, so calling it twice issues no
    /// second serial. The item count must equal the model quantity exactly.
    /// </summary>
    public void FinalizePackage(Package p,SerialRule rule,LabelTemplate label,AppSettings settings,DateTime? at=null)
    {if(p.Serial.Length>0)return;if(p.Items.Count!=p.Model.Quantity)throw new Exception("Package quantity is incomplete.");
        // The serial is computed and checked inside the same transaction that stores the counter.
        // It is rejected when it matches any serial in packages or serial_reservations, which can
        // happen when a reset counter lacks a distinguishing period or batch.
        var when=at??DateTime.Now;using var db=Open();using var tx=db.BeginTransaction();var (period,scope,next,serial)=NextSerial(db,rule,p.Model.Name,when,p.Id);if(Scalar(db,"SELECT COUNT(*) FROM (SELECT serial FROM packages UNION SELECT serial FROM serial_reservations) WHERE serial=$s",("$s",serial))!="0")throw new Exception("This reset would repeat an existing serial. Include a period identifier or change the serial rule.");
        // The counter row holds next itself. For After count rules that is the raw running number,
        // not the wrapped one shown in the serial.
        Execute(db,"INSERT INTO counters VALUES($r,$s,$p,$v) ON CONFLICT(rule,scope,period) DO UPDATE SET value=excluded.value",("$r",rule.Name),("$s",scope),("$p",period),("$v",next));
        // Runs after NextSerial has read the pending reset, so the reset value is used exactly
        // once and later serials count on from it.
        ConsumeReset(db,rule,p.Model.Name,p.Id);
        // Printer commands are built from the finished copy, so they contain the new serial, the
        // completion time and the label snapshot.
        var finished=JsonSerializer.Deserialize<Package>(JsonSerializer.Serialize(p))!;finished.Serial=serial;finished.Completed=when;finished.Status="Ready to print";finished.LabelSnapshot=label;finished.Command=Printer.Build(finished,settings,false);finished.ReprintCommand=Printer.Build(finished,settings,true);WritePackage(db,finished);
        // The caller's package receives the new values only after Commit succeeds.
        tx.Commit();p.Serial=finished.Serial;p.Completed=finished.Completed;p.Status=finished.Status;p.LabelSnapshot=finished.LabelSnapshot;p.Command=finished.Command;p.ReprintCommand=finished.ReprintCommand;}
    /// <summary>
    /// Uses the same calculation as FinalizePackage but writes nothing, so two previews can show
    /// the same serial before either is issued.
    /// </summary>
    public string PeekNextSerial(SerialRule rule,string model,DateTime?at=null,string? packageId=null){using var db=Open();return NextSerial(db,rule,model,at??DateTime.Now,packageId).Serial;}
    /// <summary>
    /// Indented output applies to config rows and config audit details; package JSON is written
    /// with default options.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true};
    /// <summary>
    /// Maps a date to the key that separates counter runs; a new key means the counter restarts at
    /// rule.Start. Unknown reset modes, including Daily, fall to the last case and use the calendar
    /// day.
    /// </summary>
    public static string CounterPeriod(SerialRule rule,DateTime date)
    {
        // The offset counts back to the most recent configured reset weekday, for example from a
        // Wednesday (3) with Friday (5) as reset day: (7+3-5)%7 = 5 days back. With Monday as
        // reset day the key is the ISO week-year, "W" and a two-digit ISO week; otherwise it is
        // "W" plus the start date.
        if(rule.Reset=="Weekly"){var start=date.Date.AddDays(-((7+(int)date.DayOfWeek-(int)rule.WeeklyResetDay)%7));return rule.WeeklyResetDay==DayOfWeek.Monday?$"{System.Globalization.ISOWeek.GetYear(date)}W{System.Globalization.ISOWeek.GetWeekOfYear(date):00}":"W"+start.ToString("yyyyMMdd");}
        // A reset day past the month's end is clamped to its last day, so 31 gives 30 in a 30-day
        // month. A date before this month's reset day belongs to the run that began in the
        // previous month, for example day 10 with reset day 15. Reset day 1 gives a plain
        // year-month key.
        if(rule.Reset=="Monthly"){var day=Math.Clamp(rule.MonthlyResetDay,1,31);var start=new DateTime(date.Year,date.Month,Math.Min(day,DateTime.DaysInMonth(date.Year,date.Month)));if(date.Date<start){var previous=date.AddMonths(-1);start=new DateTime(previous.Year,previous.Month,Math.Min(day,DateTime.DaysInMonth(previous.Year,previous.Month)));}return day==1?start.ToString("yyyyMM"):"M"+start.ToString("yyyyMMdd");}
        // Custom days counts whole periods since Anchor: with CustomDays 7, a date 20 days after
        // Anchor gives floor(20/7) = 2, so "C00002". Never and After count use one fixed key
        // because they never roll over by date.
        return rule.Reset switch{"Never"=>"ALL","After count"=>"COUNT","Custom days"=>"C"+Math.Floor((date.Date-rule.Anchor.Date).TotalDays/Math.Max(1,rule.CustomDays)).ToString("00000"),_=>date.ToString("yyyyMMdd")};
    }
    /// <summary>
    /// Returns the counter key parts, the raw counter value to store, and the formatted serial.
    /// </summary>
    private static(string period,string scope,long next,string Serial)NextSerial(SqliteConnection db,SerialRule rule,string model,DateTime date,string? packageId=null)
    {
        var period=CounterPeriod(rule,date);var scope=rule.Scope=="Model"?model:"GLOBAL";
        // With no counter row for this rule, scope and period, counting starts at rule.Start;
        // otherwise it continues from the stored value plus one.
        var cur=Scalar(db,"SELECT value FROM counters WHERE rule=$r AND scope=$s AND period=$p",("$r",rule.Name),("$s",scope),("$p",period));var next=cur==""?rule.Start:long.Parse(cur)+1;
        var reset=ReadReset(db,rule,model,packageId);
        // A pending manual reset replaces the computed value outright.
        if(reset.pending)next=reset.value!.Value;
        var n=next;
        var bundle=period;
        // After count wraps the running number into batches. With Start 1, ResetCount 100 and next
        // 250: index 249, n = 1 + 249 % 100 = 50, bundle "B" + (249 / 100 + 1) = "B0003".
        if(rule.Reset=="After count"){var index=next-rule.Start;n=rule.Start+index%Math.Max(1,rule.ResetCount);bundle="B"+(index/Math.Max(1,rule.ResetCount)+1).ToString("0000");}
        // The serial is prefix, the model name with a dash for model-scoped rules, the period or
        // batch key when included, n zero-padded to Digits (50 with 4 digits gives "0050"),
        // suffix, and "-R" with a three-digit generation once any reset has happened. Example: "P"
        // + "B0003" + "0050" gives "PB00030050".
        var body=rule.Prefix+(rule.Scope=="Model"?model+"-":"")+(rule.IncludePeriod&&rule.Reset!="Never"?bundle:"")+n.ToString(new string('0',rule.Digits))+rule.Suffix+(reset.generation>0?$"-R{reset.generation:000}":"");
        return(period,scope,next,body);
    }
    /// <summary>
    /// Returns the stored generation, the queued value, and whether it applies now. It applies only
    /// when a value is queued and no listed package is still active; the package being finalized,
    /// when it is on the wait list, also blocks it, so that package keeps the old sequence. When
    /// pending, the generation is reported one higher, so the reset serial already carries the next
    /// "-R" suffix that ConsumeReset then stores.
    /// </summary>
    private static(long generation,long?value,bool pending)ReadReset(SqliteConnection db,SerialRule rule,string model,string? packageId)
    { var scope=rule.Scope=="Model"?model:"GLOBAL";using var c=Command(db,"SELECT generation,next_value,wait_for FROM counter_resets WHERE rule=$r AND scope=$s",("$r",rule.Name),("$s",scope));using var r=c.ExecuteReader();if(!r.Read())return(0,null,false);var gen=r.GetInt64(0);long?next=r.IsDBNull(1)?null:r.GetInt64(1);var wait=JsonSerializer.Deserialize<string[]>(r.GetString(2))??[];var pending=next!=null;foreach(var waiting in wait){if(waiting==packageId){pending=false;break;}if(Scalar(db,"SELECT COUNT(*) FROM packages WHERE id=$i AND status NOT IN ('Sent to printer','Preview completed','Cancelled')",("$i",waiting))!="0"){pending=false;break;}}return(gen+(pending?1:0),next,pending);}
    /// <summary>
    /// Re-reads the reset inside the caller's transaction and, when it applied, stores the higher
    /// generation and clears the queued value and wait list. Example: stored generation 0, pending
    /// gives suffix -R001; after this update generation is 1 and later serials keep -R001.
    /// </summary>
    private static void ConsumeReset(SqliteConnection db,SerialRule rule,string model,string packageId){var r=ReadReset(db,rule,model,packageId);if(r.pending)Execute(db,"UPDATE counter_resets SET generation=generation+1,next_value=NULL,wait_for='[]' WHERE rule=$r AND scope=$s",("$r",rule.Name),("$s",rule.Scope=="Model"?model:"GLOBAL"));}
    /// <summary>
    /// The actor must be exactly one active Admin row.
    /// </summary>
    private static void RequireAdmin(SqliteConnection db,string actor){if(Scalar(db,"SELECT COUNT(*) FROM users WHERE login=$u AND role='Admin' AND active=1",("$u",actor))!="1")throw new Exception("An active administrator account is required.");}
    /// <summary>
    /// Unfinished packages are those not yet sent to the printer, preview-completed or cancelled,
    /// matched on the rule name stored in each package's model JSON.
    /// </summary>
    private static List<Package> ActiveForRule(SqliteConnection db,string rule){using var c=Command(db,"SELECT json FROM packages WHERE status NOT IN ('Sent to printer','Preview completed','Cancelled') AND json_extract(json,'$.Model.SerialRule')=$r",("$r",rule));using var r=c.ExecuteReader();var packages=new List<Package>();while(r.Read())packages.Add(JsonSerializer.Deserialize<Package>(r.GetString(0))!);return packages;}
    /// <summary>
    /// Checks every numeric and mode field before opening the database. Every mode except Never
    /// must include the period or batch in the serial, so reset counters cannot repeat earlier
    /// serials.
    /// </summary>
    public void SaveSerialRule(SerialRule value,string actor)
    {if(string.IsNullOrWhiteSpace(value.Name)||value.Start<0||value.Digits is<1 or>12||value.MonthlyResetDay is<1 or>31||!Enum.IsDefined(value.WeeklyResetDay)||value.ResetCount<1||value.CustomDays<1)throw new Exception("Invalid counter settings.");if(value.Reset is not("Never"or"Daily"or"Weekly"or"Monthly"or"Custom days"or"After count"))throw new Exception("Choose a supported reset mode.");if(value.Reset!="Never"&&!value.IncludePeriod)throw new Exception("Automatic resets require the period / batch identifier to prevent duplicate serials.");
        // A queued manual reset in any scope of this rule blocks the change until it has been
        // consumed.
        using var db=Open();using var tx=db.BeginTransaction();RequireAdmin(db,actor);if(Scalar(db,"SELECT COUNT(*) FROM counter_resets WHERE rule=$r AND next_value IS NOT NULL",("$r",value.Name))!="0")throw new Exception("A manual reset is pending. Finish the active carton and issue the next carton before changing this rule.");
        // Active packages that have no rule snapshot get the rule as it stood before this save, so
        // they are not affected by the new settings.
        var before=Scalar(db,"SELECT json FROM config WHERE kind='serial' AND name=$n",("$n",value.Name));if(before.Length>0){var previous=JsonSerializer.Deserialize<SerialRule>(before)!;foreach(var p in ActiveForRule(db,value.Name))if(p.SerialRuleSnapshot==null){p.SerialRuleSnapshot=previous;WritePackage(db,p);}}var after=JsonSerializer.Serialize(value,JsonOptions);Execute(db,"INSERT INTO config VALUES('serial',$n,$j) ON CONFLICT(kind,name) DO UPDATE SET json=excluded.json",("$n",value.Name),("$j",after));Execute(db,"INSERT INTO audit(time,user,action,detail) VALUES($t,$u,'Save serial',$d)",("$t",DateTime.Now.ToString("O")),("$u",actor),("$d",value.Name+"\nBefore: "+before+"\nAfter: "+after));tx.Commit();}
    /// <summary>
    /// Shows only whether a reset value is queued for the scope; it does not report whether the
    /// wait list has cleared.
    /// </summary>
    public string ResetDescription(string ruleName,string model){var r=Get<SerialRule>("serial",ruleName)??throw new Exception("Save the serial rule first.");using var db=Open();var next=Scalar(db,"SELECT next_value FROM counter_resets WHERE rule=$r AND scope=$s",("$r",r.Name),("$s",r.Scope=="Model"?model:"GLOBAL"));return next.Length==0?"No manual reset pending.":"Manual reset queued: next counter "+next+". Applies after active cartons finish.";}
    /// <summary>
    /// Queues a manual restart of a counter at nextValue, to apply once the currently active
    /// packages on that counter are finished.
    /// </summary>
    public string QueueCounterReset(string ruleName,string model,long nextValue,string reason,string actor)
    {if(string.IsNullOrWhiteSpace(reason))throw new Exception("Enter a reason for the manual reset.");if(nextValue<0||nextValue>1000000000)throw new Exception("Next counter must be between 0 and 1,000,000,000.");
        // For a model-scoped rule, the named model must exist and use this rule, so a reset cannot
        // be queued for a scope no model uses.
        using var db=Open();using var tx=db.BeginTransaction();RequireAdmin(db,actor);var rule=JsonSerializer.Deserialize<SerialRule>(Scalar(db,"SELECT json FROM config WHERE kind='serial' AND name=$n",("$n",ruleName)))??throw new Exception("Serial rule missing.");if(rule.Scope=="Model"&&Scalar(db,"SELECT COUNT(*) FROM config WHERE kind='model' AND name=$m AND json_extract(json,'$.SerialRule')=$r",("$m",model),("$r",ruleName))!="1")throw new Exception("Choose a model using this rule.");
        // After count values must fall inside one batch: with Start 1 and ResetCount 100 the
        // allowed range is 1 through 100.
        if(rule.Reset=="After count"&&(nextValue<rule.Start||nextValue>=rule.Start+rule.ResetCount))throw new Exception($"For this batch rule, choose {rule.Start} through {rule.Start+rule.ResetCount-1}.");
        // Only one reset may be queued per rule and scope at a time.
        var scope=rule.Scope=="Model"?model:"GLOBAL";if(Scalar(db,"SELECT COUNT(*) FROM counter_resets WHERE rule=$r AND scope=$s AND next_value IS NOT NULL",("$r",ruleName),("$s",scope))!="0")throw new Exception("A reset is already pending for this counter.");
        // Active packages in scope get a rule snapshot, and their IDs form the wait list that
        // ReadReset checks. The upsert leaves generation untouched, so the "-R" numbering
        // continues. The audit records the serial that would have come next without the reset.
        var active=ActiveForRule(db,ruleName).Where(p=>rule.Scope!="Model"||p.Model.Name==model).ToList();foreach(var p in active)if(p.SerialRuleSnapshot==null){p.SerialRuleSnapshot=rule;WritePackage(db,p);}var previous=NextSerial(db,rule,model,DateTime.Now).Serial;Execute(db,"INSERT INTO counter_resets(rule,scope,next_value,wait_for) VALUES($r,$s,$n,$w) ON CONFLICT(rule,scope) DO UPDATE SET next_value=excluded.next_value,wait_for=excluded.wait_for",("$r",ruleName),("$s",scope),("$n",nextValue),("$w",JsonSerializer.Serialize(active.Select(p=>p.Id))));Execute(db,"INSERT INTO audit(time,user,action,detail) VALUES($t,$u,'Manual counter reset',$d)",("$t",DateTime.Now.ToString("O")),("$u",actor),("$d",$"Rule: {ruleName}; scope: {scope}; previous next serial: {previous}; requested next counter: {nextValue}; waiting cartons: {active.Count}; reason: {reason.Trim()}"));tx.Commit();return active.Count==0?"Reset saved. The next carton will use the requested counter and a new -R batch suffix.":"Reset queued. It will apply after the active carton(s) finish.";}
    /// <summary>
    /// Shortcut for ProductionTotals with the current-day period.
    /// </summary>
    public(long CartonCount,long PieceCount)ProductionToday(string station,bool preview,DateTime?at=null)=>ProductionTotals(station,preview,"Today",at);
    /// <summary>
    /// The week starts on Monday: (DayOfWeek + 6) % 7 is 0 on Monday and 6 on Sunday. A package
    /// counts on the date of its earliest print, retry or reprint event whose detail equals the
    /// target status, or else on its Completed time when its status already matches. Comparing the
    /// first ten characters as yyyy-MM-dd text makes the range check work on whole days. Piece
    /// count sums the lengths of the Items arrays.
    /// </summary>
    public(long CartonCount,long PieceCount)ProductionTotals(string station,bool preview,string period,DateTime?at=null)
    {var date=(at??DateTime.Now).Date;var start=period switch{"This week"=>date.AddDays(-((int)date.DayOfWeek+6)%7),"This month"=>new DateTime(date.Year,date.Month,1),_=>date};var end=date.AddDays(1);using var db=Open();using var c=Command(db,"SELECT COUNT(*),COALESCE(SUM(json_array_length(p.json,'$.Items')),0)\r\nFROM packages p\r\nWHERE json_extract(p.json,'$.Station')=$station AND\r\nsubstr(COALESCE(\r\n    (SELECT MIN(e.time) FROM events e WHERE e.package_id=p.id\r\n     AND e.action IN ('Initial print','Retry','Reprint') AND e.detail=$status),\r\n    CASE WHEN p.status=$status THEN json_extract(p.json,'$.Completed') END\r\n),1,10) >= $start AND substr(COALESCE(\r\n    (SELECT MIN(e.time) FROM events e WHERE e.package_id=p.id\r\n     AND e.action IN ('Initial print','Retry','Reprint') AND e.detail=$status),\r\n    CASE WHEN p.status=$status THEN json_extract(p.json,'$.Completed') END\r\n),1,10) < $end",("$station",station),("$status",preview?"Preview completed":"Sent to printer"),("$start",start.ToString("yyyy-MM-dd")),("$end",end.ToString("yyyy-MM-dd")));using var r=c.ExecuteReader();r.Read();return(r.GetInt64(0),r.GetInt64(1));}
    /// <summary>
    /// Reads a config row on the caller's connection, so it sees uncommitted writes from the same
    /// transaction.
    /// </summary>
    private static T Config<T>(SqliteConnection db,string kind,string name){var json=Scalar(db,"SELECT json FROM config WHERE kind=$k AND name=$n",("$k",kind),("$n",name));return JsonSerializer.Deserialize<T>(json)??throw new Exception("Missing "+kind+": "+name);}
    /// <summary>
    /// Builds an export bundle from one transaction, so counters, resets, serials and history come
    /// from one consistent state. Nothing is written.
    /// </summary>
    public ModelBundle ExportModel(string name,bool history,string actor)
    {using var db=Open();using var tx=db.BeginTransaction();RequireAdmin(db,actor);var model=Config<ProductModel>(db,"model",name);var rule=Config<SerialRule>(db,"serial",model.SerialRule);if(ActiveForRule(db,rule.Name).Count>0)throw new Exception("Finish or resolve active cartons using this counter before exporting.");
        // NextSerial here only fills in the expected next serial for display; it changes no
        // counter.
        var bundle=new ModelBundle{Model=model,Rule=rule,Label=Config<LabelTemplate>(db,"template",model.Template),IncludesHistory=history,NextSerial=NextSerial(db,rule,name,DateTime.Now).Serial};
        var scope=rule.Scope=="Model"?name:"GLOBAL";using(var c=Command(db,"SELECT period,value FROM counters WHERE rule=$r AND scope=$s",("$r",rule.Name),("$s",scope))){using var r=c.ExecuteReader();while(r.Read())bundle.Counters.Add(new TransferCounter(r.GetString(0),r.GetInt64(1)));}
        using(var c=Command(db,"SELECT generation,next_value FROM counter_resets WHERE rule=$r AND scope=$s",("$r",rule.Name),("$s",scope))){using var r=c.ExecuteReader();if(r.Read())bundle.Reset=new TransferReset(r.GetInt64(0),r.IsDBNull(1)?null:r.GetInt64(1));}
        // Issued serials include this model's and this rule's packages, plus every reserved serial
        // in the database, so importing them reserves them on the target too.
        using(var c=Command(db,"SELECT serial FROM packages WHERE serial<>'' AND (model=$m OR json_extract(json,'$.Model.SerialRule')=$r) UNION SELECT serial FROM serial_reservations",("$m",name),("$r",rule.Name))){using var r=c.ExecuteReader();while(r.Read())bundle.IssuedSerials.Add(r.GetString(0));}
        // History covers packages recorded under this model name and those linked to it by an
        // earlier import, with their events in insertion order.
        if(history){using var c=Command(db,"SELECT json FROM packages WHERE model=$m OR id IN (SELECT package_id FROM model_history_links WHERE model=$m)",("$m",name));using var r=c.ExecuteReader();while(r.Read())bundle.History.Add(JsonSerializer.Deserialize<Package>(r.GetString(0))!);using(var ec=Command(db,"SELECT e.time,e.package_id,e.user,e.action,e.detail FROM events e JOIN packages p ON p.id=e.package_id WHERE p.model=$m OR p.id IN (SELECT package_id FROM model_history_links WHERE model=$m) ORDER BY e.id",("$m",name))){using var er=ec.ExecuteReader();while(er.Read())bundle.Events.Add(new TransferEvent(er.GetString(0),er.GetString(1),er.GetString(2),er.GetString(3),er.GetString(4)));}}
        // Validating before returning keeps a broken bundle from being written to disk.
        ValidateBundle(bundle);tx.Commit();return bundle;}
    public static ModelBundle ReadModelBundle(string path)
    {if(new FileInfo(path).Length>50L*1048576)throw new Exception("Import file exceeds 50 MB.");var b=JsonSerializer.Deserialize<ModelBundle>(File.ReadAllText(path))??throw new Exception("Empty model file.");ValidateBundle(b);return b;}
    public static void ValidateBundle(ModelBundle b)
    {if(b.Format!="ObvaTro.Model"||b.Version!=1)throw new Exception("Unsupported model export format/version.");if(b.Model==null||b.Rule==null||b.Label==null||b.Counters==null||b.History==null||b.Events==null||b.IssuedSerials==null)throw new Exception("Incomplete model file.");
        // The model must point at the bundled label and rule by name, so an import can rename all
        // three together.
        if(string.IsNullOrWhiteSpace(b.Model.Name)||b.Model.Quantity is<1 or>10000||string.IsNullOrWhiteSpace(b.Model.Contains)||b.Model.Template!=b.Label.Name||b.Model.SerialRule!=b.Rule.Name)throw new Exception("Invalid model settings or missing linked design/counter.");
        Validation.Local(b.Model,b.Model.Sample);LabelDesign.Validate(b.Label);
        // Applies the same rule checks as SaveSerialRule, and also requires Global or Model scope.
        var r=b.Rule;if(string.IsNullOrWhiteSpace(r.Name)||r.Scope is not("Global"or"Model")||r.Reset is not("Never"or"Daily"or"Weekly"or"Monthly"or"After count"or"Custom days")||r.Digits is<1 or>12||r.Start<0||r.ResetCount<1||r.CustomDays<1||r.MonthlyResetDay is<1 or>31||!Enum.IsDefined(r.WeeklyResetDay)||(r.Reset!="Never"&&!r.IncludePeriod))throw new Exception("Invalid serial/reset settings.");
        // The counter ceiling 999,999,999,999 is the largest value 12 digits can show. Each period
        // may appear only once.
        if(b.Counters.Any(c=>c==null||string.IsNullOrWhiteSpace(c.Period)||c.Value<0||c.Value>999999999999)||b.Counters.Select(c=>c.Period).Distinct().Count()!=b.Counters.Count||(b.Reset!=null&&(b.Reset.Generation<0||b.Reset.Generation>1000000000))||(b.Reset?.NextValue is<0 or>1000000000))throw new Exception("Invalid counter state.");
        if(!b.IncludesHistory&&(b.History.Count>0||b.Events.Count>0))throw new Exception("Unexpected history in settings-only export.");
        // Only finished packages with unique IDs may be imported as history.
        if(b.History.Any(p=>p==null||string.IsNullOrEmpty(p.Id)||p.Model==null||string.IsNullOrWhiteSpace(p.Model.Name)||p.Items==null||p.Status is not("Sent to printer"or"Preview completed"or"Cancelled"))||b.History.Select(p=>p.Id).Distinct().Count()!=b.History.Count)throw new Exception("Invalid or unfinished carton history.");
        // Every event must belong to a bundled package.
        var ids=b.History.Select(p=>p.Id).ToHashSet();if(b.Events.Any(e=>e==null||!ids.Contains(e.PackageId)))throw new Exception("History event has no matching carton.");if(b.IssuedSerials.Any(string.IsNullOrWhiteSpace))throw new Exception("Invalid issued serial record.");}
    /// <summary>
    /// Builds a comparison string of a package with its printer commands blanked, so two records
    /// that differ only in those commands match.
    /// </summary>
    static string HistoryIdentity(Package p){var c=LabelDesign.Copy(p);c.Command="";c.ReprintCommand="";return JsonSerializer.Serialize(c);}
    /// <summary>
    /// Returns the path of the backup taken before the import.
    /// </summary>
    public string ImportModel(ModelBundle original,string targetName,bool replace,bool keepCounter,bool history,string actor)
    {var b=LabelDesign.Copy(original);ValidateBundle(b);targetName=targetName.Trim();if(targetName.Length==0)throw new Exception("Enter the destination model name.");
        // Admin rights are checked before Backup, so a non-admin never creates a backup file. The
        // backup is made outside the transaction and stays on disk even if the import fails later.
        using(var probe=Open())RequireAdmin(probe,actor);var backup=Backup();using var db=Open();using var tx=db.BeginTransaction();RequireAdmin(db,actor);
        // Replace must be chosen exactly when the destination model exists.
        var existingJson=Scalar(db,"SELECT json FROM config WHERE kind='model' AND name=$n",("$n",targetName));if((existingJson.Length>0)!=replace)throw new Exception(replace?"Select an existing model to replace.":"Model name already exists; choose Replace or a new name.");var existing=existingJson.Length==0?null:JsonSerializer.Deserialize<ProductModel>(existingJson);
        if(existing!=null&&ActiveForRule(db,existing.SerialRule).Count>0)throw new Exception("Finish active cartons using the destination counter before importing.");if(keepCounter&&existing==null)throw new Exception("Keeping a counter requires an existing model.");
        // An eight-character random suffix makes the new label and rule names distinct from
        // existing ones.
        var id=Guid.NewGuid().ToString("N")[..8];b.Model.Name=targetName;b.Label.Name=targetName+" label "+id;b.Model.Template=b.Label.Name;
        // Keeping the counter reuses the destination's rule and its counter state; the bundled
        // counters are dropped.
        if(keepCounter){b.Model.SerialRule=existing!.SerialRule;b.Rule=Config<SerialRule>(db,"serial",existing.SerialRule);}
        else
        {
            // A global counter imported under a new name gets the name as an extra prefix, so its
            // serials differ from the source model's.
            if(!replace&&targetName!=original.Model.Name&&b.Rule.Scope=="Global")b.Rule.Prefix=targetName+"-"+b.Rule.Prefix;
            b.Rule.Name=targetName+" counter "+id;b.Model.SerialRule=b.Rule.Name;var scope=b.Rule.Scope=="Model"?targetName:"GLOBAL";
            // The counters are written under the new rule name, which has no existing rows, so
            // these plain inserts cannot conflict.
            foreach(var c in b.Counters)Execute(db,"INSERT INTO counters VALUES($r,$s,$p,$v)",("$r",b.Rule.Name),("$s",scope),("$p",c.Period),("$v",c.Value));
            // The wait list starts empty, so a queued reset applies to the next serial issued.
            if(b.Reset!=null)Execute(db,"INSERT INTO counter_resets(rule,scope,generation,next_value,wait_for) VALUES($r,$s,$g,$n,'[]')",("$r",b.Rule.Name),("$s",scope),("$g",b.Reset.Generation),("$n",b.Reset.NextValue));
        }
        if(history&&b.IncludesHistory)
        {foreach(var p in b.History){var current=Scalar(db,"SELECT json FROM packages WHERE id=$i",("$i",p.Id));if(current.Length>0){if(HistoryIdentity(JsonSerializer.Deserialize<Package>(current)!)!=HistoryIdentity(p))throw new Exception("Conflicting history for carton "+p.Serial);continue;}if(p.Serial.Length>0&&Scalar(db,"SELECT COUNT(*) FROM packages WHERE serial=$s",("$s",p.Serial))!="0")throw new Exception("Serial already belongs to another carton: "+p.Serial);foreach(var item in p.Items)if((p.Status!="Cancelled"||p.Serial.Length>0)&&Scalar(db,"SELECT COUNT(*) FROM items i JOIN packages p ON p.id=i.package_id WHERE i.barcode=$b AND (p.status<>'Cancelled' OR p.serial<>'')",("$b",item.Barcode))!="0")throw new Exception("Packing history barcode conflict: "+item.Barcode);p.Command="";p.ReprintCommand="";WritePackage(db,p);}}
        if(history&&b.IncludesHistory)
        {foreach(var p in b.History)Execute(db,"INSERT OR IGNORE INTO model_history_links(model,package_id) VALUES($m,$p)",("$m",targetName),("$p",p.Id));
            // An event is inserted only when no row has all five values equal, so importing the
            // same history twice does not duplicate events.
            foreach(var e in b.Events)Execute(db,"INSERT INTO events(time,package_id,user,action,detail) SELECT $t,$p,$u,$a,$d WHERE NOT EXISTS(SELECT 1 FROM events WHERE time=$t AND package_id=$p AND user=$u AND action=$a AND detail=$d)",("$t",e.Time),("$p",e.PackageId),("$u",e.User),("$a",e.Action),("$d",e.Detail));}
        // Every bundled issued serial and history serial is reserved, so FinalizePackage will not
        // issue them again.
        foreach(var serial in b.IssuedSerials.Concat(b.History.Where(p=>p.Serial.Length>0).Select(p=>p.Serial)).Distinct())Execute(db,"INSERT OR IGNORE INTO serial_reservations(serial) VALUES($s)",("$s",serial));
        // The check runs after the reservations are added, so it also catches serials issued in
        // the source database.
        var next=NextSerial(db,b.Rule,targetName,DateTime.Now).Serial;if(Scalar(db,"SELECT COUNT(*) FROM (SELECT serial FROM packages UNION SELECT serial FROM serial_reservations) WHERE serial=$s",("$s",next))!="0")throw new Exception("Imported counter would issue an existing serial ("+next+"). Keep the destination counter or correct/reset the source counter before exporting.");
        if(!keepCounter)
        {using var c=Command(db,"SELECT json FROM config WHERE kind='model' AND name<>$n",("$n",targetName));var models=new List<ProductModel>();using(var r=c.ExecuteReader())while(r.Read())models.Add(JsonSerializer.Deserialize<ProductModel>(r.GetString(0))!);foreach(var m in models){var rule=Config<SerialRule>(db,"serial",m.SerialRule);if(NextSerial(db,rule,m.Name,DateTime.Now).Serial==next)throw new Exception("The imported counter would overlap model "+m.Name+". Import with a different model name or keep the existing shared counter.");}}
        // Writes to db inside the open transaction, unlike Save, and adds no audit entry.
        void save<T>(string kind,string name,T value)=>Execute(db,"INSERT INTO config VALUES($k,$n,$j) ON CONFLICT(kind,name) DO UPDATE SET json=excluded.json",("$k",kind),("$n",name),("$j",JsonSerializer.Serialize(value,JsonOptions)));
        // When the counter is kept, the existing rule row is left as it is.
        save("template",b.Label.Name,b.Label);if(!keepCounter)save("serial",b.Rule.Name,b.Rule);save("model",targetName,b.Model);
        // Any exception before this Commit leaves the transaction uncommitted, so disposing it
        // rolls every import write back.
        Execute(db,"INSERT INTO audit(time,user,action,detail) VALUES($t,$u,'Import model',$d)",("$t",DateTime.Now.ToString("O")),("$u",actor),("$d",$"Source: {original.Model.Name}; destination: {targetName}; replace: {replace}; keep counter: {keepCounter}; history: {history&&b.IncludesHistory}; next serial: {next}; backup: {backup}"));tx.Commit();return backup;}
    /// <summary>
    /// The file name carries the time down to milliseconds. BackupDatabase copies the live database
    /// through the open connection, and the copy must pass SQLite's integrity check, which returns
    /// "ok" when sound, before its path is returned.
    /// </summary>
    public string Backup(){var folder=Path.Combine(Folder,"Backups");Directory.CreateDirectory(folder);var target=Path.Combine(folder,"printing-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+".db");using var source=Open();using var destination=new SqliteConnection("Data Source="+target);destination.Open();source.BackupDatabase(destination);if(Scalar(destination,"PRAGMA integrity_check")!="ok")throw new Exception("Backup verification failed.");return target;}
}
