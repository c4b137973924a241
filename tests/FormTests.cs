using System.Reflection;
using System.Text.Json;

namespace PrintingPro.Tests;

/// <summary>
/// Drives the program's forms by their controls. Errors reach the user through Ui.Guard's message
/// box, which Click closes from a timer and whose text it returns.
/// </summary>
public class FormTests
{
    /// <summary>
    /// Each test gets its own store folder, so no saved state carries over between tests.
    /// </summary>
    static Store NewStore() => new(Path.Combine(Path.GetTempPath(), "PrintingPro-form-tests-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// Single throws on zero or several matches, so a missing or duplicated accessible name fails
    /// the test.
    /// </summary>
    static T Field<T>(Control root, string name) where T : Control => MainForm.Descendants(root).OfType<T>().Single(c => c.AccessibleName == name);
    static Button ButtonOf(Control root, string text) => MainForm.Descendants(root).OfType<Button>().Single(b => b.Text == text || b.AccessibleName == text);
    /// <summary>
    /// A message box blocks PerformClick until it is closed. The timer still ticks inside the box's
    /// modal loop, reads its private text by reflection and closes it. Returns null when no box
    /// appeared.
    /// </summary>
    static string? Click(Control root, string button)
    {
        string? text = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot because closing a box changes OpenForms while it is being
            // read.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            { text = (string?)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box); box.Close(); }
        };
        // DoEvents runs pending messages before the timer is stopped.
        timer.Start(); ButtonOf(root, button).PerformClick(); Application.DoEvents(); timer.Stop();
        return text;
    }
    static MainForm Open(Store store, string page)
    {
        // Starts signed in as an Admin, skipping the login form.
        var form = new MainForm(store, new User("admin", "Administrator", "Admin"));
        form.Show(); Click(form, page);
        return form;
    }

    [Fact]
    public void SignInYieldsTheUserAndRefusesAWrongPassword()
    {
        using var login = new LoginForm(NewStore());
        login.Show();
        // The sign-in form must not show the default credentials.
        Assert.DoesNotContain(MainForm.Descendants(login).OfType<Label>(), l => l.Text.Contains("admin / admin"));
        Field<TextBox>(login, "Login ID").Text = "admin";
        Field<TextBox>(login, "Password").Text = "wrong";
        Assert.Equal("Incorrect login or inactive account.", Click(login, "Sign in"));
        // A refused sign-in must leave User unset.
        Assert.Null(login.User);
        Field<TextBox>(login, "Password").Text = "admin";
        Click(login, "Sign in");
        Assert.Equal("Admin", login.User?.Role);
    }

    [Fact]
    public void ActivationRefusesAKeyThatDoesNotMatch()
    {
        var store = NewStore();
        using var activation = new ActivationForm(store, "0123456789ABCDEF01234567");
        activation.Show();
        Field<TextBox>(activation, "Activation key").Text = "not the key";
        Assert.Equal("The key does not match this hardware ID.", Click(activation, "Activate"));
        Assert.NotEqual(DialogResult.OK, activation.DialogResult);
        // A refused key must store nothing under activation/hardware.
        Assert.Null(store.Get<string>("activation", "hardware"));
    }

    [Fact]
    public void GeneralSettingsSaveAndRefuseAPrinterModeWithoutPrinter()
    {
        var store = NewStore();
        using var form = Open(store, "General settings");
        Field<TextBox>(form, "Station name").Text = "Line 7";
        Field<NumericUpDown>(form, "Darkness").Value = 12;
        Click(form, "Save settings");
        Assert.Equal(("Line 7", 12), (store.Settings.Station, store.Settings.Darkness));
        Field<ComboBox>(form, "Print mode").SelectedItem = "TSC Windows printer";
        // Clearing the selection leaves the printer mode without a printer.
        Field<ComboBox>(form, "Installed Windows printer").SelectedIndex = -1;
        Assert.Equal("Select a printer.", Click(form, "Save settings"));
        // The whole save is refused, so the mode kept from the first save stays.
        Assert.Equal("Preview only", store.Settings.PrintMode);
    }

    [Fact]
    public void ModelSettingsSaveANewModelAndRefuseDuplicatesAndMissingIdentifier()
    {
        var store = NewStore();
        using var form = Open(store, "Model settings");
        void Fill(string name, string identifier)
        {
            Field<TextBox>(form, "Unique model name").Text = name;
            Field<TextBox>(form, "Must contain string / model identifier").Text = identifier;
            Field<TextBox>(form, "Scan sample barcode").Text = identifier + "0001";
        }
        Fill("Model X", "MX");
        Click(form, "Save model");
        Assert.Equal("MX", store.Get<ProductModel>("model", "Model X")?.Contains);
        Assert.Contains(MainForm.Descendants(form).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>()), r => Equals(r.Cells["Model"].Value, "Model X"));
        // Clears the loaded model; saving the same name afterwards counts as a duplicate, not an
        // edit.
        Click(form, "NEW MODEL");
        Fill("Model X", "OTHER");
        Assert.Equal("Model name already exists. Load it to edit.", Click(form, "Save model"));
        Fill("Model Y", "");
        Assert.Equal("Model name and common identification string are required.", Click(form, "Save model"));
        // Neither refused save may change or create a stored model.
        Assert.Equal("MX", store.Get<ProductModel>("model", "Model X")?.Contains);
        Assert.Null(store.Get<ProductModel>("model", "Model Y"));
    }

    [Fact]
    public void LabelDesignerSavesTheTemplateAndRefusesATakenName()
    {
        var store = NewStore();
        using var form = Open(store, "Label designer");
        Click(form, "New");
        Field<TextBox>(form, "Template name").Text = "Standard package";
        Field<NumericUpDown>(form, "Height mm").Value = 70;
        // "Standard package" already exists in a fresh store, with a height of 60.
        Assert.StartsWith("That template name already exists.", Click(form, "Save template"));
        Field<TextBox>(form, "Template name").Text = "Carton 70";
        Click(form, "Save template");
        var saved = store.Get<LabelTemplate>("template", "Carton 70");
        Assert.Equal((70m, 4), (saved?.Height, saved?.Items.Count));
        Assert.Equal(60m, store.Get<LabelTemplate>("template", "Standard package")?.Height);
    }

    [Fact]
    public void SerialRuleSavesAndRefusesAnAutomaticResetWithoutPeriod()
    {
        var store = NewStore();
        using var form = Open(store, "Serial rules");
        Field<TextBox>(form, "Unique rule name").Text = "Weekly cartons";
        Field<ComboBox>(form, "Reset mode").SelectedItem = "Weekly";
        Field<TextBox>(form, "Prefix").Text = "WK";
        Click(form, "Save serial rule");
        Assert.Equal(("Weekly", "WK"), (store.Get<SerialRule>("serial", "Weekly cartons")?.Reset, store.Get<SerialRule>("serial", "Weekly cartons")?.Prefix));
        Click(form, "New");
        Field<TextBox>(form, "Unique rule name").Text = "No period";
        // An automatic (Weekly) reset with no period in the serial has to be refused.
        MainForm.Descendants(form).OfType<CheckBox>().Single(c => c.Text.StartsWith("Include period")).Checked = false;
        Assert.StartsWith("Include a period identifier", Click(form, "Save serial rule"));
        Assert.Null(store.Get<SerialRule>("serial", "No period"));
    }

    [Fact]
    public void UsersSaveANewUserAndRefuseNoPasswordAndSelfDemotion()
    {
        var store = NewStore();
        using var form = Open(store, "Users");
        void Fill(string login, string password, string role)
        {
            Field<TextBox>(form, "Login ID").Text = login;
            Field<TextBox>(form, "Name").Text = login + " name";
            Field<TextBox>(form, "Password (blank keeps existing password)").Text = password;
            Field<ComboBox>(form, "Role").SelectedItem = role;
        }
        Fill("packer", "secret", "Operator");
        Click(form, "Save user");
        Assert.Equal("Operator", store.Login("packer", "secret")?.Role);
        Fill("nopass", "", "Operator");
        Assert.Equal("A password is required for a new user.", Click(form, "Save user"));
        // "admin" is the signed-in user; a blank password keeps the existing one, so only the
        // demotion is at issue.
        Fill("admin", "", "Operator");
        Assert.Equal("You cannot disable or demote your own administrator account.", Click(form, "Save user"));
        Assert.Equal("Admin", store.Login("admin", "admin")?.Role);
    }

    /// <summary>
    /// a"b,c becomes "a""b,c": the field is wrapped in quotes and the inner quote is doubled.
    /// </summary>
    [Fact]
    public void PackageCsvQuotesFieldsAndDoublesQuotes() => Assert.Equal("\"a\"\"b,c\"", MainForm.Csv("a\"b,c"));

    [Fact]
    public void ModelFileOfAnotherFormatOrVersionIsRefused()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rbmodel");
        // Each bundle differs from the defaults in exactly one field, Format or Version.
        foreach (var bundle in new[] { new ModelBundle { Format = "Other" }, new ModelBundle { Version = 2 } })
        {
            File.WriteAllText(file, JsonSerializer.Serialize(bundle));
            Assert.Equal("Unsupported model export format/version.", Assert.ThrowsAny<Exception>(() => Store.ReadModelBundle(file)).Message);
        }
    }
}
