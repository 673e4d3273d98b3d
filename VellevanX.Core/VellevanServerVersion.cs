/*
 * A const, so assemblies compiled against it keep their own copy of the value.
 */
namespace VellevanX.Core
{
    public static class VellevanServerVersion
    {
        public const string Version = "0.1.0";
    }
}
