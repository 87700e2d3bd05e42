// Stand-in for MSXML 4.0's COM interop (there is no COM here): the members the library
// and its caller use, backed by System.Xml.
using System.Xml;

namespace MSXML2
{
	public interface DOMDocument40
	{
		bool preserveWhiteSpace{get;set;}
		bool loadXML(string bstrXML);
		string xml{get;}
	}

	public class DOMDocument40Class : DOMDocument40
	{
		private XmlDocument _Doc = new XmlDocument();

		public bool preserveWhiteSpace
		{
			get{return _Doc.PreserveWhitespace;}
			set{_Doc.PreserveWhitespace = value;}
		}

		/// <summary>
		/// Loads the document from a string; false where it does not parse.
		/// </summary>
		public bool loadXML(string bstrXML)
		{
			try
			{
				_Doc.LoadXml(bstrXML);
				return true;
			}
			catch (XmlException)
			{
				return false;
			}
		}

		public string xml
		{
			get{return _Doc.OuterXml;}
		}
	}
}
