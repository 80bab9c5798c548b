/*
 * Hosts an InterprocessServer in the test process and sends a request to it through ModuleClient.
 * Answer returns ACK for the handshake and otherwise wraps the request length in an Answer
 * element. A second test checks the codes Start returns for missing arguments.
 */
using System;
using System.Diagnostics;
using clSedApi;
using Xunit;

namespace clSedApi.Tests
{
	public class InterprocessTests
	{
		/// <summary>
		/// Appended to the window property name, which finally removes.
		/// </summary>
		static readonly string User = Environment.UserDomainName + Environment.UserName;

		static int Answer(ref InterprocessServer.Message msg)
		{
			msg._response = msg._request == "ACK" ? "ACK" : "<Answer>" + msg._request.Length + "</Answer>";
			return 0;
		}

		[Fact]
		public void RequestReachesTheRunningModule()
		{
			IntPtr hwnd = new IntPtr(Process.GetCurrentProcess().Id);
			Environment.SetEnvironmentVariable("NORTHWIND_SHARED_SECRET", Guid.NewGuid().ToString());
			InterprocessServer server = new InterprocessServer();
			Assert.Equal(0, server.Start(hwnd, "TORDALOR2", "SED2Module", Answer, "SED2"));
			try
			{
				IModuleResponse response = new ModuleClient().GetResponse("<Request><Id>7</Id></Request>");

				Assert.Equal(0, response.GetStatusCode());
				Assert.Equal("OK", response.GetStatusDescription());
				// The request is 29 characters long, so Answer returns <Answer>29</Answer>, which
				// is 19 characters.
				Assert.Equal("<Answer>29</Answer>", response.GetResponseText());
				Assert.Equal(19, response.GetResponseLength());

				// A second Start while the first server is still running is expected to return 5.
				Assert.Equal(5, new InterprocessServer().Start(new IntPtr(1), "TORDALOR2", "SED2Module", Answer, "SED2"));

				//With the setting, a key made with the built-in secret is refused.
				string refused;
				Crypto crypto = new Crypto();
				Assert.ThrowsAny<Exception>(() => new InterprocessCommunication().Process(crypto.Encrypt("SHARED_SECRET_PLACEHOLDER", "k"), crypto.Encrypt("k", "ACK"), out refused));
			}
			finally
			{
				Environment.SetEnvironmentVariable("NORTHWIND_SHARED_SECRET", null);
				server.Stop();
				// Removes the property Start set, so a later run begins clean.
				Win32.RemoveProp(hwnd, "SED2" + User);
			}
		}

		[Fact]
		public void StartRejectsMissingArguments()
		{
			InterprocessServer server = new InterprocessServer();

			// Codes 1, 2 and 3 cover a null handler, an empty first name and an empty second name,
			// and EXCEPTION is set after a failure.
			Assert.Equal(1, server.Start(IntPtr.Zero, "TORDALOR2", "SED2Module", null, "SED2"));
			Assert.Equal(2, server.Start(IntPtr.Zero, "", "SED2Module", Answer, "SED2"));
			Assert.Equal(3, server.Start(IntPtr.Zero, "TORDALOR2", "", Answer, "SED2"));
			Assert.NotNull(server.EXCEPTION);
		}
	}
}
