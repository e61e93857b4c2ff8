namespace WarioLauncher
{
    /// <summary>The launcher's two interface languages: every text is written as a Spanish/English pair and
    /// <see cref="T"/> picks one. Shared by both launchers.</summary>
    public static class Loc
    {
        /// <summary>English when true, Spanish when false; set from launcher.ini's <c>lang</c>.</summary>
        public static bool English = true;

        public static string T(string es, string en) { return English ? en : es; }
    }
}
