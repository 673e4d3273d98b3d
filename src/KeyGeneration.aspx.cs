/*
 * Web form that turns a module name and a module set typed by the user into a symmetric key and
 * shows a configuration line that holds it. Submit_ServerClick calls generateKeys, which passes
 * both text boxes to the encryption module's keyInitialization and writes the resulting key into
 * the scrambledKeys text box.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using VellevanX.Core.Utility;



public class KeyGeneration : System.Web.UI.Page
{
    protected System.Web.UI.WebControls.TextBox scrambledKeys;
    protected System.Web.UI.WebControls.TextBox ModuleNameValue;
    protected System.Web.UI.WebControls.TextBox ModuleSetValue;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;
    protected System.Web.UI.WebControls.Label Label1;
    protected System.Web.UI.WebControls.Label ModuleName;
    protected System.Web.UI.WebControls.Label ModuleSet;
    protected System.Web.UI.HtmlControls.HtmlInputSubmit Submit;


    protected void Page_Load(object sender, EventArgs e)
    {

    }

    override protected void OnInit(EventArgs e)
    {

        //
        // CODEGEN: This call is required by the ASP.NET Web Form Designer.
        //
        InitializeComponent();
        // InitializeComponent sets the page ID first, so it is in place before base.OnInit raises
        // the Init event.
        base.OnInit(e);
    }
        

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.ID = "KeyInitializationForm";

    }


    protected void generateKeys()
    {
        string symmKey = "";

        // keyInitialization hands the generated key back through the out parameter symmKey.
        VellevanX.Core.VellevanEncryptionModule.keyInitialization(ModuleNameValue.Text, ModuleSetValue.Text, out symmKey);

        // The key name joins module name and module set with an underscore; for example, name A
        // and set B give key "A_B".
        scrambledKeys.Text = "Add the following key to the Pilot.xml: <add key=\"" + ModuleNameValue.Text + "_" + ModuleSetValue.Text + "\" value=\"" + symmKey + "\" />";

    }

    protected void ModuleNameValue_TextChanged(object sender, EventArgs e)
    {

    }

    protected void Submit_ServerClick(object sender, System.EventArgs e)
    {
        generateKeys();
    }
}
