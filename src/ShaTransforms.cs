/*
 * Exposes SHA-256, SHA-384 and SHA-512 as internal hashing types; each class only passes its
 * algorithm id to HashingAlgorithmBase's constructor and adds a static Create factory, so all
 * hashing behavior comes from the base.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

internal class Sha256Transform : HashingAlgorithmBase {
    public Sha256Transform()
        : base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA256) {
    }

    /// <summary>
    /// Returns a new instance on every call; nothing is cached or shared between callers.
    /// </summary>
    public static Sha256Transform Create() {
        return new Sha256Transform();
    }
}

internal class Sha384Transform : HashingAlgorithmBase {
    public Sha384Transform()
        : base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA384) {
    }

    public static Sha384Transform Create() {
        return new Sha384Transform();
    }
}

internal class Sha512Transform : HashingAlgorithmBase {
    public Sha512Transform()
        : base(Rebex.Security.Cryptography.HashingAlgorithmId.SHA512) {
    }

    public static Sha512Transform Create() {
        return new Sha512Transform();
    }
}
