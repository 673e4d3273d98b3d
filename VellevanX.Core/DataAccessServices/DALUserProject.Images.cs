namespace VellevanX.Core.DataAccessServices
{
    /// <summary>User projects: their images, thumbnails and ads.</summary>
    public partial class DALUserProject : DALBaseDataAccessService
    {
    }
}
