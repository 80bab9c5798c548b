using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace clSedApi
{
	/// <summary>
	/// Interprocess communication serveer
	/// </summary>
	[ComVisible(false)]
	public class InterprocessServer
	{
		private string _tag;
		private IntPtr _hwnd = IntPtr.Zero;

		public InterprocessServer()
		{

		}

		private IpcServerChannel _channel;
		/// <summary>
		/// Static so that the SingleCall objects remoting creates for each call can reach it. There
		/// is one handler per process, and the last Start wins.
		/// </summary>
		internal static MessageHandler _handler;
		private Exception _ex;

		public Exception EXCEPTION
		{

			get { return _ex; }

		}

		private void TagWindow(IntPtr hwnd, string tag)
		{

			// Stores the window's own handle under the tag, so clients enumerating windows read
			// back a non-zero value. SetProp returns 0 on failure.
			if (Win32.SetProp(hwnd, tag, (int)hwnd) == 0)
			{
				throw new Exception(@"Could not setup application identifier.");
			}

		}

		/// <summary>
		/// Start server
		/// </summary>
		/// <param name="hwnd">IntPtr</param>
		/// <param name="portName">Port name</param>
		/// <param name="objectUri">Object URI</param>
		/// <param name="handler">MessageHandler</param>
		/// <param name="tag">Tag</param>
		/// <returns>Return code indicating success or failure</returns>
		public int Start(IntPtr hwnd, string portName, string objectUri, MessageHandler handler, string tag)
		{
			// Returns 0 started, 1 no handler, 2 bad port, 3 bad URI or tagging failure, 4 channel
			// failure, 5 already running or service registration failure. Details are in EXCEPTION
			// except for 1 and the already-running 5.
			_tag = tag;

			if (handler == null) return 1;

			_handler = handler;

			if (portName == null || portName.Length == 0)
			{
				_ex = new Exception(@"Invalid port name.");
				return 2;
			}

			if (objectUri == null || objectUri.Length == 0)
			{
				_ex = new Exception(@"Invalid object URI.");
				return 3;
			}

			// A window already carrying this user's tag means another instance is serving, so this
			// one does not start.
			GetRunningInstance();

			if (!_hwnd.Equals(IntPtr.Zero))
				return 5;

			try
			{
				TagWindow(hwnd, _tag + Environment.UserDomainName + Environment.UserName);
			}
			catch (Exception e)
			{
				_ex = e;
				return 3;
			}


			IDictionary properties = new Hashtable();

			// The domain and user suffix gives a per-user pipe name, which the client rebuilds the
			// same way.
			properties["portName"] = portName + Environment.UserDomainName + Environment.UserName;

			SecurityIdentifier sidWorld = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			// Translate resolves the localized name of the Everyone group; if the result is not an
			// NTAccount, the channel keeps its default authorization.
			NTAccount everyoneAccount = sidWorld.Translate(typeof(NTAccount)) as NTAccount;
			if (everyoneAccount != null)
			{
				//Authorize the Everyone group on the channel.
				properties["authorizedGroup"] = everyoneAccount.Value;
			}

			//Do not lock the object index.
			properties["exclusiveAddressUse"] = false;

			try
			{
				_channel = new IpcServerChannel(properties, null);

				ChannelServices.RegisterChannel(_channel, false);
			}
			catch (Exception e)
			{
				_channel = null;

				_ex = e;

				return 4;
			}

			try
			{

				// SingleCall gives each call a new InterprocessCommunication, so that class must
				// keep no state between calls.
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(InterprocessCommunication), objectUri, WellKnownObjectMode.SingleCall);
			}
			catch (Exception e)
			{
				_ex = e;
				return 5;
			}

			return 0;
		}

		/// <summary>
		/// Stop server
		/// </summary>
		public void Stop()
		{

			//Stop the server channel
			if (_channel != null)
				ChannelServices.UnregisterChannel(_channel);

			_channel = null;
		}

		/// <summary>
		/// Enum Window Proc to return whether particular process is running
		/// </summary>
		/// <param name="hWnd">Window Handle</param>
		/// <param name="lParam">lParam</param>
		/// <returns>Property</returns>
		private int WindowEnumProc(IntPtr hWnd, int lParam)
		{

			string pname = _tag + Environment.UserDomainName + Environment.UserName;

			IntPtr val = Win32.GetProp(hWnd, pname);

			if (val.ToInt32() != 0)
			{
				_hwnd = val;
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Get instnce of running process
		/// </summary>
		private void GetRunningInstance()
		{

			Win32.EnumWindowsProc lpEnumFunc = new Win32.EnumWindowsProc(this.WindowEnumProc);

			Win32.EnumWindows(lpEnumFunc, 0);
		}

		/// <summary>
		/// Message class
		/// </summary>
		[ComVisible(false)]
		public class Message
		{

			public string _request;
			public string _response;

			public Message(string request)
			{

				_request = request;
			}
		}

		public delegate Int32 MessageHandler(ref Message msg);
	}

}
