using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ELREVIA.Installer;

namespace ELREVIA.Installer.WPF.Utils
{
	public static class UserEnvironmentVariables
	{
		/// <summary>
		/// The user's variables are exported to a serialized file. These values are applied when a installation is running in administrator rights.
		/// For example the path to the ELREVIA Store can refer to the installed user´s folder (e.g. %USERPROFILE%\Store)
		/// </summary>
		/// <param name="filePath"></param>
		public static void SerializeUserEnvironmentVariables(string filePath)
		{
			// Captures the current user's values so an elevated installation can apply them. An
			// unset variable is stored with a null Value.
			var userEnvironmentVariables = new List<string> { "USERPROFILE", "LOCALAPPDATA", "TEMP", "TMP", "USERNAME" };
			var vars = new List<UserVariable>();

			foreach (var v in userEnvironmentVariables)
			{
				vars.Add(new UserVariable { Name = v, Value = Environment.GetEnvironmentVariable(v) });
			}

			vars.Add(new UserVariable { Name = "DESKTOP", Value = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) });
			vars.Add(new UserVariable { Name = "DESKTOPDIRECTORY", Value = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) });
			vars.Add(new UserVariable { Name = "APP_DATA_ELREVIA", Value = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) });

			// The file holds Base64 of the UTF-8 XML of the list, so a reader must decode the
			// Base64 before deserializing List<UserVariable>.
			XmlSerializer ser = new XmlSerializer(typeof(List<UserVariable>));
			var stream = new MemoryStream();
			ser.Serialize(stream, vars);
			stream.Position = 0;
			StreamReader sr = new StreamReader(stream);
			string xml = sr.ReadToEnd();
			sr.Close();

			var encodedXml = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

			File.WriteAllText(filePath, encodedXml);
		}

		/// <summary>
		/// XmlSerializer needs this to be a public type with public settable properties.
		/// </summary>
		public class UserVariable
		{
			public string Name { get; set; }

			public string Value { get; set; }
		}
	}
}
