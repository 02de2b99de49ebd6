using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading;

namespace ELREVIA.Installer.Utils
{
	/// <summary>
	/// Helper class for applications that requires to set the current culture via command line
	/// </summary>
	public static class CommandLineHelper
	{
		public static string UncheckedProfile { get; set; }

		/// <summary>
		/// Allows to set the culture of an application. For example: myApplication.exe <c>--culture "en-US" /></c>
		/// </summary>
		/// <param name="tokens">the command line tokens. Must contain "--culture"(https://en.wikipedia.org/wiki/Short_Name_Language_Code)"</param>
		public static string SetCultureFromTokens(IEnumerable<Token> tokens)
		{
			// An empty result leaves the culture unchanged. An unknown culture name makes
			// CultureInfo throw.
			string cultureInfo = GetCultureFromCommandLineTokens(tokens);
			if (string.IsNullOrEmpty(cultureInfo))
				return null;

			// Set language defined in command line being translated under resx file
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(cultureInfo);
			Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(cultureInfo);

			return cultureInfo;
		}

		/// <summary>
		/// Allows to retrieve the culture of an application from the command line. For example: myApplication.exe <c>--culture "en-US" /></c>
		/// </summary>
		/// <param name="tokens">the command line tokens. Must contain "--culture"(https://en.wikipedia.org/wiki/Short_Name_Language_Code)"</param>
		public static string GetCultureFromCommandLineTokens(IEnumerable<Token> tokens)
		{
			var cultureInfo = "";

			// The last --culture wins, and a trailing --culture with no value keeps the earlier
			// one. The next token is taken whatever its type. Count and ElementAt re-enumerate, so
			// a materialized collection keeps this cheap.
			for (int i = 0; i < tokens.Count(); i++)
			{
				var token = tokens.ElementAt(i);
				if (token.Type == TokenType.Option && token.Value == "--culture")
				{
					if (i + 1 > tokens.Count() - 1)
					{
						break;
					}
					cultureInfo = tokens.ElementAt(i + 1).Value;
				}
			}

			return cultureInfo;
		}

		/// <summary>
		/// Allows to retrieve the profile of an application from the command line. For example: myApplication.exe <c>--profile "iot-runtime-deployment" /></c>
		/// </summary>
		/// <param name="tokens">the command line tokens. Must contain "--profile"</param>
		/// <param name="availableProfiles">Contains a list of available profiles</param>
		public static string GetProfileFromCommandLineTokens(IEnumerable<Token> tokens, IEnumerable<string> availableProfiles = null)
		{
			var profileTag = "";

			for (int i = 0; i < tokens.Count(); i++)
			{
				var token = tokens.ElementAt(i);
				if (token.Type == TokenType.Option && token.Value == "--profile")
				{
					if (i + 1 > tokens.Count() - 1)
					{
						break;
					}
					profileTag = tokens.ElementAt(i + 1).Value;
				}
			}

			// Use the profile from the command line if it exists in the list of available profiles, otherwise check which profile is installed
			var retVal = availableProfiles?.FirstOrDefault(r => r == profileTag);
			retVal ??= availableProfiles?.FirstOrDefault(); // Check which profile is installed
			retVal ??= profileTag; // Fallback to the profile from the command line

			return retVal;
		}

		/// <summary>
		/// Allows to set the culture of an application. For example: myApplication.exe <c>--culture "en-US" /></c>
		/// </summary>
		/// <param name="culture">The culture specified in the command line</param>
		public static bool GetCultureFromCommandLine(out string culture)
		{
			// Parses the whole process command line rather than given tokens, and returns false
			// when --culture is absent or empty.
			var rootCommand = new RootCommand("");
			rootCommand.AddGlobalOption(new Option<string>("--culture", null));
			var context = rootCommand.Parse(Environment.CommandLine);
			culture = context.ValueForOption<string>("--culture");
			return !string.IsNullOrEmpty(culture);
		}
	}
}
