using System;

namespace VellevanX.Core.Utility
{
    /// <summary>Where a request came from: a page of this machine or another site.</summary>
    public enum AccountSource
    {
        Local,
        Web
    }

    public class AccountSourceHelper
    {
        public AccountSource GetAccountSource(Uri referrer)
        {
            return referrer.IsLoopback ? AccountSource.Local : AccountSource.Web;
        }
    }
}
