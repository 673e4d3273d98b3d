using System.Data.Linq.Mapping;

namespace VellevanX.Core.DBContext
{
    /// <summary>An image the clients uploaded, by its client id.</summary>
    [Table(Name = "Images")]
    public class Image
    {
        [Column(Name = "pk", IsPrimaryKey = true, IsDbGenerated = true)]
        public long pk;

        [Column(Name = "clientID")]
        public string clientID;
    }
}
