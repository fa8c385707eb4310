using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SmartSystemXmlTool
{
	/// <summary>
	/// Loads one XML document, answers XPath queries over it, and expands a template over it:
	/// every %Name% left in the template is replaced by the value that Name gives in the document.
	/// In simple XML (a device asset message of Subsystem, Group and Field elements, each named by
	/// its Name attribute) Name is a field's name, and the value is the text of the first Field of
	/// that name in document order; when several fields share a name, it may be qualified by the
	/// names of the groups and subsystem above it, separated by backslashes, as in
	/// %SS_Client\Identity\Hostname%. In raw XML (any other document) Name is an element's name,
	/// and the value is the text of the first element of that name. Where the template is XML (it
	/// starts with '&lt;') the values are escaped for it. A macro whose value is not found is left
	/// as it is and the expansion reports UnresolvedMacro; a document that is not loaded leaves the
	/// template whole and reports NotLoaded or InvalidXml. GetExpandedString always gives the text.
	/// </summary>
	public class Parser
	{
		public enum StatusValue
		{
			NoError,
			NotLoaded,
			InvalidXml,
			UnresolvedMacro
		}

		private XmlDocument m_Document;
		private StatusValue m_LoadStatus = StatusValue.NotLoaded;
		private string m_sExpanded;

		public Parser()
		{
		}

		public Parser(string xml)
		{
			LoadXML(xml);
		}

		public StatusValue LoadFile(string path)
		{
			return Load(delegate(XmlDocument document) { document.Load(path); });
		}

		public StatusValue LoadXML(string xml)
		{
			if (xml == null)
			{
				m_Document = null;
				return m_LoadStatus = StatusValue.NotLoaded;
			}
			return Load(delegate(XmlDocument document) { document.LoadXml(xml); });
		}

		private delegate void Loader(XmlDocument document);

		private StatusValue Load(Loader loader)
		{
			m_Document = new XmlDocument();
			try
			{
				loader(m_Document);
				m_LoadStatus = StatusValue.NoError;
			}
			catch (Exception)
			{
				m_Document = null;
				m_LoadStatus = StatusValue.InvalidXml;
			}
			return m_LoadStatus;
		}

		/// <summary>
		/// The text of the first node the XPath expression selects, or null when none does.
		/// </summary>
		public string findString(string xpath)
		{
			XmlNode node = findNode(xpath);
			return node == null ? null : node.InnerText;
		}

		public XmlNode findNode(string xpath)
		{
			return m_Document == null ? null : m_Document.SelectSingleNode(xpath);
		}

		public string GetXmlString()
		{
			return m_Document == null ? null : m_Document.OuterXml;
		}

		public StatusValue expandOverSimpleXml(string template)
		{
			return expand(template, true);
		}

		public StatusValue expandOverRawXml(string template)
		{
			return expand(template, false);
		}

		public string GetExpandedString()
		{
			return m_sExpanded;
		}

		private StatusValue expand(string template, bool simpleXml)
		{
			m_sExpanded = template;
			if (m_LoadStatus != StatusValue.NoError || template == null)
			{
				return m_LoadStatus == StatusValue.NoError ? StatusValue.NotLoaded : m_LoadStatus;
			}
			bool isXml = template.TrimStart().StartsWith("<");
			StatusValue status = StatusValue.NoError;
			m_sExpanded = Regex.Replace(template, "%([^%<>\r\n]+)%", delegate(Match macro)
			{
				XmlNode node = simpleXml ? findField(macro.Groups[1].Value) : findElement(macro.Groups[1].Value);
				if (node == null)
				{
					status = StatusValue.UnresolvedMacro;
					return macro.Value;
				}
				return isXml ? escape(node.InnerText) : node.InnerText;
			});
			return status;
		}

		private XmlNode findField(string name)
		{
			string[] names = name.Split('\\');
			foreach (XmlNode field in m_Document.GetElementsByTagName("Field"))
			{
				XmlNode node = field;
				int i = names.Length - 1;
				while (i >= 0 && node is XmlElement && ((XmlElement)node).GetAttribute("Name") == names[i])
				{
					node = node.ParentNode;
					i--;
				}
				if (i < 0)
				{
					return field;
				}
			}
			return null;
		}

		private XmlNode findElement(string name)
		{
			XmlNodeList elements = m_Document.GetElementsByTagName(name);
			return elements.Count == 0 ? null : elements[0];
		}

		private static string escape(string text)
		{
			StringBuilder escaped = new StringBuilder(text);
			return escaped.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;").ToString();
		}
	}
}
