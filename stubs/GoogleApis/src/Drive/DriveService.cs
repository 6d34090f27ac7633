// Stand-in for Google's Drive API v3 client (Google.Apis.Drive.v3), which is not served here: the service,
// the files.list request and the files.create upload that the program calls, with the REST paths, HTTP
// methods and parameters that the Drive API documents. The served Google.Apis library sends them (URL,
// JSON, OAuth credential, resumable upload) to https://www.googleapis.com/drive/v3/ and
// https://www.googleapis.com/upload/drive/v3/, or below the initializer's BaseUri when one is given.
using System.Collections.Generic;
using System.IO;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public override string Name => "drive";

        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/drive/v3/";

        public override string BasePath => "drive/v3/";

        public override IList<string> Features => new string[0];

        public virtual FilesResource Files { get; }
    }

    /// <summary>
    /// A Drive API request: the parameters are the properties marked [RequestParameter].
    /// </summary>
    public abstract class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DriveBaseServiceRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        /// <summary>
        /// The fields of the answer to return, e.g. "nextPageToken, files(id, name)".
        /// </summary>
        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();
            StandIn.RequestParameters.DeclareMarkedProperties(this);
        }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(_service);
        }

        /// <summary>
        /// Uploads the stream as a new file with the body's metadata, in a resumable upload.
        /// </summary>
        public virtual CreateMediaUpload Create(File body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(_service, body, stream, contentType);
        }

        /// <summary>
        /// One page of the files that the user can see.
        /// </summary>
        public class ListRequest : DriveBaseServiceRequest<Data.FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "files";
        }

        /// <summary>
        /// files.create with its content: the session is opened on the upload path, and the created file
        /// is ResponseBody once UploadAsync has finished.
        /// </summary>
        public class CreateMediaUpload : ResumableUpload<File, File>
        {
            public CreateMediaUpload(IClientService service, File body, Stream stream, string contentType)
                : base(service, "/upload/drive/v3/files", "POST", stream, contentType)
            {
                Body = body;
            }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }
    }
}
