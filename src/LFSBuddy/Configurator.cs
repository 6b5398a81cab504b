using System;
using System.Collections;
using System.IO;

namespace LFSBuddy
{
	/// <summary>
	/// Reads the settings file: one Key=Value a line, lines starting with '#' ignored.
	/// </summary>
	public class Configurator
	{
		Hashtable settings = new Hashtable();

		public void Load(string path)
		{
			foreach (string line in File.ReadAllLines(path))
			{
				int equal = line.IndexOf('=');
				if (line.StartsWith("#") || equal == -1)
					continue;
				settings[line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
			}
		}

		public string Get(string key)
		{
			string value = settings[key] as string;
			return value == null ? "" : value;
		}
	}
}
