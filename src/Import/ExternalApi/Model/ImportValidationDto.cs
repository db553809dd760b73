/*
 * Body read when the import start call does not return 204; only IsUnknownExternalSource is
 * checked, to print a message.
 */
using System.Runtime.Serialization;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model
{
    [DataContract]
    public class ImportValidationDto
    {
        [DataMember]
        public string ExternalSource { get; set; }

        [DataMember]
        public bool IsUnknownExternalSource { get; set; }
    }
}
