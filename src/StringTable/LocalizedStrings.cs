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
    }
}
