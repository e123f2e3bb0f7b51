namespace StringTable
{
    /// <summary>
    /// The program's hidden strings. Their text is not part of this source, so each id reads as
    /// its key, "#" + id.
    /// </summary>
    public static class LocalizedStrings
    {
        public static string GetString(int id)
        {
            return "#" + id;
        }

        public static string Get(int id)
        {
            return GetString(id);
        }

        public static string fmoSDZhA2i(int id)
        {
            return GetString(id);
        }
    }
}
