/*
 * The base exception for TLS 1.3 errors. It may carry an optional alert. The public constructors
 * chain into a constructor taking a message, an inner exception and an alert. Static helpers give
 * a default message for unexpected errors. They also avoid wrapping an exception that already is a
 * TLS 1.3 one. Subclasses override Type to name their kind of alert.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.Net.Tls13
{
    internal partial class Tls13Exception : global::Rebex.Net.TlsException
    {
        /// <summary>
        /// Holds no alert unless a constructor was given one.
        /// </summary>
        private global::Optional<global::AlertContent> alert;

        /// <summary>
        /// General is the default. Subclasses override it, for example the downgrade exception
        /// returns DowngradeRequired.
        /// </summary>
        public virtual global::AlertType Type
        {
            get
            {
                return global::AlertType.General;
            }
        }

        public global::Optional<global::AlertContent> Tls13Alert
        {
            get
            {
                return this.alert;
            }
            private set
            {
                this.alert = value;
            }
        }

        public Tls13Exception()
            : this(global::Optional<global::AlertContent>.None)
        {
        }

        /// <summary>
        /// An alert given without a message gets an empty message and no inner exception.
        /// </summary>
        public Tls13Exception(global::Optional<global::AlertContent> alert)
            : this(string.Empty, (global::System.Exception)null, alert)
        {
        }

        public Tls13Exception(string message)
            : this(message, global::Optional<global::AlertContent>.None)
        {
        }

        public Tls13Exception(string message, global::Optional<global::AlertContent> alert)
            : this(message, (global::System.Exception)null, alert)
        {
        }

        public Tls13Exception(string message, global::System.Exception innerException)
            : this(message, innerException, global::Optional<global::AlertContent>.None)
        {
        }

        public static global::Rebex.Net.Tls13.Tls13Exception CreateGeneralTls13Exception(string message, global::System.Exception currentException)
        {
            // A null or empty message is replaced by the standard unexpected-error text, so the
            // exception always has readable text.
            string text = (string.IsNullOrEmpty(message) ? "TLS 1.3 - Unexpected error. See inner exception for details." : message);
            return new global::Rebex.Net.Tls13.Tls13Exception(text, currentException);
        }

        public static global::Rebex.Net.Tls13.Tls13Exception CreateGeneralTls13Exception(global::System.Exception innerException)
        {
            return global::Rebex.Net.Tls13.Tls13Exception.CreateGeneralTls13Exception("TLS 1.3 - Unexpected error. See inner exception for details.", innerException);
        }

        public static global::Rebex.Net.Tls13.Tls13Exception WrapAsTls13Exception(global::System.Exception innerException)
        {
            // An existing TLS 1.3 exception, or any of its subclasses, is returned as the same
            // object, so its type and alert are kept. Any other exception, or null, is wrapped in
            // a new general one.
            global::Rebex.Net.Tls13.Tls13Exception ex = innerException as global::Rebex.Net.Tls13.Tls13Exception;
            if (ex == null)
            {
                ex = new global::Rebex.Net.Tls13.Tls13Exception("TLS 1.3 - Unexpected error. See inner exception for details.", innerException);
            }
            return ex;
        }

        private static global::Rebex.Net.Alert ToAlert(global::AlertContent tls13Alert)
        {
            // The alert level and description are narrowed to single bytes for the library's alert
            // type.
            return new global::Rebex.Net.Alert((byte)tls13Alert.Level, (byte)tls13Alert.Description);
        }

        private static global::Rebex.Net.Alert NoAlert()
        {
            return null;
        }

        protected Tls13Exception(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
