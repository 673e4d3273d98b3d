using VellevanX.Core;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System;
using System.IO;
using System.Xml.Linq;

namespace Server.Services.Themes
{
    public partial class SortThemes : System.Web.UI.Page
    {
        #region Event Handlers
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Request.HttpMethod != "POST")
                return;

            long catID = 0;

            long.TryParse(Request["catid"], out catID);
            string themes = Request["themes"];
            string tokenstring = Request["token"];

            XElement rootElement = new XElement("ServiceResult");

            try
            {
                if (string.IsNullOrEmpty(themes))
                    throw new ArgumentException("A required argument is missing.", "themes");

                AccountToken token = Account.GetDecryptedToken(tokenstring);
                if (token == null || token.token.accountID == null)
                    throw new InvalidDataException("The submitted account token is invalid.");

                // Verify if the client has the rights to do this.
                SpecialOpsFlags flags = (SpecialOpsFlags)token.token.specialOps;
                if (!flags.HasFlag(SpecialOpsFlags.UploadTheme))
                    throw new UnauthorizedAccessException("The client account does not have access to this service.");


                string[] themesArray = themes.Split(',');
                DALThemes dalThemes = new DALThemes();

                for (short i = 0; i < themesArray.Length; i++)
                {
                    dalThemes.UpdateThemeThemeCategory(themesArray[i], catID, Convert.ToInt16(i + 1));
                }

                rootElement.Add(new XElement("Result", "0"));
            }
            catch (Exception ex)
            {
                rootElement.Add(new XElement("Message", ex.Message));
            }
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.Write(rootElement.ToString());
            Response.End();
        }
        #endregion
    }
}
