// Stand-in for the module's hidden string table. It decodes nothing: every offset gives an
// opaque placeholder ("hs" + offset + "x"), the same under all three names, non-empty, made of
// letters and digits, different per offset and no substring of another.
namespace ResourceStrings
{
    public static class StringTable
    {
        public static string GetString(int offset) => "hs" + offset + "x";
        public static string RcnvSLdFvT(int offset) => GetString(offset);
        public static string Lookup(int offset) => GetString(offset);
    }
}
