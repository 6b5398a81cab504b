using System;
using System.Reflection;
using System.Text;

namespace LFSDebug
{
	/// <summary>
	/// Debug output: a decoded packet with each of its fields, or a line of text, printed when show is set.
	/// </summary>
	public class debug
	{
		public void Add(string id, object packet, Type type, bool show)
		{
			if (!show)
				return;
			StringBuilder line = new StringBuilder(id);
			foreach (FieldInfo field in type.GetFields())
			{
				line.Append(" " + field.Name + "=" + field.GetValue(packet));
			}
			Console.WriteLine(line);
		}

		public void Add(string id, string text, bool show)
		{
			if (show)
				Console.WriteLine(id + " " + text);
		}
	}
}
