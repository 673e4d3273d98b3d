using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.Objects
{
    public partial class UserImage
    {
        /// <summary>Loads the stored file of the image with that client id held by the account with that email; false when there is none.</summary>
        public bool GetUserImageByEmailAddressAndClientID(string emailAddress, string clientID)
        {
            FilePath = (string)Sql.Scalar("SELECT i.filepath FROM images i JOIN accountimages h ON h.imagepk = i.pk " +
                "JOIN accounts a ON a.accountid = h.accountid::uuid WHERE lower(a.email) = lower(@p0) AND i.clientid = replace(@p1, '-', '') LIMIT 1",
                "@p0", emailAddress, "@p1", clientID);
            return FilePath != null;
        }
    }
}
