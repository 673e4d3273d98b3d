using System.IO;
using System.Xml;
using System.Xml.Linq;
using VellevanX.Core.Objects;

namespace VellevanX.Core.DataAccessServices
{
    /// <summary>The image server's register of images: a guid for each, with the urls of its three sizes.</summary>
    public static class DALVellevanImage
    {
        /// <summary>
        /// Registers a stored image (its path) as a kind of image and answers its guid. With sizedCopies, its
        /// lowres and thumbnail are the stored image's sized copies (xl_ and t_ before the file name).
        /// </summary>
        public static string RegisterNewImage(VellevanImageType type, string imageName, string serverUrl, bool sizedCopies)
        {
            string folder = serverUrl.Substring(0, serverUrl.LastIndexOf('/') + 1), file = Path.GetFileName(serverUrl);
            return (string)Sql.Scalar("INSERT INTO vellevanimages (imagetype, name, highresfile, lowresfile, thumbnailfile) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING imageguid", "@p0", type.ToString(), "@p1", imageName, "@p2", serverUrl,
                "@p3", sizedCopies ? folder + "xl_" + file : serverUrl, "@p4", sizedCopies ? folder + "t_" + file : serverUrl);
        }

        /// <summary>/BackgroundsNavigation/backgrounds/navElement with the image as a background (none for an unknown guid).</summary>
        public static XmlDocument GetImageInfo(string guid)
        {
            XElement navElement = new XElement("navElement");
            Sql.Each("SELECT imageguid, imagetype, name, highresfile, lowresfile, thumbnailfile FROM vellevanimages WHERE imageguid = @p0",
                r => navElement.Add(new XElement("background", new XAttribute("id", r.GetString(0)), new XAttribute("type", r.GetString(1)),
                    new XElement("name", r[2] as string), new XElement("highres", r.GetString(3)), new XElement("lowres", r.GetString(4)),
                    new XElement("thumbnail", r.GetString(5)))), "@p0", guid ?? "");
            XmlDocument info = new XmlDocument();
            info.LoadXml(new XElement("BackgroundsNavigation", new XElement("backgrounds", navElement)).ToString());
            return info;
        }
    }
}
