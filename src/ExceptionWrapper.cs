/// <summary>
/// An exception type with no members of its own; each constructor passes its arguments unchanged to
/// the matching System.Exception constructor.
/// </summary>
internal class ExceptionWrapper : System.Exception {
    public ExceptionWrapper() {
    }

    public ExceptionWrapper(string message) : base(message) {
    }

    public ExceptionWrapper(string message, System.Exception innerException) : base(message, innerException) {
    }

    /// <summary>
    /// Rebuilds the exception from serialized data when it is deserialized.
    /// </summary>
    protected ExceptionWrapper(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
    }
}
