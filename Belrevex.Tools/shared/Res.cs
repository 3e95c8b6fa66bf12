/*
 * Resources embedded in the tool executables under their plain file names (logo.png). Bytes
 * returns null when the assembly holds no such resource; the callers then draw no logo.
 */
using System.IO;

namespace Belrevex.Tools
{
    public static class Res
    {
        public static byte[] Bytes(string name)
        {
            using (Stream s = typeof(Res).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }
    }
}
