/*
 * Wraps an exception as InnerException, reusing its message unless another is given.
 */
using System;

internal class WrappedException : Exception
{
    /// <summary>
    /// A null innerException throws NullReferenceException, since Message is read first.
    /// </summary>
    public WrappedException(Exception innerException)
        : this(innerException.Message, innerException)
    {
    }

    public WrappedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
