namespace Peldevik.RfidProgrammer
{
    /// <summary>
    /// The program's text is written in French and has no translation table: T hands the text back
    /// and F formats it.
    /// </summary>
    static class UiText
    {
        public static string T(string text) => text;
        public static string F(string format, params object[] args) => string.Format(format, args);
    }
}
