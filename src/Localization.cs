using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace clSedApi
{
	/// <summary>
	/// Localization
	/// </summary>
	class Localization
	{

		private IDictionary<string, string> EnglishStrings;
		private IDictionary<string, string> FrenchStrings;

		/// <summary>
		/// Holds the culture from before SetUICulture so that ResetUICulture can restore it; it
		/// stays null until SetUICulture runs.
		/// </summary>
		private CultureInfo savedCulture;

		/// <summary>
		/// Localization constructor
		/// </summary>
		public Localization()
		{

			CreateEnglishStrings();
			CreateFrenchStrings();
		}

		/// <summary>
		/// Set the localized resource o append to the windows 
		/// </summary>
		/// <param name="request">XML request string</param>
		public void SetUICulture(string request)
		{
			// Any failure is swallowed and leaves the culture unchanged: bad XML, no LanguageID
			// (null then throws on ToLower), or an unknown culture name. savedCulture is taken
			// first, so a later reset still works.
			try
			{

				savedCulture = Thread.CurrentThread.CurrentUICulture;

				string id = GetID(request);

				if (!string.IsNullOrEmpty(id))
				{

					Thread.CurrentThread.CurrentUICulture = new CultureInfo(id);

				}

			}
			catch
			{
			}
		}

		/// <summary>
		/// Reset the user interface string resources to their saved value.
		/// </summary>
		public void ResetUICulture()
		{
			try
			{
				if (savedCulture != null)
					Thread.CurrentThread.CurrentUICulture = savedCulture;
			}
			catch
			{
			}
		}

		private string GetID(string request)
		{

			XElement xml = XElement.Parse(request);

			// Takes the first LanguageID element at any depth. Example: "fr-FR" becomes "fr-CA",
			// "es-MX" becomes "es-PR", and "en-GB" passes through unchanged.
			string language = (string)xml.Descendants("LanguageID").FirstOrDefault();

			//Resource files for UI content require the pattern xx-YY where xx is the language and YY is the culture.
			//The language id of a culture as reported by this request is a cultural variant. We just use the root or
			//country name to specify the resource language and culture. We need the language set appropriately in
			//the resource file name before we can specify the first Install Prompt query.
			if (language.ToLower().StartsWith("es")) return @"es-PR";

			if (language.ToLower().StartsWith("fr")) return @"fr-CA";

			// Any other value goes straight to CultureInfo, which throws for an unknown name.
			return language;
		}

		private void CreateEnglishStrings()
		{

			EnglishStrings = new Dictionary<string, string>();

			EnglishStrings.Add("ContinuePrompt", "Do you want to continue?");
			EnglishStrings.Add("InstallPrompt", "Northwind Exchange Desktop is not installed. Would you like to install it?");
			EnglishStrings.Add("VerifyProblem", "Problem verifying signature.");
			EnglishStrings.Add("Yes", "Yes");
			EnglishStrings.Add("No", "No");
		}

		private void CreateFrenchStrings()
		{

			FrenchStrings = new Dictionary<string, string>();

			FrenchStrings.Add("ContinuePrompt", "Voulez-vous continuer?");
			FrenchStrings.Add("InstallPrompt", "L'installation de Northwind Exchange Desktop est introuvable. Voulez-vous l'installer maintenant?");
			FrenchStrings.Add("VerifyProblem", "Problem verifying signature.");
			FrenchStrings.Add("Yes", "Oui");
			FrenchStrings.Add("No", "Non");
		}

		/// <summary>
		/// Get localaized string
		/// </summary>
		/// <param name="s">String </param>
		/// <returns>Localized string</returns>
		public string GetLocalizedString(string s)
		{
			// Only fr-FR and fr-CA get French; every other culture, es-PR included, gets English.
			// A key present in neither table throws KeyNotFoundException.
			switch (Thread.CurrentThread.CurrentUICulture.Name.ToLower())
			{
				case @"fr-fr":
				case @"fr-ca":
					return FrenchStrings[s];
				default:
					return EnglishStrings[s];
			}
		}
	}
}
