using System.Runtime.InteropServices;

namespace clSedApi
{
	/// <summary>
	/// This class encapsulates the response data from a call to <see cref="ModuleClient.GetResponse"/>.
	/// </summary>
	[ComVisible(true)]
	[Guid("AF364412-E730-4738-91BB-B73124B96633")]
	[ProgId("clSedApi.ModuleResponse")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IModuleResponse))]

	public class ModuleResponse : IModuleResponse
	{
		/// <summary>
		/// These are public fields rather than properties so GetResponse can pass _responseText as
		/// an out argument and set the others directly.
		/// </summary>
		public int _statusCode;
		public string _statusDescription;
		public string _responseText;

		/// <summary>
		/// ModuleResponse constructor
		/// </summary>
		public ModuleResponse()
		{
			// This stays OK unless GetResponse gets a non-zero status code.
			_statusDescription = "OK";
		}

		/// <summary>
		/// Returns the status code indicating the result of the call to GetResponse.
		/// </summary>
		/// <returns>Returns zero (0) when the web service call succeeds. Returns a non-zero value, as specified in <see cref="ModuleClient.GetResponse"/> when the web service call fails.</returns>
		public int GetStatusCode() 
		{ 
			// Zero means success. Any other value is passed through unchanged from the
			// interprocess client.
			return _statusCode; 
		}

		/// <summary>
		/// Returns the descriptive text for the status code, <see cref="GetStatusCode"/>, indicating the result of the call to GetResponse.
		/// </summary>
		/// <returns>Returns the string "<c>OK</c>" when the web service call succeeds. Returns a non-zero descriptive text when the web service call fails.</returns>
		public string GetStatusDescription() 
		{ 
			return _statusDescription; 
		}

		/// <summary>
		/// Returns the response text data returned from the module.
		/// </summary>
		/// <returns>Returns the response text data returned from the module.</returns>
		public string GetResponseText() 
		{ 
			return _responseText;
		}

		/// <summary>
		/// Returns the length of the response text data.
		/// </summary>
		/// <returns>Returns the number of characters in the reponse text.</returns>
		public int GetResponseLength() 
		{ 
			// Throws NullReferenceException while _responseText is null, as on an instance whose
			// text was never set.
			return _responseText.Length; 
		}
	}
}
