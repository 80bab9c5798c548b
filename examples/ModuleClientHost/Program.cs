using System;
using clSedApi;

namespace ModuleClientHost
{
	/// <summary>
	/// Plays the COM host's part: creates ModuleClient and calls it as a host would.
	/// Usage: ModuleClientHost [--no-prompt] [--id] [--ids N] [request-xml]
	/// </summary>
	class Program
	{
		/// <summary>
		/// ModuleClient can show modal dialogs while installing, and those need a single-threaded
		/// apartment.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			ModuleClient client = new ModuleClient();
			string request = null;

			// Arguments run in order; anything unrecognised, including "--ids" with no number
			// after it, becomes the request, and the last one wins.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--no-prompt")
					((IModuleClient2)client).SetInstallPromptFlag(false);
				else if (args[i] == "--id")
					Console.WriteLine("GetUniqueID: " + client.GetUniqueID());
				else if (args[i] == "--ids" && i + 1 < args.Length)
					Console.WriteLine("GetUniqueIds: " + string.Join(" ", client.GetUniqueIds(int.Parse(args[++i]))));
				else
					request = args[i];
			}

			// With no request only the ID options run, and the exit code is 0.
			if (request == null)
				return 0;

			IModuleResponse response = client.GetResponse(request);
			Console.WriteLine("GetStatusCode: " + response.GetStatusCode());
			Console.WriteLine("GetStatusDescription: " + response.GetStatusDescription());
			Console.WriteLine("GetResponseText: " + response.GetResponseText());
			Console.WriteLine("GetResponseLength: " + response.GetResponseLength());
			return 0;
		}
	}
}
