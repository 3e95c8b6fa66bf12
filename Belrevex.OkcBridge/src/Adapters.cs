/*
 * Keeps one shared list of device adapters, finds an adapter by its Id, and builds the library
 * folder path for a vendor under Bridge.Dir.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belrevex.OkcBridge
{
    public static class Adapters
    {
        public static readonly List<IOkcAdapter> All = new List<IOkcAdapter>()
        {
            new TokenAdapter(), new HuginAdapter(), new InposAdapter(),
            new PaygoAdapter(),
            new SimAdapter(), new VendorAdapter("diger", "Diğer ÖKC", "üreticiden")
        };

        /// <summary>
        /// Returns the first adapter whose Id matches exactly, or null when none does.
        /// </summary>
        public static IOkcAdapter Get(string id)
        {
            return All.FirstOrDefault(a => a.Id == id);
        }

        public static string VendorDir(string id)
        {
            return Path.Combine(Bridge.Dir, "uretici", id);
        }
    }
}
