using System.Data.Linq;
using System.Data.SqlClient;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.DBContext
{
    /// <summary>LINQ to SQL access to the VellevanX database; each call of GetInstance is a new context.</summary>
    public partial class VellevanXDataContext : DataContext
    {
        public VellevanXDataContext(string connectionString)
            : base(new SqlConnection(connectionString))
        {
        }

        public static VellevanXDataContext GetInstance()
        {
            return new VellevanXDataContext(DALBaseDataAccessService.ConnectionString);
        }

        public Table<MDSLayout> MDSLayouts
        {
            get { return GetTable<MDSLayout>(); }
        }

        public Table<ProductSubType> ProductSubTypes
        {
            get { return GetTable<ProductSubType>(); }
        }
    }
}
