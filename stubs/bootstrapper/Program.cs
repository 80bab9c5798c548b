using System;
using Microsoft.Win32;

namespace NorthwindExchangeDesktopBootstrapper
{
	/// <summary>
	/// Stand-in for the Northwind Exchange Desktop installer: it "installs" the module by writing
	/// the registry value Path that InterprocessClient reads, pointing at the module program named by
	/// the environment variable NORTHWIND_MODULE_PATH (the stand-in of stubs/NorthwindExchangeDesktop).
	/// </summary>
	class Program
	{
		private const string ROOT32 = @"SOFTWARE\Northwind Merchant Services\Northwind Exchange Desktop";
		private const string ROOT64 = @"SOFTWARE\Wow6432Node\Northwind Merchant Services\Northwind Exchange Desktop";

		static int Main()
		{
			string module = Environment.GetEnvironmentVariable("NORTHWIND_MODULE_PATH");
			if (string.IsNullOrEmpty(module))
			{
				Console.WriteLine("Bootstrapper: NORTHWIND_MODULE_PATH is not set, nothing installed");
				return 1;
			}

			string root = Environment.Is64BitOperatingSystem ? ROOT64 : ROOT32;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(root))
				key.SetValue("Path", module);
			Console.WriteLine(@"Bootstrapper: HKLM\" + root + " Path = " + module);
			return 0;
		}
	}
}
