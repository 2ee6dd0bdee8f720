/*
 * Pairs key bytes with the KeySpec they belong to. The constructor rejects keys whose length
 * differs from KeySpec.KeyLength. A default-constructed value stays uninitialized, and converting
 * it to a byte segment throws.
 */
using System;

/// <summary>
/// Holds a key together with its specification.
/// </summary>
internal struct TrafficKey : IEquatable<TrafficKey>
{
    [FieldMarker]
    private Segment<byte> keyBytes;

    [FieldMarker]
    private readonly KeySpec keySpec;

    /// <summary>
    /// Set only by the constructor, so default(TrafficKey) reports false.
    /// </summary>
    [FieldMarker]
    private bool isInitialized;

    public TrafficKey(Segment<byte> key, KeySpec keySpec)
    {
        if (key.Length != keySpec.KeyLength)
            throw new ArgumentException("key");

        this.keyBytes = key;
        this.keySpec = keySpec;
        this.isInitialized = true;
    }

    public bool IsInitialized
    {
        get { return isInitialized; }
    }

    public Segment<byte> KeyBytes
    {
        get { return keyBytes; }
    }

    public KeySpec KeySpec
    {
        get { return keySpec; }
    }

    public void ThrowIfUninitialized()
    {
        if (!IsInitialized)
            ErrorLogger.ThrowUninitialized<TrafficKey>();
    }

    /// <summary>
    /// Guards against handing out the bytes of an uninitialized key.
    /// </summary>
    public static implicit operator Segment<byte>(TrafficKey key)
    {
        key.ThrowIfUninitialized();
        return key.KeyBytes;
    }

    /// <summary>
    /// Compares key bytes and spec only; isInitialized is not part of equality or the hash code.
    /// </summary>
    public bool Equals(TrafficKey other)
    {
        return keyBytes.Equals(other.keyBytes) && keySpec.Equals(other.keySpec);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is TrafficKey && Equals((TrafficKey)obj);
    }

    public override int GetHashCode()
    {
        return (keyBytes.GetHashCode() * 397) ^ keySpec.GetHashCode();
    }
}
