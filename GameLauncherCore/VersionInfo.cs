using System.Xml.Serialization;

namespace GameLauncherCore
{
    /// <summary>A version's text, such as "1.2.0", written to XML as plain text.</summary>
    public sealed class VersionCode
    {
        [XmlText] public string Value { get; set; } = "";
        public VersionCode() { }
        public VersionCode(string value) => Value = value;
        public override string ToString() => Value;
    }

    /// <summary>One file of a version; the path is relative, with '\' between folders.</summary>
    public sealed class VersionItem
    {
        public string Path { get; set; } = "";
        public long FileSize { get; set; }
        public string Md5Hash { get; set; } = "";
    }

    /// <summary>A zip holding the files that changed or were added from one version to the next.</summary>
    public sealed class PatchInfo
    {
        public VersionCode From { get; set; } = new();
        public VersionCode To { get; set; } = new();
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// The manifest of a version: its files, where to download them whole (FilesUrl + Path), the
    /// incremental patches that lead to it, and the paths the patcher must leave alone.
    /// </summary>
    public sealed class VersionInfo
    {
        public string Name { get; set; } = "";
        public VersionCode Version { get; set; } = new();
        public string FilesUrl { get; set; } = "";
        public List<VersionItem> Files { get; set; } = new();
        public List<string> IgnoredPaths { get; set; } = new();
        public List<PatchInfo> Patches { get; set; } = new();
    }

    public static class PatchUtils
    {
        internal const string VersionFileSuffix = "_version.data";
        private static readonly XmlSerializer serializer = new(typeof(VersionInfo));

        /// <summary>Reads &lt;directory&gt;/&lt;name&gt;_version.data; throws when it is missing.</summary>
        public static VersionCode GetVersion(string directory, string name)
            => new(File.ReadAllText(Path.Combine(directory, name + VersionFileSuffix)).Trim());

        public static void SetVersion(string directory, string name, VersionCode version)
            => File.WriteAllText(Path.Combine(directory, name + VersionFileSuffix), version.ToString());

        public static void SerializeVersionInfoToXML(VersionInfo info, string path)
        {
            using var stream = File.Create(path);
            serializer.Serialize(stream, info);
        }

        /// <summary>Returns null for text that is not a manifest.</summary>
        public static VersionInfo? DeserializeXMLToVersionInfo(string xml)
        {
            try
            {
                using var reader = new StringReader(xml);
                return serializer.Deserialize(reader) as VersionInfo;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static VersionInfo? GetVersionInfoFromPath(string path) => DeserializeXMLToVersionInfo(File.ReadAllText(path));
    }
}
