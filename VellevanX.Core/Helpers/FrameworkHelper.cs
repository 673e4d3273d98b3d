using System;
using System.ComponentModel;

namespace VellevanX.Core.Helpers
{
    public static class FrameworkHelper
    {
        /// <summary>The value parsed from text, or null when the text is empty or not a T.</summary>
        public static T? TryParse<T>(string text) where T : struct
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
