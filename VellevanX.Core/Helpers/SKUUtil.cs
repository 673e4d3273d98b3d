using System;

namespace VellevanX.Core.Helpers
{
    public static class SKUUtil
    {
        /// <summary>Yearbook SKUs begin with "YB".</summary>
        public static bool IsYearbook(string sku)
        {
            return sku != null && sku.StartsWith("YB", StringComparison.OrdinalIgnoreCase);
        }
    }
}
