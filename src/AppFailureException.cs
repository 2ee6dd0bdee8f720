/*
 * Declares an internal exception type with an optional message and inner cause.
 */
using System;

internal class AppFailureException : Exception {
  public AppFailureException() {}
  public AppFailureException(string msg) : base(msg) {}
  public AppFailureException(string msg, Exception innerException) : base(msg, innerException) {}
}
