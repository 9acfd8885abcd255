// Stand-in helper (not a replacement of any library type): turns the Windows paths that the
// program builds into local paths, as ../shared/DESIGN.md's Windows-paths rule says. Used by the
// trace and INI replacements.
using System.Text.RegularExpressions;

namespace Crestron.Net.Utils
{
    internal static class WinPath
    {
        /// <summary>
        /// Backslashes become slashes, repeated separators collapse and a leading drive letter is
        /// dropped: d:\settings\~debug.ini becomes /settings/~debug.ini.
        /// </summary>
        public static string ToLocal(string strPath)
        {
            string s = strPath.Replace('\\', '/');
            s = Regex.Replace(s, "^[A-Za-z]:", "");
            return Regex.Replace(s, "/{2,}", "/");
        }
    }
}
