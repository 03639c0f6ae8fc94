// Stand-in for the data classes of the Google Drive v2 client library (see DriveService.cs): the
// members this plug-in reads and writes, under Drive v2's JSON names.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v2.Data
{
    /// <summary>
    /// The library's generated data classes declare these properties virtual, but here none is, so
    /// they cannot be overridden.
    /// </summary>
    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("mimeType")] public string MimeType { get; set; }
        [JsonProperty("fileSize")] public long? FileSize { get; set; }
        [JsonProperty("modifiedDate")] public DateTime? ModifiedDate { get; set; }
        [JsonProperty("downloadUrl")] public string DownloadUrl { get; set; }
        [JsonProperty("alternateLink")] public string AlternateLink { get; set; }
        [JsonProperty("shared")] public bool? Shared { get; set; }
        [JsonProperty("exportLinks")] public IDictionary<string, string> ExportLinks { get; set; }
        [JsonProperty("labels")] public LabelsData Labels { get; set; }
        [JsonProperty("parents")] public IList<ParentReference> Parents { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }

        public class LabelsData
        {
            [JsonProperty("trashed")] public bool? Trashed { get; set; }
        }
    }

    public class ParentReference : IDirectResponseSchema
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }

    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("items")] public IList<File> Items { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }

    public class Permission : IDirectResponseSchema
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("withLink")] public bool? WithLink { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
    }
}
