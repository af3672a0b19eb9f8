// Stand-in for the GN helper library: deletes folders, and checks for new firmware by fetching a
// version document over HTTP and comparing it with the versions a device reports. The version
// document is this stand-in's own plain XML:
//   <firmwareVersionInfo>
//     <latestVersion>1.2.3</latestVersion>          (required)
//     <releaseDate>2024-05-01</releaseDate>
//     <downloadUrl>GNA340_1.2.3.zip</downloadUrl>     (relative to the document's URL, or absolute)
//     <releaseNotesUrl>...</releaseNotesUrl>
//     <minFirmwareForAnnouncement>1.0</minFirmwareForAnnouncement>
//     <minFirmwareUpdaterAppVersion>1.0</minFirmwareUpdaterAppVersion>
//     <component id="Headset">1.2</component>       (any number; ids as FirmwareVersionInfo.ComponentId)
//   </firmwareVersionInfo>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace GNLibrary
{
    public static class FileUtilities
    {
        /// <summary>Deletes the folder and everything in it, read-only files included.</summary>
        public static void DeleteFolder(string path)
        {
            DirectoryInfo folder = new DirectoryInfo(path);
            foreach (FileInfo file in folder.GetFiles("*", SearchOption.AllDirectories))
            {
                file.Attributes = FileAttributes.Normal;
            }
            folder.Delete(true);
        }
    }

    public class FirmwareVersionInfo
    {
        public enum ComponentId
        {
            Dock,
            LanguagePack,
            GraphicsPack,
            Headset,
            HbbHeadset,
            PcDongle,
            Boot
        }

        public FirmwareVersionInfo()
        {
            ComponentVersions = new Dictionary<ComponentId, Version>();
        }

        public Version LatestVersion { get; set; }
        public IDictionary<ComponentId, Version> ComponentVersions { get; private set; }
        public string ErrorMessage { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseDate { get; set; }
        public string ReleaseNotesUrl { get; set; }
        public Version MinFirmwareForAnnouncement { get; set; }
        public Version MinFirmwareUpdaterAppVersion { get; set; }

        /// <summary>
        /// Compares these versions (a device's) with other (the latest): over the components both
        /// name, negative as soon as one of ours is older, positive if one is newer, else 0; with
        /// no component in common, the main versions decide.
        /// </summary>
        public int CompareTo(FirmwareVersionInfo other)
        {
            List<ComponentId> common = ComponentVersions.Keys.Where(k => other.ComponentVersions.ContainsKey(k)).ToList();
            if (common.Count == 0)
            {
                return CompareVersions(LatestVersion, other.LatestVersion);
            }
            if (common.Any(k => CompareVersions(ComponentVersions[k], other.ComponentVersions[k]) < 0))
            {
                return -1;
            }
            return common.Any(k => CompareVersions(ComponentVersions[k], other.ComponentVersions[k]) > 0) ? 1 : 0;
        }

        /// <summary>
        /// True unless a headset component (Headset, HbbHeadset, Dock) named by both is older here
        /// than in other.
        /// </summary>
        public bool IsHeadsetFwUpToDate(FirmwareVersionInfo other)
        {
            ComponentId[] headset = { ComponentId.Headset, ComponentId.HbbHeadset, ComponentId.Dock };
            return !headset.Any(k => ComponentVersions.ContainsKey(k) && other.ComponentVersions.ContainsKey(k) &&
                CompareVersions(ComponentVersions[k], other.ComponentVersions[k]) < 0);
        }

        private static int CompareVersions(Version a, Version b)
        {
            if (a == null)
            {
                return b == null ? 0 : -1;
            }
            return a.CompareTo(b);
        }
    }

    public static class VersionChecker
    {
        /// <summary>
        /// Puts the document name of url (its last path segment, with any query) under baseUrl:
        /// ("http://a/fw/GN1234.xml", "http://b/check/") gives "http://b/check/GN1234.xml".
        /// </summary>
        public static string ReplaceUrlPath(string url, string baseUrl)
        {
            Uri uri = new Uri(url);
            string name = uri.Segments.Length > 0 ? uri.Segments[uri.Segments.Length - 1] : "";
            return baseUrl.TrimEnd('/') + "/" + name + uri.Query;
        }

        /// <summary>Fetches and reads the version document at url; a failure is told in ErrorMessage.</summary>
        public static FirmwareVersionInfo ReadFirmwareVersionInfo(string url)
        {
            FirmwareVersionInfo info = new FirmwareVersionInfo();
            try
            {
                string text;
                using (WebClient client = new WebClient())
                {
                    text = client.DownloadString(url);
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                XmlElement root = doc.DocumentElement;
                if (root.Name != "firmwareVersionInfo")
                {
                    throw new InvalidDataException("Not a firmware version document: root element is <" + root.Name + ">");
                }
                string latest = Text(root, "latestVersion");
                if (latest == null)
                {
                    throw new InvalidDataException("Firmware version document has no latestVersion");
                }
                info.LatestVersion = new Version(latest);
                info.ReleaseDate = Text(root, "releaseDate");
                string download = Text(root, "downloadUrl");
                if (download != null)
                {
                    info.DownloadUrl = new Uri(new Uri(url), download).AbsoluteUri;
                }
                info.ReleaseNotesUrl = Text(root, "releaseNotesUrl");
                info.MinFirmwareForAnnouncement = VersionOrNull(Text(root, "minFirmwareForAnnouncement"));
                info.MinFirmwareUpdaterAppVersion = VersionOrNull(Text(root, "minFirmwareUpdaterAppVersion"));
                foreach (XmlElement component in root.SelectNodes("component"))
                {
                    FirmwareVersionInfo.ComponentId id = (FirmwareVersionInfo.ComponentId)Enum.Parse(typeof(FirmwareVersionInfo.ComponentId), component.GetAttribute("id"));
                    info.ComponentVersions[id] = new Version(component.InnerText.Trim());
                }
            }
            catch (Exception ex)
            {
                info.ErrorMessage = "Unable to read firmware information from " + url + ": " + ex.Message;
            }
            return info;
        }

        private static string Text(XmlElement root, string name)
        {
            XmlNode node = root.SelectSingleNode(name);
            return node == null ? null : node.InnerText.Trim();
        }

        private static Version VersionOrNull(string text)
        {
            return String.IsNullOrEmpty(text) ? null : new Version(text);
        }
    }
}

namespace GNLibrary.Logging
{
    /// <summary>
    /// The program imports this namespace but calls nothing in it; this type is only what makes
    /// the namespace exist.
    /// </summary>
    public static class LogNamespace
    {
    }
}
