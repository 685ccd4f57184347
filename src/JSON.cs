/*
 * Builds indented JSON text line by line in a StringBuilder and reads string fields back by plain
 * text search. Callers nest Open or OpenTable with a matching Close or CloseTable and call Add in
 * between. The flag first says whether the next entry needs a comma on the previous line, and
 * space holds the current tab indent. Text passed to the second constructor or to Load is marked
 * external and returned unchanged.
 */
using System;
using System.IO;
using System.Text;

namespace KSeFManager
{
	public class JSON
	{
		private StringBuilder json;
		private bool external;
		private bool first;
		private string space;

		/// <summary>
		/// Writes only the opening brace; ToString supplies the closing one, so callers never close
		/// the outermost object themselves.
		/// </summary>
		public JSON()
		{
			json = new StringBuilder();
			json.AppendLine("{");
			space = "\t";

			external = false;
			first = true;
		}
		public JSON(string content)
		{
			json = new StringBuilder();
			json.AppendLine(content);
			external = true;
			first = false;
		}

		/// <summary>
		/// With a name this starts a named member; without one it starts an element of the
		/// enclosing array.
		/// </summary>
		public void Open(string name = "")
		{
			if (!first)
			{
				// AppendLine ends every line with Environment.NewLine ("\r\n" on Windows, "\n" under
				// Mono). Removing it lets a comma follow the previous entry on the same line.
				json.Remove(json.Length - Environment.NewLine.Length, Environment.NewLine.Length);
				json.AppendLine(",");
			}
			if (name != "")
			{
				json.AppendLine(space + "\"" + name + "\": {");
			}
			else
			{
				json.AppendLine(space + "{");
			}
			space += "\t";
			first = true;
		}
		public void OpenTable(string name = "")
		{
			if (!first)
			{
				json.Remove(json.Length - Environment.NewLine.Length, Environment.NewLine.Length);
				json.AppendLine(",");
			}
			if (name != "")
			{
				json.AppendLine(space + "\"" + name + "\": [");
			}
			else
			{
				json.AppendLine(space + "[");
			}
			space += "\t";
			first = true;
		}
		/// <summary>
		/// Each Close must follow an Open, or space becomes empty and Substring(0, -1) throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public void Close()
		{
			space = space.Substring(0, space.Length - 1);
			json.AppendLine(space + "}");
			first = false;
		}
		public void CloseTable()
		{
			space = space.Substring(0, space.Length - 1);
			json.AppendLine(space + "]");
		}
		/// <summary>
		/// False, 0 and empty or whitespace-only strings are omitted unless required, but null is
		/// always written as null. For example, Add("n", 0) writes nothing, Add("n", 0, true)
		/// writes "n": 0, and Add("b", true) writes "b": "1".
		/// </summary>
		public void Add(string name, object value, bool required = false)
		{
			string v = "";

			if (value is bool)
			{
				if ((bool)value)
				{
					v = "1";
				}
				else if (required)
				{
					v = "0";
				}
			}
			else if (value is int)
			{
				if (required || (int)value != 0)
				{
					v = value.ToString();
				}
			}
			else if (value is Int64)
			{
				if (required || (Int64)value != 0)
				{
					v = value.ToString();
				}
			}
			else if (value != null)
			{
				v = value.ToString().Trim();
			}
			else
			{
				v = null;
			}

			if (!required && v == "")
			{
				return;
			}
			if (!first)
			{
				json.Remove(json.Length - Environment.NewLine.Length, Environment.NewLine.Length);
				json.AppendLine(",");
			}
			first = false;
			if (v == null)
			{
				json.AppendLine(space + "\"" + name + "\": null");
				return;
			}
			if (value is int || value is Int64)
			{
				json.AppendLine(space + "\"" + name + "\": " + v);
			}
			else
			{
				json.AppendLine(space + "\"" + name + "\": \"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
			}
		}
		public void Save(string fileName)
		{
			File.WriteAllText(fileName, ToString());
		}
		public void Load(string fileName)
		{
			json.Clear();
			json.Append(File.ReadAllText(fileName));
			external = true;
		}
		public Stream ToStream()
		{
			return null;
		}

		public override string ToString()
		{
			if (external)
			{
				return json.ToString();
			}
			else
			{
				return json.ToString() + "}";
			}
		}
		/// <summary>
		/// Matches the quoted name and a colon, with or without one space, and returns the text up
		/// to the next double quote, or null when neither pattern occurs. For "status": "ok", the
		/// offset name.Length + 4 = 10 reaches the value's opening quote, i++ gives 11, and the
		/// quote at 13 yields ok.
		/// </summary>
		public string this[string name]
		{
			get
			{
				string o = json.ToString();

				int i = o.IndexOf("\"" + name + "\":\"");
				if (i < 0)
				{
					i = o.IndexOf("\"" + name + "\": \"");
					if (i >= 0)
					{
						i += name.Length + 4;
					}
				}
				else
				{
					i += name.Length + 3;
				}
				if (i < 0)
				{
					return null;
				}
				else
				{
					i++;
				}

				int d = o.IndexOf("\"", i);

				return o.Substring(i, d - i);
			}
		}
	}
}
