// PLACEHOLDER (issue 7)
namespace SydeRel
{
    public static class Loc
    {
        public static void Apply(string language) { }
        public static string Get(string key) { return key; }
        public static string Format(string key, params object[] args) { return string.Format(Get(key), args); }
    }
}
