/*
 * Builds the dark-themed controls the forms share. Every button click runs through Guard, so an
 * exception from its action becomes a warning box rather than escaping the event. Field puts a
 * muted label and an input in a two-column row tagged with the label text, sized to the host
 * panel. GroupTabs later moves such rows into tab pages and rebinds their width to the page.
 */
using System.Data;using System.Drawing;using System.Windows.Forms;
namespace PrintingPro;
public static class Ui{
 /// <summary>
 /// Static fields initialise in textual order, so Blue takes Navy's value once; assigning Navy
 /// later leaves Blue unchanged.
 /// </summary>
 public static Color Navy=Color.FromArgb(34,109,184), Blue=Navy, Background=Color.FromArgb(14,20,30), Ink=Color.FromArgb(232,238,246), Green=Color.FromArgb(26,166,102), Panel=Color.FromArgb(24,32,46), PanelAlt=Color.FromArgb(30,40,56), Border=Color.FromArgb(55,69,91), Muted=Color.FromArgb(162,176,196), Orange=Color.FromArgb(245,126,32), Red=Color.FromArgb(222,72,72), Rail=Color.FromArgb(9,19,34);
 /// <summary>
 /// Width is the larger of 110 and the measured text plus 24: text measuring 60 pixels gives 110,
 /// and 120 gives 144. The hover shade is computed once from the starting colour, so tabs
 /// recoloured later keep their original hover.
 /// </summary>
 public static Button Button(string text,Action action,Color? color=null){var b=new Button{Text=text,AutoSize=false,Width=Math.Max(110,TextRenderer.MeasureText(text,new Font("Segoe UI Semibold",9)).Width+24),MinimumSize=new Size(82,30),Height=30,FlatStyle=FlatStyle.Flat,BackColor=color??Blue,ForeColor=Color.White,Margin=new Padding(3),Padding=new Padding(4,0,4,0),Font=new Font("Segoe UI Semibold",9),Cursor=Cursors.Hand,UseVisualStyleBackColor=false};b.FlatAppearance.BorderSize=0;b.FlatAppearance.MouseOverBackColor=ControlPaint.Light(b.BackColor,.15f);b.Click+=(_,_)=>Guard(action);return b;}
 /// <summary>
 /// Every exception is caught and only its message is shown. Nothing rethrows, so state the action
 /// set before throwing stays set, as LoginForm's User does.
 /// </summary>
 public static void Guard(Action action){try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"Printing Pro",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
 /// <summary>
 /// Sizes above 12 get the semibold face, so 19 is bold and 10 is not. Mnemonics are off, so an
 /// ampersand shows literally.
 /// </summary>
 public static Label Label(string text,int size=10)=>new Label{Text=text,AutoSize=true,Font=new Font(size>12?"Segoe UI Semibold":"Segoe UI",size),ForeColor=Ink,Margin=new Padding(4,6,4,4),UseMnemonic=false};
 public static TextBox Text(string value="")=>new TextBox{Text=value,Width=320,Margin=new Padding(4),Font=new Font("Segoe UI",10),BackColor=Color.FromArgb(16,23,33),ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle};
 /// <summary>
 /// The first item is selected, then replaced by selected if the list holds it. Values A,B with
 /// selected B picks B, and an unknown value picks A. An empty list selects nothing. The owner-draw
 /// handler falls back to the box text for index -1.
 /// </summary>
 public static ComboBox Combo(IEnumerable<string> values,string selected=""){var c=new DarkComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320,Margin=new Padding(4),BackColor=PanelAlt,ForeColor=Ink,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10),DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=22};c.DrawItem+=(_,e)=>{using var brush=new SolidBrush((e.State&DrawItemState.Selected)==DrawItemState.Selected?Navy:PanelAlt);var text=e.Index<0?c.Text:Convert.ToString(c.Items[e.Index])??"";e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,text,c.Font,e.Bounds,Ink,TextFormatFlags.VerticalCenter);e.DrawFocusRectangle();};c.Items.AddRange(values.Cast<object>().ToArray());if(c.Items.Count>0)c.SelectedIndex=0;if(c.Items.Contains(selected))c.SelectedItem=selected;return c;}
 /// <summary>
 /// NumericUpDown throws on a Value outside its range, so the value is clamped first: Number(-5)
 /// starts at 0.
 /// </summary>
 public static NumericUpDown Number(decimal value,decimal min=0,decimal max=1000000)=>new NumericUpDown{Maximum=max,Minimum=min,Value=Math.Clamp(value,min,max),Width=150,Margin=new Padding(4),BackColor=Color.FromArgb(16,23,33),ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle};
 public static CheckBox Check(string text,bool value)=>new CheckBox{Text=text,Checked=value,AutoSize=true,ForeColor=Ink,Margin=new Padding(4,7,4,7),UseMnemonic=false};
 public static FlowLayoutPanel Stack()=>new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(14),BackColor=Panel};
 public static FlowLayoutPanel Row()=>new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Margin=new Padding(0,4,0,4),BackColor=Color.Transparent};
 // Fields share the current content width, improving horizontal layouts when maximized.
 public static void Field(FlowLayoutPanel p,string label,Control input){var row=new TableLayoutPanel();row.Height=46;row.Width=650;row.ColumnCount=2;row.RowCount=1;row.Margin=new Padding(0);row.Tag=label;row.RowStyles.Add(new RowStyle(SizeType.Percent,100));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));var title=Label(label);title.AutoSize=false;title.Dock=DockStyle.Fill;title.TextAlign=ContentAlignment.MiddleLeft;title.ForeColor=Muted;row.Controls.Add(title,0,0);input.Anchor=AnchorStyles.Left;input.AccessibleName=label;row.Controls.Add(input,1,0);void update(object? _,EventArgs _2)=>row.Width=Math.Max(300,p.ClientSize.Width-p.Padding.Horizontal-22);p.Controls.Add(row);p.SizeChanged+=update;update(null,EventArgs.Empty);}
 /// <summary>
 /// Single full-row selection and fill-width columns; users cannot edit, add or delete rows.
 /// </summary>
 public static DataGridView Grid()=>new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Panel,BorderStyle=BorderStyle.None,GridColor=Border,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,ColumnHeadersHeight=36,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle={BackColor=Color.FromArgb(18,43,70),ForeColor=Ink,SelectionBackColor=Navy,Font=new Font("Segoe UI Semibold",9)},RowTemplate={Height=34},DefaultCellStyle={Font=new Font("Segoe UI",10),BackColor=Panel,ForeColor=Ink,SelectionBackColor=Color.FromArgb(38,82,124),SelectionForeColor=Color.White,Padding=new Padding(5,0,5,0)},AlternatingRowsDefaultCellStyle={BackColor=PanelAlt}};
 /// <summary>
 /// A missing asset leaves an empty box. Image.FromFile keeps the file locked while the image
 /// lives, so the code copies it into a new Bitmap and disposes the loaded image.
 /// </summary>
 public static PictureBox Logo(int size=42){var p=new PictureBox{Width=size,Height=size,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Transparent};var path=Path.Combine(AppContext.BaseDirectory,"Assets","RBmark.png");if(File.Exists(path)){using var image=Image.FromFile(path);p.Image=new Bitmap(image);}return p;}
 public static void FormStyle(Form form){form.BackColor=Background;form.ForeColor=Ink;form.Font=new Font("Segoe UI",10);var icon=Path.Combine(AppContext.BaseDirectory,"Assets","RBTestSuite.ico");if(File.Exists(icon))form.Icon=new Icon(icon);}
 // Keep all inputs intact, adding page buttons for distinct setup groups without rewriting existing screens.
 public static void GroupTabs(FlowLayoutPanel source,params string[] headings){var parent=source.Parent;var dock=source.Dock;var controls=source.Controls.Cast<Control>().ToList();source.Controls.Clear();var outer=new TableLayoutPanel{Dock=dock,ColumnCount=1,RowCount=3,BackColor=Background};outer.RowStyles.Add(new RowStyle(SizeType.Absolute,44));outer.RowStyles.Add(new RowStyle(SizeType.Percent,100));outer.RowStyles.Add(new RowStyle(SizeType.Absolute,46));if(parent is TableLayoutPanel replacedTable){var replacedPosition=replacedTable.GetPositionFromControl(source);parent.Controls.Remove(source);replacedTable.Controls.Add(outer,replacedPosition.Column,replacedPosition.Row);}else{parent!.Controls.Remove(source);parent.Controls.Add(outer);}var nav=Row();nav.Dock=DockStyle.Fill;var body=new Panel{Dock=DockStyle.Fill};var actions=Row();actions.Dock=DockStyle.Fill;outer.Controls.Add(nav,0,0);outer.Controls.Add(body,0,1);outer.Controls.Add(actions,0,2);var pages=new List<(Button Tab,FlowLayoutPanel Page)>();FlowLayoutPanel? current=null;void add(string name){var page=Stack();page.Visible=false;body.Controls.Add(page);var title=name switch{"Previous-stage interlocking"=>"Interlocking","Package label & serial"=>"Package label","Selected model"=>"Model","Workstation & scanner"=>"General / Scanner","TSC TTP-244 Pro • 203 DPI"=>"Printer",_=>name};var button=Button(title,()=>{foreach(var item in pages){item.Tab.BackColor=ReferenceEquals(item.Page,page)?Navy:PanelAlt;item.Page.Visible=ReferenceEquals(item.Page,page);}page.BringToFront();},PanelAlt);button.Width=Math.Max(80,TextRenderer.MeasureText(title,button.Font).Width+22);pages.Add((button,page));nav.Controls.Add(button);current=page;}
 // Controls are taken in their original order. Buttons whose text starts with "Save " (any case)
 // go to the bottom row. A label matching a heading exactly starts a page and is dropped itself.
 // Anything before the first heading lands on a "General" page. Rows recognised by their string
 // Tag get Field's width formula against their page. The page is copied to owner because current
 // keeps changing. A client width of 900 minus padding 28 and 22 gives 850, and widths up to 350
 // clamp to 300. Finally the first page is shown and its tab marked.
 foreach(var control in controls){if(control is Button button&&button.Text.StartsWith("Save ",StringComparison.OrdinalIgnoreCase)){actions.Controls.Add(control);continue;}if(control is Label label&&headings.Contains(label.Text)){add(label.Text);continue;}if(current==null)add("General");current!.Controls.Add(control);if(control is TableLayoutPanel row&&row.Tag is string){var owner=current;void update(object? _,EventArgs __)=>row.Width=Math.Max(300,owner.ClientSize.Width-owner.Padding.Horizontal-22);owner.SizeChanged+=update;update(null,EventArgs.Empty);}}if(pages.Count>0){pages[0].Page.Visible=true;pages[0].Tab.BackColor=Navy;}}
 /// <summary>
 /// Opens a modal viewer with read-only monospaced text that does not wrap, so long lines scroll
 /// sideways. The form is disposed when the dialog closes.
 /// </summary>
 public static void ShowText(string title,string text){using var form=new Form{Text=title,Width=950,Height=700,StartPosition=FormStartPosition.CenterParent};FormStyle(form);form.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Text=text,Font=new Font("Consolas",10),BackColor=Panel,ForeColor=Ink});form.ShowDialog();}
}
public sealed class DarkComboBox:ComboBox{
 // Native ComboBox painting uses the system list colour. This replaces it with an exact dark field.
 protected override void WndProc(ref Message m){
  // Native handling runs first so the fill and text below land on top of it. Every other message
  // keeps native behaviour only.
  base.WndProc(ref m);
  if(m.Msg!=0x0f&&m.Msg!=0x0318)return;
  // For 0x0318 with a non-zero WParam, the code draws into the device context WParam carries;
  // otherwise it draws on the control's window.
  using var graphics=m.Msg==0x0318&&m.WParam!=IntPtr.Zero?Graphics.FromHdc(m.WParam):Graphics.FromHwnd(Handle);
  // Leaves a 1-pixel edge and the rightmost 19 pixels as natively painted, so width 320 fills 300
  // pixels. Math.Max keeps narrow boxes valid.
  var rect=new Rectangle(1,1,Math.Max(1,Width-20),Height-2);
  using(var back=new SolidBrush(Ui.PanelAlt))graphics.FillRectangle(back,rect);
  // Width 320 gives a 292-pixel text area from x 6, cut with an ellipsis. Disabled boxes use the
  // muted colour.
  TextRenderer.DrawText(graphics,Text,Font,new Rectangle(6,1,Math.Max(1,Width-28),Height-2),Enabled?Ui.Ink:Ui.Muted,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
 }
}
