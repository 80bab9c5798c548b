using System;
using System.Windows.Forms;
using clSedApi;

namespace NorthwindExchangeDesktop
{
	/// <summary>
	/// Stand-in for the Northwind Exchange Desktop module: a window that receives the host's
	/// requests through this project's InterprocessServer. It answers the handshake "ACK" with
	/// "ACK" and any other request with that request inside a Response element. No other logic.
	/// </summary>
	class Program
	{
		[STAThread]
		static int Main()
		{
			using (Form window = new Form())
			{
				window.Text = "Northwind Exchange Desktop (stand-in)";
				InterprocessServer server = new InterprocessServer();
				int rc = server.Start(window.Handle, "TORDALOR2", "SED2Module", Answer, "SED2");
				Console.WriteLine("Start: " + rc + (rc != 0 ? " EXCEPTION: " + server.EXCEPTION : ""));
				if (rc == 0)
					Application.Run(window);
				server.Stop();
				return rc;
			}
		}

		static int Answer(ref InterprocessServer.Message msg)
		{
			msg._response = msg._request == "ACK" ? "ACK" : "<Response>" + msg._request + "</Response>";
			return 0;
		}
	}
}
