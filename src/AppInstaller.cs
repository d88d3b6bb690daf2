using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ArcInstaller.AppInstaller
{
    /// <summary>
    /// An .appinstaller manifest: the main package and the packages it depends on.
    /// </summary>
    internal class AppInstaller
    {
        internal Package MainPackage { get; set; }

        internal List<Package> Dependencies { get; set; } = [];
    }

    internal class Package
    {
        internal string Name { get; set; }
        internal string Publisher { get; set; }
        internal string Version { get; set; }
        internal Uri Uri { get; set; }

        internal string PackageFamilyName() => $"{Name}_{PublisherId(Publisher)}";

        /// <summary>
        /// Windows' publisher id: the first 8 bytes of the SHA-256 of the UTF-16 publisher, read as
        /// 65 bits (a zero bit appended) in 13 characters of Crockford's base32.
        /// </summary>
        internal static string PublisherId(string publisher)
        {
            const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
            var hash = SHA256.HashData(Encoding.Unicode.GetBytes(publisher));
            var bits = string.Concat(hash.Take(8).Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))) + "0";
            return string.Concat(Enumerable.Range(0, 13).Select(i => alphabet[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]));
        }
    }

    internal static class Downloader
    {
        private static readonly HttpClient Client = new();

        /// <summary>
        /// Fetches the manifest and reads its MainPackage (or MainBundle) and Dependencies, whatever
        /// the schema version of its namespace.
        /// </summary>
        internal static async Task<AppInstaller> DownloadAndDeserialize(string url)
        {
            var xml = await Client.GetStringAsync(url);
            var root = XDocument.Parse(xml).Root;

            static Package ToPackage(XElement element) => new()
            {
                Name = (string)element.Attribute("Name"),
                Publisher = (string)element.Attribute("Publisher"),
                Version = (string)element.Attribute("Version"),
                Uri = new Uri((string)element.Attribute("Uri")),
            };

            return new AppInstaller
            {
                MainPackage = ToPackage(root.Elements().First(e => e.Name.LocalName is "MainPackage" or "MainBundle")),
                Dependencies = root.Elements().Where(e => e.Name.LocalName == "Dependencies")
                    .SelectMany(e => e.Elements()).Select(ToPackage).ToList(),
            };
        }
    }
}
