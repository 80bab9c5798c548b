using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;

namespace clSedApi
{
	/// <summary>
	/// Client for interprocess communication.
	/// </summary>
	[ComVisible(false)]
	class InterprocessClient
	{
		private const string ROOT32 = @"SOFTWARE\Northwind Merchant Services\Northwind Exchange Desktop";
		private const string ROOT64 = @"SOFTWARE\Wow6432Node\Northwind Merchant Services\Northwind Exchange Desktop";
		private IntPtr _hwnd = IntPtr.Zero;
		private int _attempts = 0;
		/// <summary>
		/// When false, a missing install is downloaded and launched without asking.
		/// </summary>
		public bool DisplayInstallPrompt;

		/// <summary>
		/// Process interprocess communication
		/// </summary>
		/// <param name="request">Request</param>
		/// <param name="response">Response</param>
		/// <returns>Return code indicating error or success</returns>
		public int Process(string request, out string response)
		{

			//Request must be valid.
			if (request == null || request.Length == 0)
			{
				response = @"Invalid request data error";
				return 1;
			}

			Crypto crypto = new Crypto();

			//SED channel to SED UI.
			IInterprocessCommunication sed = null;
			int returnValue = 0;

			//Register communications channel
			try
			{
				// Registering a second channel named "ipc" throws, so one client channel is shared
				// by the whole process.
				if (!IsChannelRegistered())
				{
					IpcChannel channel = new IpcChannel();
					ChannelServices.RegisterChannel(channel, false);
				}
			}

			catch (Exception e)
			{
				response = @"Communication channel error," + e.Message;
				return 2;
			}

			try
			{

				//If running, create communiucation channel
				lock (this)
				{

					if (_hwnd == IntPtr.Zero)
					{

						GetRunningInstance();

						if (_hwnd == IntPtr.Zero)
						{

							string spath = GetSedInstallPath();

							// Null means the registry entry or its Path value is missing, which is
							// treated as not installed.
							if (spath == null)
							{
								//Not installed, start and come back here to create the communications channel
								//Start download

								//Get resource strings appropriate for locale
								Localization loc = new Localization();

								// The request's LanguageID picks the prompt language, and the
								// previous culture is restored on every return below.
								loc.SetUICulture(request);

								//Deployment client running?
								Process[] processes = System.Diagnostics.Process.GetProcessesByName("NorthwindExchangeDesktopBootstrapper");

								//Deployment client running?
								Process[] deployprocesses = System.Diagnostics.Process.GetProcessesByName("TordalorAppDeploy");

								// A running bootstrapper or deployer means an install is already
								// under way, so none is started.
								if (processes.Length != 0 || deployprocesses.Length != 0)
								{
									// Installation of module will occur during this install session.
									response = @"Northwind Exchange Desktop is being installed";
									loc.ResetUICulture();
									return 4; //Indicates event or process in progress not error.
								}

								if (DisplayInstallPrompt)
								{

									using (tordalorMessagBox f = new tordalorMessagBox())
									{

										f.Message = loc.GetLocalizedString("InstallPrompt");
										f.Yes = loc.GetLocalizedString("Yes");
										f.No = loc.GetLocalizedString("No");

										if (f.ShowDialog() == DialogResult.No)
										{
											response = @"Northwind Exchange install was not run";
											loc.ResetUICulture();
											return 4; //Indicates event or process in progress not error.
										}
									}

								}

								try
								{

									//Change cursor to busy
									Cursor.Current = Cursors.WaitCursor;

									Downloader downloader = new Downloader(loc);

									downloader.Download();

									// Extraxt bootstrap component from zip into temp folder
									downloader.Extract();

									Tuple<bool, string> verificationResponse = downloader.Verify();

									// A failed verification never launches the file; the reason
									// goes back as the response.
									if (!verificationResponse.Item1)
									{
										response = verificationResponse.Item2;
										return 4; //Indicates event or process in progress not error.
									}

									//Launch the bootstrapper
									downloader.Launch();

								}
								catch (Exception e)
								{
									response = @"Application install error, " + e.ToString();
									return 4;  //Indicates event or process in progress not error.
								}
								finally
								{
									//Change cursor back to normal
									loc.ResetUICulture();
									Cursor.Current = Cursors.Default;
								}

								response = @"Application not installed. Installing application";
								return 4;  //Indicates event or process in progress not error.

							}
							else
							{
								//Installed but not running.
								//Start running

								// Confirm that the wpf install processes are not running before starting module.

								Process[] processes = System.Diagnostics.Process.GetProcessesByName("TordalorAppDeploy");

								// The application is not started while the deployer runs. The
								// caller gets 4 either way and should try again later.
								if (processes.Length == 0)
								{
									System.Diagnostics.Process.Start(spath);
								}

								response = @"Application not running, starting application";
								return 4;  //Indicates event or process in progress not error.
							}

						}

					}
				}

			}
			catch (Exception e)
			{
				response = @"Application detection error, " + e.Message;
				return 4;
			}
			//Get the object to invoke.

			try
			{
				// This must equal the server's port name plus the domain and user suffix that
				// InterprocessServer.Start appends, so only the same user's instance is reached.
				string url = @"ipc://TORDALOR2";
				url += Environment.UserDomainName + Environment.UserName;
				url += @"/SED2Module";
				// GetObject builds a proxy without contacting the server; connection errors
				// surface at the first call.
				sed = (IInterprocessCommunication)Activator.GetObject(typeof(IInterprocessCommunication), url);
			}
			catch (Exception e)
			{
				response = @"Communication initialization error, " + e.Message;
				return 3;
			}

			try
			{
				//Establish the session

				//Secret + Ack value is a session token
				string unique = Guid.NewGuid().ToString();

				string ku = crypto.Encrypt(Crypto.SharedSecret, unique);

				string qu = crypto.Encrypt(unique, "ACK");

				returnValue = sed.Process(ku, qu, out response);

				response = crypto.Decrypt(unique, response);

				if (response != "ACK") throw new Exception("Invalid ACK response");
			}
			catch (Exception e)
			{
				//Release client proxy
				sed = null;
				response = @"Communication session acknowledgement error, " + e.Message;

				// Only the first failure in this instance's lifetime retries, since _attempts is
				// never reset. The retry reruns the whole of Process and its result replaces this
				// one.
				if (_attempts == 0)
				{

					_attempts++;

					// Retry making communication
					return Process(request, out response);
				}

				return 5;  //Indicates event or process in progress not error.

			}

			try
			{
				//Transact the session

				//Secret + Request value are inputs
				//OUT value is the cryptogram result for response.

				string guid = Guid.NewGuid().ToString();

				// Each request gets a new GUID key, separate from the handshake's.
				string k = crypto.Encrypt(Crypto.SharedSecret, guid);

				string q = crypto.Encrypt(guid, request);

				returnValue = sed.Process(k, q, out response);

				response = crypto.Decrypt(guid, response);

				sed = null;

			}
			catch (Exception e)
			{
				//Release client proxy
				sed = null;
				response = @"Communication error, " + e.Message;

				return 5;  //Indicates event or process in progress not error.

			}

			return returnValue;
		}

		/// <summary>
		/// Check if IChannel is registered
		/// </summary>
		/// <returns>IChannel registration status</returns>
		private bool IsChannelRegistered()
		{
			foreach (IChannel channel in ChannelServices.RegisteredChannels)
			{

				// A default IpcChannel is named "ipc".
				if (channel.ChannelName == "ipc")
					return true;
			}

			return false;
		}

		/// <summary>
		/// Get sed install path from the registry.
		/// </summary>
		/// <returns>Sed install path</returns>
		private string GetSedInstallPath()
		{
			string spath = null;

			try
			{
				RegistryKey rkey = null;

				// On 64-bit Windows the key is read from the 32-bit registry view. A missing key
				// or value throws and falls into the catch.
				if (Environment.Is64BitOperatingSystem)
					rkey = Registry.LocalMachine.OpenSubKey(ROOT64);
				else
					rkey = Registry.LocalMachine.OpenSubKey(ROOT32);

				spath = rkey.GetValue("Path").ToString();
			}
			catch (Exception)
			{
				spath = null;
			}

			return spath;
		}

		/// <summary>
		/// Enum Window Proc to get property info
		/// </summary>
		/// <param name="hWnd">Window handle</param>
		/// <param name="lParam">Param</param>
		/// <returns>Property status</returns>
		private int WindowEnumProc(IntPtr hWnd, int lParam)
		{
			// This must match the server's tag, so the server has to start with tag "SED2" to be
			// found.
			string pname = @"SED2" + Environment.UserDomainName + Environment.UserName;

			IntPtr val = Win32.GetProp(hWnd, pname);

			// Returning 0 stops EnumWindows at the first tagged window. The property holds the
			// server's window handle, which TagWindow stores.
			if (val.ToInt32() != 0)
			{
				_hwnd = val;
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Check to see if an instance of the module is running.
		/// </summary>
		private void GetRunningInstance()
		{

			Win32.EnumWindowsProc lpEnumFunc = new Win32.EnumWindowsProc(this.WindowEnumProc);

			// EnumWindows runs synchronously, so _hwnd is set before this returns if a tagged
			// window exists.
			Win32.EnumWindows(lpEnumFunc, 0);
		}
	}
}
