// Stands in for Firestore's Listen call (gRPC, google.firestore.v1.Firestore/Listen) for the
// stand-in's in-memory documents: it takes one query target on a user's sessions collection and
// then streams a change for every write to a session document of that user. Only the caller's own
// users/{uid} documents can be listened to, as the project's security rules allow.
using System.Threading.Channels;
using Grpc.Core;
using MelvaTo.Services.Listen;

namespace CloudStub;

internal sealed class ListenService(CloudState state) : Firestore.FirestoreBase
{
    public override async Task Listen(
        IAsyncStreamReader<ListenRequest> requestStream,
        IServerStreamWriter<ListenResponse> responseStream,
        ServerCallContext context)
    {
        var authorization = context.RequestHeaders.GetValue("authorization") ?? "";
        var uid = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? state.UidForIdToken(authorization[7..].Trim()) : null;
        if (uid == null)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing or invalid authentication."));

        if (!await requestStream.MoveNext(context.CancellationToken))
            return;
        var request = requestStream.Current;
        var target = request.AddTarget;
        if (target?.Query == null || target.Query.StructuredQuery?.From.Count != 1)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Only one query target on one collection is supported."));
        var documentsRoot = request.Database + "/documents/";
        if (target.Query.Parent != documentsRoot + $"users/{uid}")
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Missing or insufficient permissions."));

        // Writes arrive on the writer's thread; the channel hands them to this call's one writer.
        var collection = $"users/{uid}/{target.Query.StructuredQuery.From[0].CollectionId}/";
        var written = Channel.CreateUnbounded<string>();
        void OnWritten(string path)
        {
            if (path.StartsWith(collection, StringComparison.Ordinal) && !path[collection.Length..].Contains('/'))
                written.Writer.TryWrite(path);
        }
        state.DocumentWritten += OnWritten;
        try
        {
            await responseStream.WriteAsync(new ListenResponse
            {
                TargetChange = new TargetChange { TargetChangeType = TargetChange.Types.TargetChangeType.Add, TargetIds = { target.TargetId } }
            });
            await foreach (var path in written.Reader.ReadAllAsync(context.CancellationToken))
            {
                bool exists;
                lock (state.Gate) exists = state.Documents.ContainsKey(path);
                await responseStream.WriteAsync(exists
                    ? new ListenResponse { DocumentChange = new DocumentChange { Document = new Document { Name = documentsRoot + path }, TargetIds = { target.TargetId } } }
                    : new ListenResponse { DocumentDelete = new DocumentDelete { Document = documentsRoot + path } });
            }
        }
        catch (OperationCanceledException)
        {
            // The client closed the stream.
        }
        finally
        {
            state.DocumentWritten -= OnWritten;
        }
    }
}
