namespace VellevanX.Core
{
    /// <summary>The kinds of proof render a project's owner can ask for.</summary>
    public enum ProofType
    {
    }
}

namespace VellevanX.Core.Helpers
{
    /// <summary>The answer of reCAPTCHA's siteverify.</summary>
    public class CaptchaResponse
    {
        public bool Success { get; set; }
    }
}
