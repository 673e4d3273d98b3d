namespace VellevanX.Core.Objects
{
    /// <summary>A stored file of a user image.</summary>
    public partial class UserImage
    {
        public string FilePath { get; set; }
    }
}
