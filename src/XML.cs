using System.Security;
using System.Text;

namespace KSeFManager
{
	/// <summary>
	/// Builds XML text line by line with tab indentation, as JSON does.
	/// </summary>
	public class XML
	{
		private StringBuilder xml;
		private string space;

		public XML()
		{
			xml = new StringBuilder();
			xml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
			space = "";
		}

		/// <summary>
		/// The attributes come as name and value pairs.
		/// </summary>
		public void Open(string name, params string[] attributes)
		{
			xml.Append(space + "<" + name);
			for (int i = 0; i + 1 < attributes.Length; i += 2)
			{
				xml.Append(" " + attributes[i] + "=\"" + SecurityElement.Escape(attributes[i + 1]) + "\"");
			}
			xml.AppendLine(">");
			space += "\t";
		}
		public void Add(string name, string value)
		{
			xml.AppendLine(space + "<" + name + ">" + SecurityElement.Escape(value) + "</" + name + ">");
		}
		public void Close(string name)
		{
			space = space.Substring(0, space.Length - 1);
			xml.AppendLine(space + "</" + name + ">");
		}

		public override string ToString()
		{
			return xml.ToString();
		}
	}
}
