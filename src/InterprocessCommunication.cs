using System;
using System.Runtime.InteropServices;

namespace clSedApi
{
	/// <summary>
	/// Interprocess communication class between server and client
	/// </summary>
	[ComVisible(false)]
	public class InterprocessCommunication : MarshalByRefObject, IInterprocessCommunication
	{
		/// <summary>
		/// Process to send request and receive response
		/// </summary>
		/// <param name="key">Session key</param>
		/// <param name="request">Request</param>
		/// <param name="response">Response</param>
		/// <returns>0 for success, a positive number for error</returns>
		public int Process(string key, string request, out string response)
		{
			Crypto crypto = new Crypto();
			// The per-call key arrives encrypted under the shared secret; the request and the
			// response both use that decrypted key.
			key = crypto.Decrypt(Crypto.SharedSecret, key);
			request = crypto.Decrypt(key, request);
			InterprocessServer.Message msg = new InterprocessServer.Message(request);
			// _handler is static and set by InterprocessServer.Start, so Start must run before any
			// call arrives.
			int returnValue = InterprocessServer._handler(ref msg);
			response = crypto.Encrypt(key, msg._response);
			return returnValue;
		}
	}
}
