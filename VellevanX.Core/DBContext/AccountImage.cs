/*
 * Maps the AccountImages table, which links an account id to an image key. It also gives the data
 * context LINQ to SQL tables for images and account images.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace VellevanX.Core.DBContext
{
    /// <summary>An account's hold on an image.</summary>
    [Table(Name = "AccountImages")]
    public class AccountImage
    {
        /// <summary>
        /// The database assigns pk on insert, so new rows leave it unset.
        /// </summary>
        [Column(Name = "pk", IsPrimaryKey = true, IsDbGenerated = true)]
        public int pk;

        [Column(Name = "accountID")]
        public string accountID;

        [Column(Name = "imagePK")]
        public long imagePK;
    }

    public partial class VellevanXDataContext
    {
        public Table<Image> Images
        {
            get { return GetTable<Image>(); }
        }

        public Table<AccountImage> AccountImages
        {
            get { return GetTable<AccountImage>(); }
        }
    }
}
