/*
 * Pairs IV bytes with the IvSpec they were made for. The constructor rejects bytes whose length
 * differs from IvSpec.IvLength. A default-constructed value stays uninitialized, and converting it
 * to a byte segment throws.
 */
using System;

/// <summary>
/// Holds an initialization vector together with its specification.
/// </summary>
internal struct TrafficIv : IEquatable<TrafficIv>
{
    [FieldMarker]
    private Segment<byte> bytes;

    [FieldMarker]
    private readonly IvSpec ivSpec;

    /// <summary>
    /// Set only by the constructor, so default(TrafficIv) reports false.
    /// </summary>
    [FieldMarker]
    private bool isInitialized;

    public TrafficIv(Segment<byte> ivValue, IvSpec ivSpec)
    {
        if (ivValue.Length != ivSpec.IvLength)
            throw new ArgumentException("ivValue");

        this.bytes = ivValue;
        this.ivSpec = ivSpec;
        this.isInitialized = true;
    }

    public bool IsInitialized
    {
        get { return isInitialized; }
    }

    public Segment<byte> Bytes
    {
        get { return bytes; }
    }

    public IvSpec IvSpec
    {
        get { return ivSpec; }
    }

    public void ThrowIfUninitialized()
    {
        if (!IsInitialized)
            ErrorLogger.ThrowUninitialized<TrafficIv>();
    }

    /// <summary>
    /// Guards against handing out the bytes of an uninitialized IV.
    /// </summary>
    public static implicit operator Segment<byte>(TrafficIv iv)
    {
        iv.ThrowIfUninitialized();
        return iv.Bytes;
    }

    /// <summary>
    /// Compares bytes and spec only; isInitialized is not part of equality or the hash code.
    /// </summary>
    public bool Equals(TrafficIv other)
    {
        return bytes.Equals(other.bytes) && ivSpec.Equals(other.ivSpec);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is TrafficIv && Equals((TrafficIv)obj);
    }

    public override int GetHashCode()
    {
        return (bytes.GetHashCode() * 397) ^ ivSpec.GetHashCode();
    }
}
