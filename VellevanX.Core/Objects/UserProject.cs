using System;

namespace VellevanX.Core.Objects
{
    /// <summary>A user project's record: its ids, product, project XML version, how many versions it has.</summary>
    public partial class UserProject
    {
        public long UserProjectPK { get; set; }
        public Guid ClientID { get; set; }
        public Guid UserID { get; set; }
        public string Name { get; set; }
        public int ProductType { get; set; }
        public int ProductSubTypePK { get; set; }
        public int ProjectXMLVersion { get; set; }
        public long Versions { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}
