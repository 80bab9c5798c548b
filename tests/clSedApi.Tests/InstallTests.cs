using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using clSedApi;
using Microsoft.Win32;
using Xunit;

namespace clSedApi.Tests
{
	/// <summary>
	/// The install flow with no module running; each test restores the registry value Path.
	/// </summary>
	public class InstallTests : IDisposable
	{
		static readonly string Root = Environment.Is64BitOperatingSystem
			? @"SOFTWARE\Wow6432Node\Northwind Merchant Services\Northwind Exchange Desktop"
			: @"SOFTWARE\Northwind Merchant Services\Northwind Exchange Desktop";
		readonly object savedPath;

		public InstallTests()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
				savedPath = key.GetValue("Path");
			SetPath(null);
		}

		public void Dispose()
		{
			SetPath(savedPath);
			Environment.SetEnvironmentVariable("NORTHWIND_BOOTSTRAPPER_URL", null);
		}

		static void SetPath(object value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
			{
				if (value == null)
					key.DeleteValue("Path", false);
				else
					key.SetValue("Path", value);
			}
		}

		[Fact]
		public void UnsignedBootstrapperIsNotLaunched()
		{
			MemoryStream zip = new MemoryStream();
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			using (Stream exe = archive.CreateEntry("NorthwindExchangeDesktopBootstrapper.exe").Open())
			{
				byte[] unsigned = File.ReadAllBytes(typeof(InstallTests).Assembly.Location);
				exe.Write(unsigned, 0, unsigned.Length);
			}

			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			using (HttpListener server = new HttpListener())
			{
				server.Prefixes.Add("http://127.0.0.1:" + port + "/");
				server.Start();
				server.BeginGetContext(ar =>
				{
					HttpListenerResponse reply = server.EndGetContext(ar).Response;
					reply.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
					reply.Close();
				}, null);
				Environment.SetEnvironmentVariable("NORTHWIND_BOOTSTRAPPER_URL", "http://127.0.0.1:" + port + "/NorthwindExchangeDesktopBootstrapper.zip");

				ModuleClient client = new ModuleClient();
				client.SetInstallPromptFlag(false);
				IModuleResponse response = client.GetResponse("<Request><LanguageID>en-US</LanguageID></Request>");

				Assert.Equal(4, response.GetStatusCode());
				Assert.Equal("No digital signature found", response.GetStatusDescription());
			}
		}

		[Fact]
		public void InstallPromptAnsweredNoInstallsNothing()
		{
			string shown = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += (s, e) =>
			{
				tordalorMessagBox prompt = Application.OpenForms.OfType<tordalorMessagBox>().FirstOrDefault();
				if (prompt == null)
					return;
				timer.Stop();
				shown = prompt.Message;
				prompt.Controls.OfType<Button>().Single(b => b.Text == "Non").PerformClick();
			};
			timer.Start();

			IModuleResponse response = new ModuleClient().GetResponse("<Request><LanguageID>fr-CA</LanguageID></Request>");
			timer.Dispose();

			Assert.Equal(4, response.GetStatusCode());
			Assert.Equal("Northwind Exchange install was not run", response.GetStatusDescription());
			Assert.StartsWith("L'installation de Northwind Exchange Desktop", shown);
		}

		[Fact]
		public void InstalledModuleIsStarted()
		{
			string started = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string module = started + ".sh";
			File.WriteAllText(module, "#!/bin/sh\ntouch '" + started + "'\n");
			Process.Start("chmod", "+x " + module).WaitForExit();
			SetPath(module);

			IModuleResponse response = new ModuleClient().GetResponse("<Request/>");

			Assert.Equal(4, response.GetStatusCode());
			Assert.Equal("Application not running, starting application", response.GetStatusDescription());
			Assert.True(SpinWait.SpinUntil(() => File.Exists(started), 10000));
			File.Delete(started);
			File.Delete(module);
		}
	}
}
