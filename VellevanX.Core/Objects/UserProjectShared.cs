using System;

namespace VellevanX.Core.Objects
{
    /// <summary>A share of a user project: a copy of its XML that its owner shared.</summary>
    public class UserProjectShared
    {
        public Guid ClientID { get; set; }
        public Guid UserID { get; set; }
    }
}
