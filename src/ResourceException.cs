/*
 * Exception subclass that adds nothing to Exception beyond its two constructors.
 */
using System;
using System.Security.Cryptography;
class ResourceException : Exception {
        public ResourceException(string message) : base(message) {
        }
        /// <summary>
        /// The ex argument is kept as InnerException, along with its own stack trace.
        /// </summary>
        public ResourceException(string message, Exception ex) : base(message, ex) {
        }
    }
