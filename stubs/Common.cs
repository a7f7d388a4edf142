// Stand-in for the agent SDK's common part: the known folders, the plug-in ids and the attributes.
using System;
using System.IO;

namespace Torritix.TechHub.Common
{
    public static class KnownFolders
    {
        public static string Root =>
            Environment.GetEnvironmentVariable("TECHHUB_DATA") is { Length: > 0 } root
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechHub");

        public static string SecureStore => Path.Combine(Root, "SecureStore");

        public static string Clients => Path.Combine(Root, "Clients");
    }
}

namespace Torritix.TechHub.Common.PluginInformation.DataManager
{
    public static class SecureFileStorePlugin
    {
        public const string Guid = "{c073f24f-5935-4be4-a5ad-ae7233b8e554}";
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string? Id { get; set; }
        public string? Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type publishedInterface)
        {
        }
    }
}
