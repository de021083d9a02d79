// S3Sample.LocalClient keeps a project's objects in a folder and implements the synchronous IAmazonS3 calls the
// fork's TransferUtility made. The served TransferUtility (AWSSDK.S3 3.7, net45) runs its upload, download and
// open-stream commands through the Task calls instead; these overrides run the folder's synchronous calls, so that a
// TransferUtility (or a caller of the Task forms) over a LocalClient stays in the folder instead of falling to the
// AmazonS3Client base.
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Model;

namespace amazon.lib
{
    public partial class S3Sample
    {
        internal partial class LocalClient
        {
            public override Task<PutObjectResponse> PutObjectAsync(PutObjectRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Task.Run runs the synchronous folder call on the thread pool. The token only
                // keeps a task from starting if it is already cancelled and does not stop a
                // running call; an exception from PutObject faults the returned task.
                return Task.Run(() => PutObject(request), cancellationToken);
            }

            public override Task<GetObjectResponse> GetObjectAsync(GetObjectRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Same pattern: the object's content comes from the folder through the synchronous
                // GetObject.
                return Task.Run(() => GetObject(request), cancellationToken);
            }

            public override Task<GetObjectMetadataResponse> GetObjectMetadataAsync(GetObjectMetadataRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Metadata requests, which TransferUtility also makes, stay in the folder instead
                // of reaching the base client's service address.
                return Task.Run(() => GetObjectMetadata(request), cancellationToken);
            }

            public override Task<ListObjectsResponse> ListObjectsAsync(ListObjectsRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Lists the folder's objects synchronously on a pool thread; paging follows
                // whatever the synchronous ListObjects does.
                return Task.Run(() => ListObjects(request), cancellationToken);
            }

            public override Task<DeleteObjectResponse> DeleteObjectAsync(DeleteObjectRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                return Task.Run(() => DeleteObject(request), cancellationToken);
            }

            public override Task<DeleteObjectsResponse> DeleteObjectsAsync(DeleteObjectsRequest request, CancellationToken cancellationToken = default(CancellationToken))
            {
                // A multi-object delete runs as a single synchronous call, so its response holds
                // every key's outcome together.
                return Task.Run(() => DeleteObjects(request), cancellationToken);
            }
        }
    }
}
