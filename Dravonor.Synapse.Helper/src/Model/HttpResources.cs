/*
 * Defines plain data classes for HTTP resources, key-image requests and their status replies,
 * study and comparison messages, template kinds and window-title lists. The resource classes form
 * a chain: HttpResource, then OwnedHttpResource, then FileHttpResource. Each constructor in that
 * chain sets its strings to empty, so these properties start non-null. The key-image classes
 * likewise give their strings and nested image object default values.
 */
using System;
using System.Collections.Generic;

namespace Dravonor.Synapse.Helper.Model
{
    public class FileHttpResource : OwnedHttpResource
    {
        public string FileName { get; set; }

        public string MediaType { get; set; }

        public long Size { get; set; }

        public FileHttpResource()
        {
            FileName = string.Empty;

            MediaType = string.Empty;

            // No real byte count is -1, so an unset size stays distinct from a zero-length file.
            Size = -1;
        }
    }

    public class HttpResource
    {
        public string Name { get; set; }

        public string Rel { get; set; }

        public string Uri { get; set; }

        public HttpResource()
        {
            Uri = string.Empty;

            Rel = string.Empty;

            Name = string.Empty;
        }
    }

    /// <summary>
    /// The request id starts empty and can be copied to the matching KeyImageRequestStatus reply.
    /// </summary>
    public class InternalKeyImageData : KeyImageData
    {
        public string RequestId { get; set; } = "";
    }

    public class KeyImageData
    {
        public int Timeout { get; set; }

        public string ImageUrl { get; set; } = "";

        public string PostParams { get; set; } = "";

        /// <summary>
        /// The HTTP method is GET unless a caller sets another.
        /// </summary>
        public string Verb { get; set; } = "GET";

        /// <summary>
        /// Each instance gets its own ImageData object, so the property is non-null after
        /// construction.
        /// </summary>
        public ImageData ImageData { get; set; } = new ImageData();
    }

    /// <summary>
    /// XmlSerializer maps this class to an imagefilestatus element. Its status and errortext
    /// children fill the two properties, and a missing child leaves that property as an empty
    /// string.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("imagefilestatus")]
    public class ImageFileStatus
    {
        [System.Xml.Serialization.XmlElement("status")]
        public string Status { get; set; } = "";

        [System.Xml.Serialization.XmlElement("errortext")]
        public string ErrorText { get; set; } = "";
    }

    public class KeyImageRequestStatus
    {
        public int ErrorCode { get; set; }

        public string RequestId { get; set; } = "";

        public string Status { get; set; } = "";

        public string ErrorText { get; set; } = "";
    }

    public class OwnedHttpResource : HttpResource
    {
        public string Owner { get; set; }

        /// <summary>
        /// base() runs first, so Uri, Rel and Name are already empty before Owner is set.
        /// </summary>
        public OwnedHttpResource()
            : base()
        {
            Owner = string.Empty;
        }
    }

    public class StudyData
    {
        /// <summary>
        /// Nothing here is initialized, so Studies and UserInfo are null until assigned.
        /// </summary>
        public List<StudyInfo> Studies { get; set; }

        public StudyUserInfo UserInfo { get; set; }

        public bool NotifyDictation { get; set; }

        public bool SwitchStudy { get; set; }
    }

    public class StudyUserInfo
    {
        public string SynapseUserName { get; set; }

        public string SynapseUserId { get; set; }

        public string UserId { get; set; }
    }

    public class SetComparisonInfo
    {
        public string AccessionNumber { get; set; }

        public string RISOrderId { get; set; }

        public List<StudyInfo> Studies { get; set; }

        public bool NotifyDictation { get; set; }
    }



    public class TemplateInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public bool IsValid { get; set; }
    }

    public static class TemplateType
    {
        /// <summary>
        /// Each value equals its own field name, for example OpenStudy holds "OpenStudy".
        /// </summary>
        public static string OpenStudy = "OpenStudy";
        public static string CloseStudy = "CloseStudy";
        public static string SwitchStudy = "SwitchStudy";
        public static string LoggedIn = "LoggedIn";
        public static string LoggedOut = "LoggedOut";
        public static string StudyActive = "StudyActive";
        public static string ComparisonsChanged = "ComparisonsChanged";
        public static string KeyImage = "KeyImage";
    }


    public class WindowTitle
    {
        public string Title { get; set; }
        public string Id { get; set; }
    }

    public class WindowTitleMessage
    {
        public string RequestId { get; set; }
        /// <summary>
        /// Like RequestId, this list is null until assigned.
        /// </summary>
        public List<WindowTitle> Windows { get; set; }
    }

}
