using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution {
	/// <summary>
	/// Exception raised when SHA1 encryption is not supported in the framework build
	/// </summary>
	public class SHA1EncryptionNotSupportedException : Exception {
		/// <summary>
		/// Default constructor
		/// </summary>
		public SHA1EncryptionNotSupportedException() {
		}

		/// <summary>
		/// Construct with message
		/// </summary>
		public SHA1EncryptionNotSupportedException(string? message)
				: base(message) {
		}

		/// <summary>
		/// Construct with message and inner exception
		/// </summary>
		public SHA1EncryptionNotSupportedException(string? message, Exception? inner)
			: base(message, inner) {
		}
	}
}
