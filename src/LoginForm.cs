/*
 * Collects a login ID and password and asks the store for a matching user. Once one is found, it
 * is exposed through User and the form returns OK.
 */
using System.Drawing;using System.Windows.Forms;
namespace PrintingPro;
public sealed class LoginForm:Form{
 public User? User{get;private set;}
 /// <summary>
 /// Only the login ID is trimmed; the password goes to the store as typed. A null result throws,
 /// which Guard turns into a warning and leaves the form open. Pressing Enter signs in through
 /// AcceptButton.
 /// </summary>
 public LoginForm(Store store){Text="BrineDor • Sign in";Size=new Size(610,430);MinimumSize=Size;StartPosition=FormStartPosition.CenterScreen;Ui.FormStyle(this);var p=Ui.Stack();p.Padding=new Padding(24);Controls.Add(p);var title=Ui.Row();title.Controls.Add(Ui.Logo(44));title.Controls.Add(Ui.Label("RB PRINTING PRO",20));p.Controls.Add(title);var subtitle=Ui.Label("OBVATRO SOFTECH PVT LTD",9);subtitle.ForeColor=Ui.Orange;p.Controls.Add(subtitle);var login=Ui.Text();var password=Ui.Text();password.UseSystemPasswordChar=true;Ui.Field(p,"Login ID",login);Ui.Field(p,"Password",password);var sign=Ui.Button("Sign in",()=>{User=store.Login(login.Text.Trim(),password.Text);if(User==null)throw new Exception("Incorrect login or inactive account.");DialogResult=DialogResult.OK;},Ui.Green);p.Controls.Add(sign);AcceptButton=sign;p.Controls.Add(Ui.Label("Version 0.1 • Review build",10));}
}
