/*
 * Upload key returned by the valet key request. Upload builds the blob address from StorageUri,
 * Container, FileName and StorageAccessToken, and the import start call sends FileName back to the
 * service.
 */
using System.Runtime.Serialization;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model
{
    [DataContract]
    public class ValetKeyDto
    {
        [DataMember]
        public string StorageUri { get; set; } = default!;

        [DataMember]
        public string StorageAccessToken { get; set; } = default!;

        [DataMember]
        public string Container { get; set; } = default!;

        [DataMember]
        public string FileName { get; set; } = default!;

        [DataMember]
        public bool IsDuplicateImport { get; set; }
    }
}
