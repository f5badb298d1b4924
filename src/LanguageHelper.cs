/*
 * Maps the device language reported by EmbeddedHelper to the code string used elsewhere, with
 * English as the fallback for Unknown and for every language not listed.
 */
using UnityEngine;

public class LanguageHelper {

	/// <summary>
	/// Consumers must compare the results as exact strings: most are two uppercase letters, but
	/// Portuguese gives "PT-BR" and the Chinese variants give the mixed-case "ZH-Hans" and
	/// "ZH-Hant".
	/// </summary>
	public static string GetLanguageCodeFromSystemLanguage() {
		SystemLanguage language	= EmbeddedHelper.GetDeviceLanguage();
		// The initial value is overwritten in every branch below, including default.
		string languageCode = "EN";

		switch(language) {
			case SystemLanguage.Czech:
				languageCode = "CS";
				break;
			case SystemLanguage.German:
				languageCode = "DE";
				break;
			case SystemLanguage.English:
				languageCode = "EN";
				break;
			case SystemLanguage.Spanish:
				languageCode = "ES";
				break;
			case SystemLanguage.French:
				languageCode = "FR";
				break;
			case SystemLanguage.Italian:
				languageCode = "IT";
				break;
			case SystemLanguage.Japanese:
				languageCode = "JA";
				break;
			case SystemLanguage.Korean:
				languageCode = "KO";
				break;
			case SystemLanguage.Dutch:
				languageCode = "NL";
				break;
			case SystemLanguage.Polish:
				languageCode = "PL";
				break;
			case SystemLanguage.Portuguese:
				languageCode = "PT-BR";
				break;
			case SystemLanguage.Russian:
				languageCode = "RU";
				break;
			case SystemLanguage.Swedish:
				languageCode = "SV";
				break;
			case SystemLanguage.Turkish:
				languageCode = "TR";
				break;
			case SystemLanguage.ChineseSimplified:
				languageCode = "ZH-Hans";
				break;
			case SystemLanguage.ChineseTraditional:
				languageCode = "ZH-Hant";
				break;
			case SystemLanguage.Afrikaans:
				languageCode = "AF";
				break;
			case SystemLanguage.Arabic:
				languageCode = "AR";
				break;
			case SystemLanguage.Basque:
				languageCode = "EU";
				break;
			case SystemLanguage.Belarusian:
				languageCode = "BY";
				break;
			case SystemLanguage.Bulgarian:
				languageCode = "BG";
				break;
			case SystemLanguage.Catalan:
				languageCode = "CA";
				break;
			case SystemLanguage.Danish:
				languageCode = "DA";
				break;
			case SystemLanguage.Estonian:
				languageCode = "ET";
				break;
			case SystemLanguage.Faroese:
				languageCode = "FO";
				break;
			case SystemLanguage.Finnish:
				languageCode = "FI";
				break;
			case SystemLanguage.Greek:
				languageCode = "EL";
				break;
			case SystemLanguage.Hebrew:
				// Hebrew yields "IW" here, as written.
				languageCode = "IW";
				break;
			case SystemLanguage.Hungarian:
				languageCode = "HU";
				break;
			case SystemLanguage.Icelandic:
				languageCode = "IS";
				break;
			case SystemLanguage.Indonesian:
				// Indonesian yields "IN" here, as written.
				languageCode = "IN";
				break;
			case SystemLanguage.Latvian:
				languageCode = "LV";
				break;
			case SystemLanguage.Lithuanian:
				languageCode = "LT";
				break;
			case SystemLanguage.Norwegian:
				languageCode = "NO";
				break;
			case SystemLanguage.Romanian:
				languageCode = "RO";
				break;
			case SystemLanguage.SerboCroatian:
				languageCode = "SH";
				break;
			case SystemLanguage.Slovak:
				languageCode = "SK";
				break;
			case SystemLanguage.Slovenian:
				languageCode = "SL";
				break;
			case SystemLanguage.Thai:
				languageCode = "TH";
				break;
			case SystemLanguage.Ukrainian:
				languageCode = "UK";
				break;
			case SystemLanguage.Vietnamese:
				languageCode = "VI";
				break;
			// Unknown is listed on its own but gives the same result as the default branch.
			case SystemLanguage.Unknown:
				languageCode = "EN";
				break;
			default:
				languageCode = "EN";
				break;
		}

		return languageCode;
	}
}
