/*
 * Bundles a request's byte payload with its codec, optional metadata and a buffered flag; the
 * shorter constructors chain to the full one and fill in the defaults.
 */
using System;

internal class RequestContext
{
    public RequestContext(ArraySegment<byte> payload, Codec codec)
        : this((Segment<byte>)payload, codec, Optional<object>.None, false)
    {
    }

    public RequestContext(Segment<byte> payload, Codec codec, Optional<object> metadata)
        : this(payload, codec, metadata, false)
    {
    }

    public RequestContext(Segment<byte> payload, Codec codec, Optional<object> metadata, bool isBuffered)
    {
        Payload = payload;
        Codec = codec;
        // A null metadata argument becomes an empty value, so Metadata is never left null.
        Metadata = metadata ?? CollectionFactory.Empty<object>();
        IsBuffered = isBuffered;
    }

    public bool IsBuffered { get; private set; }

    public Segment<byte> Payload { get; private set; }

    public Codec Codec { get; private set; }

    public Optional<object> Metadata { get; private set; }
}
