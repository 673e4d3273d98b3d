using System;
using VellevanX.Core.Objects;

namespace VellevanX.Core.DataAccessServices
{
    public partial class DALUserImage : DALBaseDataAccessService
    {
        /// <summary>An image of a shared project: the share's owner's image of that client id; ProjectNotFound for no share.</summary>
        public UserImage GetUserProjectSharedImage(long userProjectSharedPK, Guid clientID, ref ReturnCodes rc)
        {
            UserProjectShared share = new DALUserProject().GetUserProjectShared(userProjectSharedPK, out rc);
            if (share == null)
            {
                return null;
            }
            AccountToken owner = new AccountToken();
            owner.token.accountID = share.UserID.ToString("N");
            return GetImage(owner, clientID, out rc);
        }
    }
}
