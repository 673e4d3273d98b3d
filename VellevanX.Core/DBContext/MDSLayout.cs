/*
 * Maps two tables for LINQ to SQL. MDS layouts each have a type, a client type, a one-character
 * status and their layout as XML; product subtypes each have a name and a ratio under a product
 * type.
 */
using System.Data.Linq.Mapping;
using System.Xml.Linq;

namespace VellevanX.Core.DBContext
{
    [Table(Name = "MDSLayouts")]
    public class MDSLayout
    {
        [Column(Name = "pk", IsPrimaryKey = true, IsDbGenerated = true)]
        public int pk;

        [Column(Name = "type")]
        public int type;

        [Column(Name = "clientTypeId")]
        public int clientTypeId;

        [Column(Name = "status")]
        public char status;

        /// <summary>
        /// UpdateCheck.Never leaves the XML column out of the optimistic concurrency check when
        /// rows are updated.
        /// </summary>
        [Column(Name = "layoutXml", UpdateCheck = UpdateCheck.Never)]
        public XElement layoutXml;
    }

    [Table(Name = "ProductSubTypes")]
    public class ProductSubType
    {
        [Column(Name = "productSubTypePK", IsPrimaryKey = true, IsDbGenerated = true)]
        public int productSubTypePK;

        [Column(Name = "productTypePK")]
        public int productTypePK;

        [Column(Name = "clientTypeID")]
        public int clientTypeID;

        [Column(Name = "name")]
        public string name;

        [Column(Name = "ratio")]
        public double ratio;
    }
}
