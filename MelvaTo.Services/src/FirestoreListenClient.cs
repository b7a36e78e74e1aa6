using Grpc.Core;
using Grpc.Net.Client;
using MelvaTo.Services.Listen;

namespace MelvaTo.Services;

/// <summary>
/// Firestore's Listen stream on the user's sessions collection, so a session started or ended
/// on another device reaches this one at once instead of at the next fallback poll. Listen exists
/// only over gRPC (not REST), hence the separate channel; the change itself is not used, each one
/// just tells SessionSyncLoop to read the sessions again.
/// </summary>
public sealed class FirestoreListenClient
{
    // One channel (one HTTP/2 connection) for the process; each stream is a call on it.
    private static readonly Lazy<GrpcChannel> Channel = new(() =>
    {
        var emulatorHost = FirebaseConfig.Load().ListenEmulatorHost;
        // The stand-in speaks HTTP/2 without TLS.
        return GrpcChannel.ForAddress(string.IsNullOrEmpty(emulatorHost)
            ? "https://firestore.googleapis.com"
            : $"http://{emulatorHost}");
    });

    private const int TargetId = 1;

    private readonly string _projectId;
    private readonly string _userId;
    private readonly Action _onChanged;
    private readonly Action<Exception> _onError;
    private CancellationTokenSource? _stream;

    public FirestoreListenClient(string projectId, string userId, Action onChanged, Action<Exception> onError)
    {
        _projectId = projectId;
        _userId = userId;
        _onChanged = onChanged;
        _onError = onError;
    }

    /// <summary>
    /// Opens a stream with this id token, replacing any open one (a refreshed token needs a new
    /// stream). Returns once the server has added the target, so a rejected token throws here.
    /// </summary>
    public async Task ConnectAsync(string idToken)
    {
        var stream = new CancellationTokenSource();
        Interlocked.Exchange(ref _stream, stream)?.Cancel();

        var database = $"projects/{_projectId}/databases/(default)";
        var headers = new Metadata
        {
            { "authorization", "Bearer " + idToken },
            { "google-cloud-resource-prefix", database }
        };
        var call = new Firestore.FirestoreClient(Channel.Value).Listen(headers, cancellationToken: stream.Token);
        try
        {
            await call.RequestStream.WriteAsync(new ListenRequest
            {
                Database = database,
                AddTarget = new Target
                {
                    TargetId = TargetId,
                    Query = new Target.Types.QueryTarget
                    {
                        Parent = $"{database}/documents/users/{_userId}",
                        StructuredQuery = new StructuredQuery { From = { new StructuredQuery.Types.CollectionSelector { CollectionId = "sessions" } } }
                    }
                }
            });
            // The first answer is the target's ADD; an unauthenticated stream fails here instead.
            if (!await call.ResponseStream.MoveNext(stream.Token))
                throw new InvalidOperationException("Firestore closed the Listen stream before adding the target.");
        }
        catch (RpcException ex)
        {
            stream.Cancel();
            call.Dispose();
            throw new InvalidOperationException($"Firestore Listen failed ({ex.StatusCode}): {ex.Status.Detail}", ex);
        }
        catch
        {
            stream.Cancel();
            call.Dispose();
            throw;
        }
        _ = ReadAsync(call, stream);
    }

    /// <summary>Closes the stream; nothing is reported for it afterwards.</summary>
    public Task DisconnectAsync()
    {
        Interlocked.Exchange(ref _stream, null)?.Cancel();
        return Task.CompletedTask;
    }

    private async Task ReadAsync(AsyncDuplexStreamingCall<ListenRequest, ListenResponse> call, CancellationTokenSource stream)
    {
        try
        {
            while (await call.ResponseStream.MoveNext(stream.Token))
            {
                if (call.ResponseStream.Current.ResponseTypeCase is ListenResponse.ResponseTypeOneofCase.DocumentChange
                    or ListenResponse.ResponseTypeOneofCase.DocumentDelete
                    or ListenResponse.ResponseTypeOneofCase.DocumentRemove)
                    _onChanged();
            }
            throw new InvalidOperationException("Firestore ended the Listen stream.");
        }
        // A stream closed by DisconnectAsync or replaced by ConnectAsync is not an error.
        catch (Exception ex) when (!stream.IsCancellationRequested)
        {
            _onError(ex);
        }
        catch
        {
        }
        finally
        {
            call.Dispose();
        }
    }
}
