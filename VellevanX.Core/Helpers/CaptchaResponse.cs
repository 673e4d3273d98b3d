namespace VellevanX.Core.Helpers
{
    /// <summary>The answer of reCAPTCHA's siteverify.</summary>
    public class CaptchaResponse
    {
        public bool Success { get; set; }
    }
}
