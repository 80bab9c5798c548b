/*
 * Covers ModuleClient IDs, empty requests, Localization culture switching and Crypto round trips.
 * The assembly attribute turns off parallel runs for all test classes, since they share the
 * registry, environment variables and the thread's UI culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using clSedApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace clSedApi.Tests
{
	public class ModuleClientTests
	{
		[Fact]
		public void UniqueIdsAreNewGuids()
		{
			ModuleClient client = new ModuleClient();
			string[] ids = client.GetUniqueIds(3).Concat(new[] { client.GetUniqueID() }).ToArray();

			// Three IDs from GetUniqueIds plus one from GetUniqueID must all differ, and each must
			// parse as a Guid.
			Assert.Equal(4, ids.Distinct().Count());
			Assert.All(ids, id => Guid.Parse(id));
		}

		[Fact]
		public void EmptyRequestIsInvalid()
		{
			IModuleResponse response = new ModuleClient().GetResponse("");

			Assert.Equal(1, response.GetStatusCode());
			Assert.Equal("Invalid request data error", response.GetStatusDescription());
			// An invalid request yields empty response text, not null.
			Assert.Equal("", response.GetResponseText());
		}

		[Theory]
		[InlineData("<Request><LanguageID>fr-FR</LanguageID></Request>", "Oui")]
		[InlineData("<Request><LanguageID>es-MX</LanguageID></Request>", "Yes")]
		[InlineData("<Request><LanguageID>de-DE</LanguageID></Request>", "Yes")]
		public void LocalizationFollowsLanguageId(string request, string yes)
		{
			CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
			Localization loc = new Localization();
			// LanguageID selects the culture: fr-FR gives Oui, while es-MX and de-DE are expected
			// to fall back to Yes.
			loc.SetUICulture(request);
			string localized = loc.GetLocalizedString("Yes");
			// Must restore the culture that was active before SetUICulture, which the second
			// assert checks.
			loc.ResetUICulture();

			Assert.Equal(yes, localized);
			Assert.Equal(saved, Thread.CurrentThread.CurrentUICulture);
		}

		[Theory]
		[InlineData("not xml")]
		[InlineData("<Request><Amount>1</Amount></Request>")]
		public void LocalizationLeavesCultureWithoutLanguageId(string request)
		{
			CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
			// Set first so that an unchanged culture can be told apart from the default.
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
			try
			{
				new Localization().SetUICulture(request);
				Assert.Equal("fr-CA", Thread.CurrentThread.CurrentUICulture.Name);
			}
			finally
			{
				Thread.CurrentThread.CurrentUICulture = saved;
			}
		}

		[Fact]
		public void CryptoDecryptsOnlyWithTheSameKey()
		{
			Crypto crypto = new Crypto();
			string data = crypto.Encrypt("session-key", "<Request>héllo</Request>");

			Assert.Equal("<Request>héllo</Request>", crypto.Decrypt("session-key", data));
			// A different key must fail, and ThrowsAny also accepts subclasses of
			// CryptographicException.
			Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt("other-key", data));
		}
	}
}
