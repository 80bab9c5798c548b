using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace clSedApi
{
	/// <summary>
	/// Bootstrapper Downloader
	/// </summary>
	class Downloader
	{
		string dir = string.Empty;
		string zip = string.Empty;
		string exe = string.Empty;

		Localization _loc;
		public Downloader(Localization loc)
		{
			// Path.GetTempPath ends with a separator, so this is a fixed "bootstrapper" folder in
			// the user's temp directory.
			dir = Path.GetTempPath() + @"bootstrapper" + Path.DirectorySeparatorChar;
			zip = dir + @"NorthwindExchangeDesktopBootstrapper.zip";
			exe = dir + @"NorthwindExchangeDesktopBootstrapper.exe";
			_loc = loc;
		}

		/// <summary>
		/// Download the bootstrapper
		/// </summary>
		public void Download()
		{

			WebClient _httpDownloader = new WebClient();
			string bootstrapperName = "Bootstrapper download: ";

			try
			{

				if (!Directory.Exists(dir))
				{

					Directory.CreateDirectory(dir);

				}

				// The old zip and exe go first, because extraction throws on an existing file and
				// a stale exe must never be verified or launched.
				if (File.Exists(zip))
				{

					File.Delete(zip);

				}

				if (File.Exists(exe))
				{

					File.Delete(exe);

				}

				// Reload bypasses any cached copy, so every call fetches a fresh file.
				_httpDownloader.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
				// NORTHWIND_BOOTSTRAPPER_URL, when set, replaces the default download location.
				_httpDownloader.DownloadFile(Environment.GetEnvironmentVariable("NORTHWIND_BOOTSTRAPPER_URL") ?? "https://www.northwindexchange.example/install/northwindexchangedesktopbootstrapper.zip", zip);

			}

			catch (WebException e)
			{
				// for creating a streamreader object and reading the response sent by the server in case of problem
				if (e.Response != null)
				{
					Stream s = e.Response.GetResponseStream();
					StreamReader r = new StreamReader(s);
					r.ReadToEnd();
				}

				// Handle web exceptions specifically here.
				throw new Exception(bootstrapperName + e.Status + @" Error: " + e.ToString());
			}
			catch (Exception e)
			{
				// Every failure is rethrown as a plain Exception with the step name prefixed, and
				// the caller catches Exception.
				throw new Exception(bootstrapperName + e.ToString());
			}

			finally
			{
				_httpDownloader.Dispose();
			}

		}

		/// <summary>
		/// Run the bootstrapper
		/// </summary>
		public void Launch()
		{
			// Start returns once the process is launched. Dispose only releases the handle and
			// does not stop the bootstrapper.
			Process runBootstrapper = new Process();

			try
			{
				runBootstrapper.StartInfo.FileName = exe;
				runBootstrapper.Start();
			}
			catch (Exception e)
			{
				throw new Exception(@"Bootstrapper execution :" + e.ToString());
			}

			finally
			{
				runBootstrapper.Dispose();
				runBootstrapper = null;
			}

		}

		/// <summary>
		/// Extract the bootstrapper
		/// </summary>
		public void Extract()
		{
			try
			{
				// This throws if any entry already exists in dir; Download clears only the zip and
				// the exe.
				ZipFile.ExtractToDirectory(zip, dir);
			}
			catch (Exception e)
			{
				throw new Exception(@"Bootstrapper extract :" + e.ToString());
			}

		}

		/// <summary>
		/// Verify the bootstrapper
		/// </summary>
		/// <returns>Verification successful</returns>
		public Tuple<bool, string> Verify()
		{
			// Returns (passed, reason) with an empty reason on success; unexpected errors are
			// rethrown wrapped, and the caller reports them as install errors.
			try
			{
				//read publisher name from EXE. If we can't get it, fail verification.
				X509Certificate2 cer = null;
				try
				{
					// CreateFromSignedFile throws when the file carries no Authenticode signature.
					X509Certificate certificate = X509Certificate.CreateFromSignedFile(exe);
					cer = new X509Certificate2(certificate);
				}
				catch (Exception)
				{
					//no signature
					return new Tuple<bool, string>(false, @"No digital signature found");
				}

				//The signature must still match the file: a file changed after signing fails verification.
				Win32.WINTRUST_DATA trustData = new Win32.WINTRUST_DATA { pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.WINTRUST_FILE_INFO))) };
				// The native WINTRUST_FILE_INFO lives in memory owned here. DestroyStructure frees
				// the marshalled path string before FreeHGlobal releases the block.
				Marshal.StructureToPtr(new Win32.WINTRUST_FILE_INFO { pcwszFilePath = exe }, trustData.pFile, false);
				uint trust = Win32.WinVerifyTrust(IntPtr.Zero, Win32.WINTRUST_ACTION_GENERIC_VERIFY_V2, trustData);
				Marshal.DestroyStructure(trustData.pFile, typeof(Win32.WINTRUST_FILE_INFO));
				Marshal.FreeHGlobal(trustData.pFile);

				// Only a bad digest fails at this point; any other WinVerifyTrust result falls
				// through to the chain checks.
				if (trust == Win32.TRUST_E_BAD_DIGEST)
					return new Tuple<bool, string>(false, @"Bootstrapper signature verification failed: the file does not match its digital signature");

				if (cer != null)
				{
					bool built = false;
					//build certificate chain for verification
					X509Chain chain = new X509Chain();
					// Revocation is not checked, the five-minute timeout bounds URL retrieval, and
					// issuer validity periods need not nest.
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 5, 0);
					chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeNested;
					built = chain.Build(cer);

					string initialVerificationMessage = string.Empty;

					//If we couldn't build the chain, verification failed.
					if (built)
					{
						string pubname = cer.SubjectName != null ? cer.SubjectName.Name : "Publisher string is null";

						//Pass/fail based on name alone.
						if (cer.GetNameInfo(X509NameType.SimpleName, false) == "Northwind Merchant Services Ltd")
							return new Tuple<bool, string>(true, string.Empty);
						else
							return new Tuple<bool, string>(false, "Invalid name string:" + pubname);
					}
					else
					{
						//Case of building chain failed.
						//For Authenticode files this can happen because the end date in the certificate is after the signing data of the document.
						bool performedOurValidation = PerformOurValidation(chain.ChainElements);

						//Our validation failed. Prompt user.
						if (!performedOurValidation)
						{

							X509ChainStatus[] chainStatus = chain.ChainStatus;

							StringBuilder sb = new StringBuilder();
							X509ChainElementEnumerator x509ChainEnumerator = chain.ChainElements.GetEnumerator();
							while (x509ChainEnumerator.MoveNext())
							{
								X509ChainElement x509ChainElement = x509ChainEnumerator.Current;
								foreach (X509ChainStatus status in x509ChainElement.ChainElementStatus)
								{
									sb.AppendFormat("{0} - {1}", status.Status, status.StatusInformation);
								}
							}

							foreach (X509ChainStatus chainStat in chainStatus)
							{
								sb.AppendFormat("{0} - {1}", chainStat.Status, chainStat.StatusInformation);
							}

							// When the fallback rejects the chain the user decides; any answer
							// other than No, including closing the dialog, accepts the file.
							using (tordalorMessagBox f = new tordalorMessagBox())
							{
								f.Message = _loc.GetLocalizedString("VerifyProblem") + sb.ToString() + _loc.GetLocalizedString("ContinuePrompt");
								f.Yes = _loc.GetLocalizedString("Yes");
								f.No = _loc.GetLocalizedString("No");

								if (f.ShowDialog() == DialogResult.No)
								{
									return new Tuple<bool, string>(false, @"Authenticode Verification Error. " + sb.ToString() + @"Publisher : " + initialVerificationMessage + @"Valid From :" + cer.GetEffectiveDateString() + @"Valid To :" + cer.GetExpirationDateString() + @"Issued By :" + cer.Issuer);
								}

								return new Tuple<bool, string>(true, string.Empty);
							}

						}

						//Our validation succeeded.

						return new Tuple<bool, string>(true, string.Empty);

					}



				}
				else
				{
					return new Tuple<bool, string>(false, @"Bootstrapper signature verification failed: Null certificate object");
				}
			}
			catch (Exception e)
			{
				throw new Exception(@"Bootstrapper signature verification failed:" + e.ToString());
			}
		}

		/// <summary>
		/// Does our own validation on the certificate chain from the EXE. Checks that the first built OK, and that the last chain 
		/// element is signed by the expected publisher.
		/// </summary>
		/// <param name="chainElements"></param>
		/// <returns></returns>
		private bool PerformOurValidation(X509ChainElementCollection chainElements)
		{
			try
			{
				//Check the first certificate for errors
				foreach (X509ChainStatus chainStatus in chainElements[0].ChainElementStatus)
				{
					if (chainStatus.Status != X509ChainStatusFlags.NoError && chainStatus.Status != X509ChainStatusFlags.NotTimeNested)
						return false;
				}
				//Check that the root certificate is something signed by the publisher.
				if (!chainElements[chainElements.Count - 1].Certificate.SubjectName.Name.Contains("Northwind Merchant Services Ltd"))
					return false;
				//Check that the root certificate built OK
				foreach (X509ChainStatus chainStatus in chainElements[chainElements.Count - 1].ChainElementStatus)
				{
					if (chainStatus.Status != X509ChainStatusFlags.NoError && chainStatus.Status != X509ChainStatusFlags.NotTimeNested)
						return false;
				}
			}
			catch
			{
				return false; //Forget checking for errors. We don't know how to reference the collection, so something's wrong.
			}

			return true;
		}
	}
}
