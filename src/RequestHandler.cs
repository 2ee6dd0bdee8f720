/*
 * Holds a request's payload and context, exposes codec and metadata through that context, and acts
 * as a node in visitor traversal. Release hands the payload to BufferReleaser only when the
 * release flag is set, while Reset just clears the payload.
 */
using System.Threading.Tasks;

internal class RequestHandler : RequestBase, IRequestNode, IRequestVisitable
{
    private readonly Optional<Channel> _channels;

    public Codec RequestCodec
    {
        get { return Context.Codec; }
    }

    public Optional<object> RequestMetadata
    {
        get { return Context.Metadata; }
    }

    public Optional<IRecordCipherState> PendingRequests { get; private set; }

    public IWriteRecordCounter Session { get; private set; }

    public Segment<byte> Payload { get; private set; }

    public RequestContext Context { get; private set; }

    public virtual void Subscribe()
    {
        // Disposes the held channel when one is present and does nothing otherwise.
        _channels.Match(channel => channel.Dispose(), () => { });
    }

    public virtual RequestHandler WithPayload(Segment<byte> payload)
    {
        // Replaces the payload and returns the same instance so calls can be chained.
        Payload = payload;
        return this;
    }

    protected override void Release()
    {
        // With buffer release off, neither the payload nor ReleaseCore is touched.
        if (!Flags.ReleaseBuffers)
        {
            return;
        }

        BufferReleaser.Return(Payload);
        ReleaseCore();
    }

    protected override void Reset()
    {
        Payload = Segment<byte>.Empty;
    }

    Task IRequestVisitable.Accept(IRequestVisitor visitor)
    {
        // The cast selects the visitor's IRequestNode overload.
        return visitor.Visit((IRequestNode)this);
    }

    RequestHandler IRequestNode.Self
    {
        get { return this; }
    }

    int IRequestNode.Length
    {
        get
        {
            // Length reports the Buffer segment's count, not the Payload's.
            Segment<byte> buffer = Buffer;
            return buffer.Count;
        }
    }
}
