using System;
using System.IO;
using System.Web.Hosting;

namespace VellevanX.Core.Helpers
{
    public static class StringHelper
    {
        /// <summary>A file's text; a relative path is taken from the application's folder.</summary>
        public static string ReadAllText(string path)
        {
            return File.ReadAllText(Path.IsPathRooted(path) ? path
                : Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
