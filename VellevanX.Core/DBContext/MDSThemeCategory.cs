/*
 * Maps the MDSThemeCategories table, a tree of categories linked by parent key, and exposes it as
 * a LINQ to SQL table on the data context.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace VellevanX.Core.DBContext
{
    /// <summary>A category of MDS themes; top categories have no parent.</summary>
    [Table(Name = "MDSThemeCategories")]
    public class MDSThemeCategory
    {
        /// <summary>
        /// A long database-generated key, which child rows hold in parentCategory.
        /// </summary>
        [Column(Name = "pk", IsPrimaryKey = true, IsDbGenerated = true)]
        public long pk;

        [Column(Name = "parentCategory")]
        public long? parentCategory;
    }

    public partial class VellevanXDataContext
    {
        public Table<MDSThemeCategory> MDSThemeCategories
        {
            get { return GetTable<MDSThemeCategory>(); }
        }
    }
}
