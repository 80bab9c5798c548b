/*
 * Exercises ModuleClient's install path when no module is registered. The constructor saves and
 * deletes the registry value Path under HKLM at Root, and Dispose restores it and clears the
 * download variable. Install zips the given bytes, serves the zip once from a loopback
 * HttpListener, points NORTHWIND_BOOTSTRAPPER_URL at it and calls GetResponse with the install
 * prompt off. Signed builds a signed copy of this test assembly with command-line tools, and
 * AnswerPrompt polls for a tordalorMessagBox, clicks or closes it and stores its text in shown.
 * Each test then checks the status code and description returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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
		/// <summary>
		/// The Wow6432Node branch is taken on a 64-bit OS, the same choice the bootstrapper makes,
		/// so the tests read and clear the value it writes.
		/// </summary>
		static readonly string Root = Environment.Is64BitOperatingSystem
			? @"SOFTWARE\Wow6432Node\Northwind Merchant Services\Northwind Exchange Desktop"
			: @"SOFTWARE\Northwind Merchant Services\Northwind Exchange Desktop";
		/// <summary>
		/// Holds the value found before the test, or null when there was none, so Dispose can
		/// either restore it or leave it deleted.
		/// </summary>
		readonly object savedPath;

		public InstallTests()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
				savedPath = key.GetValue("Path");
			// Starting with Path deleted leaves the client with no registered module.
			SetPath(null);
		}

		public void Dispose()
		{
			SetPath(savedPath);
			// Cleared so that later tests do not download from a listener that has already been
			// disposed.
			Environment.SetEnvironmentVariable("NORTHWIND_BOOTSTRAPPER_URL", null);
		}

		static void SetPath(object value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Root))
			{
				// Null means delete, and DeleteValue with false does not throw when the value is
				// already absent.
				if (value == null)
					key.DeleteValue("Path", false);
				else
					key.SetValue("Path", value);
			}
		}

		/// <summary>
		/// Runs the install with no install prompt, the download serving a zip that holds <paramref name="exe"/>.
		/// </summary>
		static IModuleResponse Install(byte[] exe)
		{
			MemoryStream zip = new MemoryStream();
			// leaveOpen true keeps zip readable after the archive is disposed, and that disposal
			// must come first so the archive is complete before ToArray.
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			using (Stream entry = archive.CreateEntry("NorthwindExchangeDesktopBootstrapper.exe").Open())
				entry.Write(exe, 0, exe.Length);

			// Port 0 lets the OS pick a free port, and stopping the listener releases it for
			// HttpListener.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();

			using (HttpListener server = new HttpListener())
			{
				server.Prefixes.Add("http://127.0.0.1:" + port + "/");
				server.Start();
				// Only one BeginGetContext is issued, so only the first request is answered.
				server.BeginGetContext(ar =>
				{
					HttpListenerResponse reply = server.EndGetContext(ar).Response;
					reply.OutputStream.Write(zip.ToArray(), 0, (int)zip.Length);
					reply.Close();
				}, null);
				// The URL names the zip on this listener, and Dispose clears it again.
				Environment.SetEnvironmentVariable("NORTHWIND_BOOTSTRAPPER_URL", "http://127.0.0.1:" + port + "/NorthwindExchangeDesktopBootstrapper.zip");

				ModuleClient client = new ModuleClient();
				client.SetInstallPromptFlag(false);
				// GetResponse runs inside the using, so the listener stays up until the response
				// has been returned.
				return client.GetResponse("<Request><LanguageID>en-US</LanguageID></Request>");
			}
		}

		/// <summary>
		/// A copy of this test assembly, signed with a certificate made for <paramref name="subject"/>, returned in <paramref name="cert"/>.
		/// </summary>
		static byte[] Signed(string subject, out X509Certificate2 cert)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// Makes a one-day self-signed certificate with the given CN, and WaitForExit ensures
			// the files exist before they are used.
			Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj \"/CN=" + subject + "\" -keyout " + dir + "/key.pem -out " + dir + "/cert.pem").WaitForExit();
			Process.Start("osslsigncode", "sign -certs " + dir + "/cert.pem -key " + dir + "/key.pem -in \"" + typeof(InstallTests).Assembly.Location + "\" -out " + dir + "/signed.exe").WaitForExit();
			cert = new X509Certificate2(dir + "/cert.pem");
			byte[] signed = File.ReadAllBytes(dir + "/signed.exe");
			// The certificate and the signed bytes are already in memory, so the folder can go.
			Directory.Delete(dir, true);
			return signed;
		}

		/// <summary>
		/// Answers the next tordalorMessagBox with the button <paramref name="answer"/>, or closes it when null; the message it showed goes to <see cref="shown"/>.
		/// </summary>
		System.Windows.Forms.Timer AnswerPrompt(string answer)
		{
			// A Windows Forms timer ticks only while this thread pumps messages, as it does while
			// a modal dialog is open on it.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += (s, e) =>
			{
				tordalorMessagBox prompt = Application.OpenForms.OfType<tordalorMessagBox>().FirstOrDefault();
				if (prompt == null)
					return;
				// Stopping first means one timer answers at most one prompt.
				timer.Stop();
				shown = prompt.Message;
				if (answer == null)
					prompt.Close();
				else
					prompt.Controls.OfType<Button>().Single(b => b.Text == answer).PerformClick();
			};
			timer.Start();
			return timer;
		}

		string shown;

		[Fact]
		public void UnsignedBootstrapperIsNotLaunched()
		{
			IModuleResponse response = Install(File.ReadAllBytes(typeof(InstallTests).Assembly.Location));

			Assert.Equal(4, response.GetStatusCode());
			Assert.Equal("No digital signature found", response.GetStatusDescription());
		}

		[Fact]
		public void BootstrapperChangedAfterSigningIsNotLaunched()
		{
			X509Certificate2 cert;
			byte[] exe = Signed("Northwind Merchant Services Ltd", out cert);
			// Flips the low bit of the byte a quarter into the file, for example byte 25000 of a
			// 100000-byte file, so the content no longer matches what was signed.
			exe[exe.Length / 4] ^= 1;

			// Answers No if a prompt appears, and disposing the timer stops it.
			using (AnswerPrompt("No"))
			{
				IModuleResponse response = Install(exe);

				Assert.Equal(4, response.GetStatusCode());
				Assert.Equal("Bootstrapper signature verification failed: the file does not match its digital signature", response.GetStatusDescription());
			}
		}

		[Fact]
		public void TrustedPublisherMustBeNamedExactly()
		{
			X509Certificate2 root;
			byte[] exe = Signed("Northwind Merchant Services Ltd Impostor", out root);
			// Trusting the certificate as a root leaves the subject name as the only difference
			// from an accepted publisher.
			using (X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				roots.Open(OpenFlags.ReadWrite);
				roots.Add(root);
				try
				{
					IModuleResponse response = Install(exe);

					Assert.Equal(4, response.GetStatusCode());
					Assert.Equal("Invalid name string:CN=Northwind Merchant Services Ltd Impostor", response.GetStatusDescription());
				}
				finally
				{
					// Runs even when an assert fails, so the test root is never left in the store.
					roots.Remove(root);
				}
			}
		}

		[Fact]
		public void InstallPromptAnsweredNoInstallsNothing()
		{
			// Non is the No caption expected from the fr-CA prompt.
			System.Windows.Forms.Timer timer = AnswerPrompt("Non");
			IModuleResponse response = new ModuleClient().GetResponse("<Request><LanguageID>fr-CA</LanguageID></Request>");
			timer.Dispose();

			Assert.Equal(4, response.GetStatusCode());
			Assert.Equal("Northwind Exchange install was not run", response.GetStatusDescription());
			Assert.StartsWith("L'installation de Northwind Exchange Desktop", shown);

			// Closing without a button counts as No in tordalorMessagBox.OnFormClosing, and the
			// request carries no LanguageID.
			using (AnswerPrompt(null))
				Assert.Equal("Northwind Exchange install was not run", new ModuleClient().GetResponse("<Request/>").GetStatusDescription());
		}

		[Fact]
		public void InstalledModuleIsStarted()
		{
			string started = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string module = started + ".sh";
			// The script only creates the marker file, which proves it was launched.
			File.WriteAllText(module, "#!/bin/sh\ntouch '" + started + "'\n");
			Process.Start("chmod", "+x " + module).WaitForExit();
			SetPath(module);

			IModuleResponse response = new ModuleClient().GetResponse("<Request/>");

			Assert.Equal(4, response.GetStatusCode());
			Assert.Equal("Application not running, starting application", response.GetStatusDescription());
			// Launching is asynchronous, so this waits up to 10 seconds for the marker.
			Assert.True(SpinWait.SpinUntil(() => File.Exists(started), 10000));
			File.Delete(started);
			File.Delete(module);
		}
	}
}
