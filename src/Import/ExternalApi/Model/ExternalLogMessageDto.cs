/*
 * Log entry that UploadService.LogMessage fills and posts to the import log endpoint; every field
 * is text, and the level is sent as its enum name such as "Error".
 */
using System.Runtime.Serialization;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model
{
    [DataContract]
    public class ExternalLogMessageDto
    {
        [DataMember]
        public string LogLevel { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Application { get; set; }

        [DataMember]
        public string ApplicationVersion { get; set; }
    }
}
