/// <summary>
/// Exception type with no state of its own; each constructor forwards its message, inner exception
/// or serialization data to System.Exception.
/// </summary>
internal class ProcessingException2 : System.Exception {
    public ProcessingException2() {
    }
    public ProcessingException2(string message) : base(message) {
    }
    public ProcessingException2(string message, System.Exception innerException) : base(message, innerException) {
    }
    /// <summary>
    /// Rebuilds the exception from serialized data.
    /// </summary>
    protected ProcessingException2(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
    }
}
