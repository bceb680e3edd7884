using System;
using System.IO;
using System.Linq;
using Dalrotia.SoftwareUpdater.Core;

namespace Dalrotia.SoftwareUpdater.WebUI
{
    /// <summary>
    /// The UI's language and its embedded files (page, string tables, images).
    /// </summary>
    public static class Helper
    {
        public static string CalculateCurrentLanguage()
        {
            return ProductSettings.Instance.Setting.CultureInfoName;
        }

        /// <summary>
        /// The text of an embedded file; throws when there is none. flag is not read.
        /// </summary>
        public static string GetFileContentFromResource(string name, bool flag)
        {
            using (var reader = new StreamReader(GetResourceStream(name) ?? throw new FileNotFoundException("No embedded file", name)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// An embedded file named by its path below src ('\', '/' or '.' between the parts, any case;
        /// a '-' in a folder name stands for the '_' MSBuild makes of it); null when there is none.
        /// </summary>
        internal static Stream GetResourceStream(string path)
        {
            var parts = path.Split('\\', '/');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                parts[i] = parts[i].Replace('-', '_');
            }

            var name = "Dalrotia.SoftwareUpdater.WebUI." + string.Join(".", parts);
            var assembly = typeof(Helper).Assembly;
            var found = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return found == null ? null : assembly.GetManifestResourceStream(found);
        }
    }
}
