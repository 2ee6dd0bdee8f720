/*
 * Exception subclass that holds only a message and an optional cause.
 */
using System;
using System.Security.Cryptography;
 class ProcessingException : Exception {
        public ProcessingException(string message) : base(message) {
        }
        /// <summary>
        /// The ex argument is kept as InnerException.
        /// </summary>
        public ProcessingException(string message, Exception ex) : base(message, ex) {
        }
    }
