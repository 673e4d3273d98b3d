namespace VellevanX.Core
{
    /// <summary>The kinds of proof render a project's owner can ask for.</summary>
    public enum ProofType
    {
    }
}
