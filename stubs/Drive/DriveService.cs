// Stand-in for the Google Drive v2 client library (Google.Apis.Drive.v2), which no registry serves
// here: the service, the requests and the data this plug-in uses, written on the served
// Google.Apis, with Drive v2's paths and JSON names.
using System.Collections.Generic;
using Stream = System.IO.Stream;
using Google.Apis.Discovery;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
            Permissions = new PermissionsResource(this);
        }

        public FilesResource Files { get; }
        public PermissionsResource Permissions { get; }

        public override string Name => "drive";
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/drive/v2/";
        public override string BasePath => "drive/v2/";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch/drive/v2";
        public override IList<string> Features => new string[0];
    }

    /// <summary>A Drive request: its method, its path under the service and, for inserts, its body.</summary>
    public class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _httpMethod;
        private readonly string _restPath;
        private readonly object _body;

        public DriveBaseServiceRequest(IClientService service, string httpMethod, string restPath, object body = null) : base(service)
        {
            _httpMethod = httpMethod;
            _restPath = restPath;
            _body = body;
            // No standard parameters, such as fields, key or quotaUser, are registered here,
            // unlike the library's base request.
            InitParameters();
        }

        public override string MethodName => _restPath;
        public override string HttpMethod => _httpMethod;
        public override string RestPath => _restPath;

        protected override object GetBody() => _body;

        protected void AddParameter(string name, string type)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
        }
    }

    /// <summary>
    /// Only list, get and the two inserts exist here, while the library's files resource also has
    /// update, delete, copy and more.
    /// </summary>
    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        public ListRequest List() => new ListRequest(_service);

        public GetRequest Get(string fileId) => new GetRequest(_service, fileId);

        public DriveBaseServiceRequest<File> Insert(File body) => new DriveBaseServiceRequest<File>(_service, "POST", "files", body);

        public InsertMediaUpload Insert(File body, Stream stream, string contentType) => new InsertMediaUpload(_service, body, stream, contentType);

        /// <summary>
        /// Only q and pageToken are offered here; the library's list request also takes maxResults
        /// and other query parameters.
        /// </summary>
        public class ListRequest : DriveBaseServiceRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service, "GET", "files")
            {
                AddParameter("q", "query");
                AddParameter("pageToken", "query");
            }

            [RequestParameter("q", RequestParameterType.Query)]
            public string Q { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public string PageToken { get; set; }
        }

        public class GetRequest : DriveBaseServiceRequest<File>
        {
            public GetRequest(IClientService service, string fileId) : base(service, "GET", "files/{fileId}")
            {
                FileId = fileId;
                AddParameter("fileId", "path");
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public string FileId { get; }
        }

        /// <summary>Uploads the file's content in pieces, under Drive's resumable upload protocol.</summary>
        public class InsertMediaUpload : ResumableUpload<File, File>
        {
            public InsertMediaUpload(IClientService service, File body, Stream stream, string contentType)
                : base(service, "/upload/" + service.BasePath + "files", "POST", stream, contentType)
            {
                Body = body;
            }
        }
    }

    public class PermissionsResource
    {
        private readonly IClientService _service;

        public PermissionsResource(IClientService service)
        {
            _service = service;
        }

        public InsertRequest Insert(Permission body, string fileId) => new InsertRequest(_service, body, fileId);

        public class InsertRequest : DriveBaseServiceRequest<Permission>
        {
            public InsertRequest(IClientService service, Permission body, string fileId) : base(service, "POST", "files/{fileId}/permissions", body)
            {
                FileId = fileId;
                AddParameter("fileId", "path");
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public string FileId { get; }
        }
    }
}
