using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace clSedApi
{
	[ComVisible(true)]
	/// <summary>
	/// Interface Methods
	/// </summary>
	[Guid("CF5D885D-7838-4807-A2BA-BB0D92D9B1EA")]
	[ProgId("clSedApi.ModuleClient")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IModuleClient))]
	public class ModuleClient : IModuleClient, IModuleClient2
	{
		private bool DisplayInstallPrompt;

		/// <summary>
		/// ModuleClient constructor
		/// </summary>
		public ModuleClient()
		{
			DisplayInstallPrompt = true;
		}

		/// <summary>
		/// get unique id
		/// </summary>
		/// <returns></returns>
		public string GetUniqueID()
		{
			return System.Guid.NewGuid().ToString();
		}
		/// <summary>
		/// Gets unique Id's
		/// </summary>
		/// <param name="numberOfIds">Specifies the number of ID's to be created</param>
		/// <returns></returns>
		public string[] GetUniqueIds(int numberOfIds)
		{

			List<string> guids = new List<string>();
			// A count of zero or less yields an empty array.
			for (int i = 0; i < numberOfIds; i++)
			{

				guids.Add(System.Guid.NewGuid().ToString());
			}
			return guids.ToArray();

		}

		/// <summary>
		/// Gets a response from the web service.
		/// </summary>
		/// <param name="request">An XML request formatted according to published Module API procedures.</param>
		/// <returns>A <see cref="ModuleResponse"/> object encapsulating the results of the API call.</returns>
		public IModuleResponse GetResponse(string request)
		{ 

			//Interprocess Client initialization
			InterprocessClient client = new InterprocessClient();
			// A new client is built on every call, so a flag change takes effect from the next
			// call on.
			client.DisplayInstallPrompt = this.DisplayInstallPrompt;
			ModuleResponse response = new ModuleResponse();
			response._statusCode = client.Process(request, out response._responseText);
			// A non-zero code means the returned text is an error message, so it moves to the
			// status description and the response text is left empty. On success the description
			// keeps its default of OK.
			if (response._statusCode != 0)
			{
				response._statusDescription = response._responseText;
				response._responseText = "";
			}

			return (response);
		}

		/// <summary>
		/// function to set whether to display the install prompt
		/// </summary>
		/// <param name="flag">Does not display install prompt if set to false, displays install prompt if set to true</param>
		public void SetInstallPromptFlag(bool flag)
		{
			DisplayInstallPrompt = flag;
		}
	}
}
