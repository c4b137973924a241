/*
 * Turns a package's label template into a raw printer command script and sends that script to a
 * Windows printer through the spooler. Build writes a header from the template size and print
 * settings, then one command per included item; each item's text is filled in by Expand from
 * package data and then checked by Safe. Send opens the printer, starts a RAW document and page,
 * writes the script as ASCII bytes and finishes through CompleteJob. If a failure happens after
 * the document starts, the job is aborted, and an opened handle is closed on every exit.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace PrintingPro;

public static class Printer
{
    public static string Expand(string value, Package p)
    {
        // The completion time wins over the start time, so a finished package prints when it was
        // completed.
        DateTime time = p.Completed ?? p.Started;
        var map = new Dictionary<string,string>{
            ["MODEL"]=p.Model.Name,["SERIAL"]=p.Serial,["QUANTITY"]=p.Items.Count.ToString(),
            ["DATE"]=time.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
            ["TIME"]=time.ToString("HH:mm:ss",CultureInfo.InvariantCulture),["OPERATOR"]=p.Operator,["STATION"]=p.Station,
            ["BARCODES"]=string.Join(" ",p.Items.Select(x=>x.Barcode))
        };
        map["DATE_DDMMYY"]=time.ToString("dd-MM-yy",CultureInfo.InvariantCulture);
        // Numbering starts at 1, so three items give {BARCODE1} to {BARCODE3}; a template asking
        // for {BARCODE4} is left unreplaced and rejected below.
        for (int i=0;i<p.Items.Count;i++) map["BARCODE"+(i+1)]=p.Items[i].Barcode;
        // Matching ignores case, so {date} and {DATE} both resolve.
        foreach (var kv in map) value=value.Replace("{"+kv.Key+"}",kv.Value,StringComparison.OrdinalIgnoreCase);
        // Ensure every placeholder was recognized; unknown fields must not silently disappear.
        if (value.Contains('{') || value.Contains('}')) throw new Exception("Unknown or unavailable label field: "+value);
        return value;
    }

    /// <summary>
    /// Values are placed inside double-quoted command arguments, so quotes, control characters and
    /// anything outside 32 to 126 are refused. Only QR content may carry CR or LF, for multi-line
    /// codes.
    /// </summary>
    private static string Safe(string value,bool qr=false)
    {
        if (value.Any(c=>(c<32 && (!qr || (c!='\r' && c!='\n'))) || c>126 || c=='"') ) throw new Exception("TSC label values must use printable ASCII and cannot contain double quotes.");
        return value;
    }

    public static string Build(Package p, AppSettings s, bool reprint=false)
    {
        var label=p.LabelSnapshot ?? throw new Exception("Label template missing.");
        // Invariant keeps a dot as the decimal separator whatever the machine culture is, so 50.5
        // never becomes 50,5.
        StringBuilder b=new($"SIZE {Invariant(label.Width)} mm,{Invariant(label.Height)} mm\r\nGAP {Invariant(label.Gap)} mm,0 mm\r\nSPEED {s.Speed}\r\nDENSITY {s.Darkness}\r\nDIRECTION 1\r\nCLS\r\n");
        // Reprint-only items are included for a real reprint or when the package asks for a
        // reprint preview.
        foreach(var item in label.Items.Where(x=>x.Visible && (!x.OnlyOnReprint || reprint || p.PreviewReprint)))
        {
            string text=Safe(Expand(item.Value,p),item.Type=="QR");
            // Converts millimetres at 8 dots per millimetre. For example, X 12.5 plus offset 0.3
            // gives 12.8 × 8 = 102.4, which rounds to 102.
            int Dots(decimal d)=>(int)Math.Round(d*8m);
            int x=Dots(item.X+s.OffsetX), y=Dots(item.Y+s.OffsetY), h=Dots(item.Height), w=Dots(item.Width);
            // Offsets may be negative, so the shifted origin is checked; width and height are not.
            if(x<0||y<0)throw new Exception("Print calibration moves an object before the label origin. Adjust the offset or object position.");
            // Any type not listed prints as TEXT. Box treats width and height as the far corner,
            // QR size is kept between 2 and 10, and a line is at least 1 dot thick.
            b.AppendLine(item.Type switch{
                "Barcode"=>$"BARCODE {x},{y},\"128\",{h},0,{item.Rotation},2,2,\"{text}\"",
                "QR"=>$"QRCODE {x},{y},L,{Math.Clamp(item.Size,2,10)},A,{item.Rotation},\"{text}\"",
                "Box"=>$"BOX {x},{y},{x+w},{y+h},2",
                "Line"=>$"BAR {x},{y},{w},{Math.Max(1,h)}",
                _=>$"TEXT {x},{y},\"3\",{item.Rotation},{item.Size},{item.Size},\"{text}\""
            });
        }
        b.Append("PRINT 1,1\r\n"); return b.ToString();
    }

    /// <summary>
    /// Sequential wide-string layout matching the level-1 document info that StartDocPrinter
    /// receives; the unset Output stays null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct Doc { [MarshalAs(UnmanagedType.LPWStr)]public string Name; [MarshalAs(UnmanagedType.LPWStr)]public string Output; [MarshalAs(UnmanagedType.LPWStr)]public string Type;}
    [DllImport("winspool.drv",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool OpenPrinter(string name,out IntPtr handle,IntPtr defaults);
    [DllImport("winspool.drv",EntryPoint="StartDocPrinterW",SetLastError=true)] private static extern int StartDocPrinter(IntPtr handle,int level,ref Doc doc);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool WritePrinter(IntPtr handle,byte[] data,int count,out int written);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv",SetLastError=true)] private static extern bool EndDocPrinter(IntPtr handle);
    /// <summary>
    /// These two leave out SetLastError because their results are never checked.
    /// </summary>
    [DllImport("winspool.drv")] private static extern bool AbortPrinter(IntPtr handle);
    [DllImport("winspool.drv")] private static extern bool ClosePrinter(IntPtr handle);

    public static void Send(string printer,string command)
    {
        if(string.IsNullOrWhiteSpace(printer)) throw new Exception("Select a Windows printer in General Settings.");
        // The parameterless Win32Exception picks up the error that SetLastError saved from the
        // failed call.
        if(!OpenPrinter(printer,out var h,IntPtr.Zero)) throw new Win32Exception();
        // Marks that a job is open, so finally knows whether it must abort it.
        bool started=false;
        try{
            Doc doc=new(){Name="ObvaTro Package Label",Type="RAW"};
            if(StartDocPrinter(h,1,ref doc)==0) throw new Win32Exception();
            started=true;
            if(!StartPagePrinter(h)) throw new Win32Exception();
            byte[] data=Encoding.ASCII.GetBytes(command);
            // A short write also counts as failure; bytes may already have reached the printer,
            // hence the uncertain outcome.
            if(!WritePrinter(h,data,data.Length,out int written) || written!=data.Length) throw new Exception("Print transmission failed; label outcome may be uncertain.");
            CompleteJob(() => EndPagePrinter(h), () => EndDocPrinter(h));
            // Cleared only after both end calls succeed, so finally just closes the handle.
            started=false;
        } finally { if(started) AbortPrinter(h); ClosePrinter(h); }
    }

    internal static void CompleteJob(Func<bool> endPage,Func<bool> endDocument)
    {
        // The page must end before the document. If this fails, EndDocPrinter is never tried and
        // Send aborts the job.
        if(!endPage()) throw new Win32Exception(Marshal.GetLastWin32Error(),"Printer page completion failed; label outcome may be uncertain.");
        if(!endDocument()) throw new Win32Exception(Marshal.GetLastWin32Error(),"Printer job completion failed; label outcome may be uncertain.");
    }
    internal static string Invariant(decimal d) => d.ToString(CultureInfo.InvariantCulture);
}
