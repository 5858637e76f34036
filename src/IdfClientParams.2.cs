using System.Linq;
using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// Request parameters; Timeout is in seconds and may be omitted.
    /// </summary>
    public class IdfClientParams
    {
        public string[] Services { get; set; }
        public ProductInstance[] ProductInstances { get; set; }

        [OptionalParameter]
        public int Timeout { get; set; }

        /// <summary>
        /// Builds the cache key from sorted, filtered services plus product keys, so service order
        /// and the "compressor" service do not change the key.
        /// </summary>
        public string GetKey()
        {
            var services = FilterNonCachedServices();
            var products =
                ProductInstances.Select(x => x.BuildCacheKey()).ToArray();
            return string.Format("{0}{1}", string.Join("", services), string.Join("", products));
        }

        public string[] FilterNonCachedServices()
        {
            // An empty array is returned as is; a null Services throws.
            if (!Services.Any())
            {
                return Services;
            }

            return Services.Select(x => x.ToLower()).Where(x => !x.Equals("compressor")).OrderBy(x => x).ToArray();
        }
    }
}
