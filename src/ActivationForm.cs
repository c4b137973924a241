/*
 * Lets a user copy this workstation's hardware ID and enter a key for it; a matching key is saved
 * through the store and the form returns OK.
 */
using System.Drawing;using System.Windows.Forms;
namespace PrintingPro;
public sealed class ActivationForm:Form{
 /// <summary>
 /// The entered key, trimmed, must equal Activation.Key(hw) exactly. A mismatch throws, which Guard
 /// shows as a warning while the form stays open.
 /// </summary>
 public ActivationForm(Store store,string hw){Text="BrineDor • Activation";Size=new Size(660,420);MinimumSize=Size;StartPosition=FormStartPosition.CenterScreen;Ui.FormStyle(this);var p=Ui.Stack();Controls.Add(p);p.Controls.Add(Ui.Label("Activate this workstation",19));p.Controls.Add(Ui.Label("Copy the hardware ID and enter its activation key.",10));var hardware=Ui.Text(hw);hardware.ReadOnly=true;Ui.Field(p,"Hardware ID",hardware);p.Controls.Add(Ui.Button("Copy hardware ID",()=>Clipboard.SetText(hw)));var key=Ui.Text();Ui.Field(p,"Activation key",key);p.Controls.Add(Ui.Button("Activate",()=>{if(key.Text.Trim()!=Activation.Key(hw))throw new Exception("The key does not match this hardware ID.");store.Save("activation","hardware",hw,"activation");DialogResult=DialogResult.OK;},Ui.Green));}
}
