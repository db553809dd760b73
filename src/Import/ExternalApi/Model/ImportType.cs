/*
 * Numeric import kinds sent in the import URL path; UploadService picks one from the file
 * extension.
 */
namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model
{
    public enum ImportType
    {
        Undefined = 0,
        AvalancheXml = 1,
        TrackOnlineExcel = 2
    }
}
