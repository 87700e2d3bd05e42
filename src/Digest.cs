using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;

namespace Calteto.Digest{
	#region Enums

	#endregion
	#region Interfaces used to expose members for COM Iterop
	/// <summary>
	/// COM clients bind to these GUIDs; changing them breaks existing registrations.
	/// </summary>
	[ComVisible(true)]
	[Guid("F651B23F-07FE-4836-A0AB-546A41163019")]
	public interface _Digest{
		string XML{get;set;}
		string DigestBase64{get;}
		string DigestBase32{get;}
		byte[] DigestRaw{get;}
		void Generate();
		string IRMark{get;}
		string C14NBody{get;}
		MSXML2.DOMDocument40 IRMarkedDoc{get;}
	}

	/// <summary>
	/// The COM source (events) interface of Digest; Digest raises no events.
	/// </summary>
	[ComVisible(true)]
	[Guid("5B0E8C2A-3D4F-4A61-9C7E-2F8D1B6A4E93")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface _DigestSource
	{
	}
	#endregion
	#region Classes
	[ComVisible(true)]
	[Guid("CA62C2BC-6214-4eeb-845B-6FCAFB47E00F")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(_DigestSource))]
	public class Digest:  _Digest
	{
		protected string _XML;
		protected byte[] _Digest;
		protected EvvirioXMLDocument _Doc;
		
		protected System.Collections.Hashtable _Namespaces;
		protected MSXML2.DOMDocument40Class _MSXML2Doc;
		public Digest() : base()
		{
			_Namespaces = new System.Collections.Hashtable(5);
		}
		#region Override Methods
		#endregion

		#region Properties

		public string XML { 
			get{return _XML;}
			set{_XML = value;}
		}

		/// <summary>
		/// Returns the digest value as a Base64 encoded string.
		/// </summary>
		public string DigestBase64
		{
			// Empty until Generate has succeeded.
			get
			{
				string B = String.Empty;
				if ( (_Digest != null) &&(_Digest.Length > 0) )
				{
					B = System.Convert.ToBase64String(_Digest);
				}

				return B;

			}
		}

		

		/// <summary>
		/// Returns the digest vlaue as a Base32 encoded string.
		/// </summary>
		public string DigestBase32
		{
			get
			{
				string B = String.Empty;
				if ( (_Digest != null) &&(_Digest.Length > 0) )
				{
					B = Base32.ToBase32String(_Digest);
				}

				return B;

			}
		}

		

		/// <summary>
		/// Returns the raw digest value.
		/// </summary>
		public byte[] DigestRaw
		{
			get
			{
				return _Digest; 
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Generates the Body digest.
		/// </summary>
		public void Generate()
		{
			// Cleared first so a failed Generate leaves no digest from a previous run.
			_Digest = null;
			_Doc = null;

			// An empty string is rejected the same way as null.
			if (_XML == null || _XML == String.Empty)
				throw new ArgumentNullException("XML", "Value has not been supplied");

			_Doc = new EvvirioXMLDocument(_XML);
			
			// Order matters: the digest is taken over the Body without an IRmark, and only then is
			// the IRmark inserted.
			using (MemoryStream ms = new MemoryStream() )
			{
				// StreamWriter(Stream) writes UTF-8 without a BOM; a BOM would change the bytes
				// hashed. Disposing the writer here would also close ms before hashing.
				StreamWriter writer = new StreamWriter(ms);
				writer.Write(_Doc.Body.OuterXml);
				writer.Flush();
				// Flush then rewind, or LoadInput reads nothing.
				ms.Position = 0;
				//The IRMark must be generated on the C14Nized input so create it here.
				var c14nTransform = new  XmlDsigC14NTransform(); 
				
				
				c14nTransform.LoadInput(ms);
				
				// With no name this is the CryptoConfig default hash, SHA-1 unless remapped, so a
				// 20-byte digest.
				HashAlgorithm ha = HashAlgorithm.Create();
				this._Digest = ha.ComputeHash((Stream)c14nTransform.GetOutput());

			}
			
			// SetIRmark stores the Base64 text, not the Base32 form.
			_Doc.SetIRmark(DigestBase64);
			CreateMSXML2Doc();
		}

		/// <summary>
		/// Creats a new MSXML2 doc ready to be passed off to COM
		/// </summary>
		private void CreateMSXML2Doc()
		{
			_MSXML2Doc = new MSXML2.DOMDocument40Class(); 
			// Set before loadXML so the COM document keeps the whitespace that was digested.
			_MSXML2Doc.preserveWhiteSpace = true;

			_MSXML2Doc.loadXML(_Doc.OuterXml);


		}

		
		/// <summary>
		/// Get C14N IRmark 
		/// </summary>
		public string IRMark
		{
			get
			{
				string B = string.Empty;
				if ( (_Doc != null) && (_Doc.IRmark != null) )
				{
					B = _Doc.IRmark.OuterXml;
				}

				return B;
			}
		}

		/// <summary>
		/// Returns the canonicalised Body
		/// </summary>
		public string C14NBody
		{
			// This is the Body clone as fed to the canonicaliser, not the canonical output, and
			// after Generate it holds no IRmark.
			get
			{
				string B = string.Empty;
				if ( (_Doc != null) && (_Doc.Body != null) )
				{
					B = _Doc.Body.OuterXml;
				}

				return B;
			}
		}

		/// <summary>
		/// Returns an MSXML2.DOMDocument40 instance with IRmark appended. 
		/// </summary>
		public MSXML2.DOMDocument40 IRMarkedDoc
		{
			get{return _MSXML2Doc;}
		}

		

		#endregion

		#region Nested Types
		/// <summary>
		/// Base32 encodes the input string
		/// Couls not find any exixting Base32 encoder so wrote my own.
		/// </summary>
		[ComVisible(false)]
		protected  internal class  Base32
		{
			internal const string BASE32_STRING = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

			internal static string ToBase32String(byte[] Value)
			{
				string B = string.Empty;

				StringBuilder SB = new StringBuilder();
				


				int I;

				// Each byte becomes eight '0'/'1' characters, most significant bit first; e.g. 5
				// gives "00000101". For 0 the loop never runs and the template zeros stand.
				foreach ( byte N in Value)
				{
					char[]	Byte ="00000000".ToCharArray();

					I =N;

					for(int X = Byte.Length -1; I > 0;  X--)
					{	
						Byte[X] =(I%2).ToString()[0];
						I /= 2;
					}

					SB.Append(Byte);
				}

				// Precondition: the bit count must be a multiple of five, i.e. the byte count a
				// multiple of five; 20 bytes give 160 bits and 32 characters, with no padding.
				for (I = 0; I < SB.Length ;I += 5)
				{
					string Five = SB.ToString().Substring(I, 5);
					double N = 0;

					// The first character of the group carries weight 16 and the last weight 1;
					// e.g. "00101" is 5, giving 'F'.
					for(int X = 5; X > 0; X--)
					{
						N += Int32.Parse(Five[X-1].ToString()) * Math.Pow(2, 5 - X);
					}

					B = String.Concat(B, Base32.BASE32_STRING[(int)N]);
					
				}


				return B;
			}

		}
		#endregion
	}
	#endregion





	#region Interfaces

	[ComVisible(true)]
	[Guid("2700CBDA-85FC-42b1-8A9A-42FFB9BC4C6D")]
	public interface _Response
	{
		#region Properties
		string XML{get;set;}
		#endregion
		#region Methods
		void CheckSignature();
		void LoadResponse();
		#endregion
		#region Properties
		string Message{get;}
		bool BodyHasSignature{get;}
		byte[] SignatureValue{get;}
		string SignatureValueBase64{get;}
		string X509CertificateString{get;}
		string DigestValue{get;}
		int MessageCode{get;}
		string WholeIRmarkReceipt{get;}
		#endregion

	}
	#endregion

	#region Classes
	/// <summary>
	/// Represents an in coming response XMLDocument.
	/// </summary>
	[Guid("8C56FD6C-6DB9-4180-923C-DE6BDBD4CD85")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class Response     :  _Response
	{
		protected string _XML=string.Empty;
		protected EvvirioXMLDocument _Doc;
		#region Overriden Methods
		#endregion
		#region Constructors
		public Response() : base()
		{
		}
		#endregion
		#region Properties
		public string XML {
			get{return this._XML ;}
			set{this._XML = value;}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Loads the response XML ready for checking.
		/// </summary>
		public void LoadResponse()
		{
			//Check to see if the XML is valid.
			_Doc = new EvvirioXMLDocument(_XML);
		}
		#endregion
		#region Properties
		/// <summary>
		/// Says whether the Body has an XmlDsig signature present.
		/// </summary>
		public bool BodyHasSignature
		{
			// LoadResponse must be called first; before it _Doc is null and this throws.
			get{return ! (_Doc.Signature == null);}
		}
		#endregion
		#region Methods

		/// <summary>
		/// Validates the XmlDsigs signature: the SignedInfo, canonicalised where it stands, must carry
		/// the signature of the receipt's X509 certificate, else a CryptographicException is thrown.
		/// </summary>
		public void CheckSignature()
		{
			try
			{
				
				Signature sig = new Signature();
				sig.LoadXml(this._Doc.Signature as System.Xml.XmlElement);
				
				//The SignedInfo is canonicalised on its own, with the namespaces in scope where it stands.
				XmlNode Source = ((XmlElement)this._Doc.Signature).GetElementsByTagName("SignedInfo", SignedXml.XmlDsigNamespaceUrl)[0];
				XmlDocument SignedInfo = new XmlDocument();
				SignedInfo.PreserveWhitespace = true;
				SignedInfo.AppendChild(SignedInfo.ImportNode(Source, true));
				// SignedInfo is moved into its own document, so its in-scope namespace
				// declarations are copied onto it as xmlns attributes; canonicalisation then sees
				// the same namespace context as in the receipt. The xml prefix is excluded because
				// it cannot be redeclared.
				foreach (XmlNode Namespace in Source.SelectNodes("namespace::*[name() != 'xml']"))
				{
					SignedInfo.DocumentElement.SetAttribute(Namespace.Name, Namespace.Value);
				}

				Transform C14N = sig.SignedInfo.CanonicalizationMethodObject;
				C14N.LoadInput(SignedInfo);
				// The SignatureMethod URI selects both the digest algorithm and the deformatter,
				// so both agree with the receipt.
				SignatureDescription Description = (SignatureDescription)CryptoConfig.CreateFromName(sig.SignedInfo.SignatureMethod);
				HashAlgorithm Hash = Description.CreateDigest();
				Hash.ComputeHash((Stream)C14N.GetOutput(typeof(Stream)));
				System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(this.X509Certificate);
				if (! Description.CreateDeformatter(Certificate.PublicKey.Key).VerifySignature(Hash, sig.SignatureValue))
				{
					throw new CryptographicException("The signature does not match the IRmark receipt.");
				}
			}
			catch (Exception)
			{
				throw;
			}

		}
		#endregion
		#region Properties
		/// <summary>
		/// Provides access to the X509Certificate Node.
		/// </summary>
		public string X509CertificateString
		{
			get{return _Doc.X509Certificate;}
		}

		/// <summary>
		/// Returns the XML Message.
		/// </summary>
		public string Message
		{
			get
			{
				string B = string.Empty;
				if ( _Doc != null)
				{
					B = _Doc.Message;
				}

				return B;
			}

		}


		

		/// <summary>
		/// Returns the IRmark DigestValue string as held in the body IRmarkReceipt.
		/// </summary>
		public string DigestValue
		{
			get
			{
				return _Doc.DigestValue;
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Returns the XmlDsigs X509 certificate as an opaque structure
		/// </summary>
		/// <returns>X509 certificate as an array of bytes.</returns>
		public byte[] X509Certificate
		{
			get
			{
				// With no signature this is an empty array, which cannot build a certificate in
				// CheckSignature.
				return Convert.FromBase64String(_Doc.X509Certificate);
			}
		}

		/// <summary>
		/// Returns the SignatureValue for the XmlDsigs signature as a Base64 encoded string
		/// </summary>
		public string SignatureValueBase64
		{
			get
			{
				string B  = string.Empty;
				if ( _Doc.Signature != null)
				{
					
					Signature sig = new Signature();
					sig.LoadXml(this._Doc.Signature as System.Xml.XmlElement);
					B = Convert.ToBase64String(sig.SignatureValue);
				}

				return B;
			}
			
		}

		/// <summary>
		/// Returns the signature value for the XmlDsigs signature as an opaque structure
		/// </summary>
		public byte[] SignatureValue
		{
			get
			{
				byte[] B = null;
				if ( _Doc.Signature != null)
				{
					
					Signature sig = new Signature();
					sig.LoadXml(this._Doc.Signature as System.Xml.XmlElement);
					B = sig.SignatureValue;
				}

				return B;
			}
			
		}

		
		/// <summary>
		/// Returns the HMRC Message code 
		/// </summary>
		public int MessageCode
		{
			get
			{
				return _Doc.MessageCode;
			}
		}

		/// <summary>
		/// Returns the whole IRmark node from the receipt.
		/// </summary>
		public string WholeIRmarkReceipt
		{
			get
			{
				string B = string.Empty ;
				
				if ( _Doc.Signature != null )
				{
					// Per the Signature XPath, the parent is the IRmarkReceipt element.
					B = _Doc.Signature.ParentNode.OuterXml;
				}

				return B;
			}
		}

		
		

		#endregion
		#region Nested Types
		#endregion
	}
	#endregion

	#region Utilities
	#region EvvirioXMLDocument
	[ComVisible(false)]
	public sealed class EvvirioXMLDocument : XmlDocument
	{
		/// <summary>
		/// AA
		/// </summary>
		private string EnvelopeNamespacePrefix = "AA";
		/// <summary>
		/// BB
		/// </summary>
		private string IRenvelopeNamespacePrefix = "BB";

		private string IRenvelopeNamespace= string.Empty;


		public Stack GovTalkMessageNamespaces; 
		public readonly string DocType;
		private string _XML; 
		private XmlNamespaceManager NamespaceManager; 
		private XmlNode _Body;
		private XmlNode _IRmark;
		[DllImport("kernel32.dll")]
		private static extern uint GetPrivateProfileString(
			string  lpAppName,   // Section name
			string  lpKeyName,   // Key name
			string  lpDefault,   // Default value
			System.Text.StringBuilder  lpReturnedString, // Destination
			uint  nSize,          // Size of destination buffer
			string  lpFileName    // Initialisation file name
			);
		/// <summary>
		/// Find the doc type by looking in the XML for an element which
		/// holds the doctype as it's value.  This name is extracted from
		/// the .config file will default to "Class"
		/// </summary>
		/// <returns>The class as found in the XML</returns>
		private string FindDocTypeClass()
		{
			string DocTypeElementName= System.Configuration.ConfigurationSettings.AppSettings["DOC_TYPE_ELEMENT_NAME"];
			string DocTypeClass = FindDocTypeClass(this.DocumentElement, DocTypeElementName);

			if (DocTypeClass == String.Empty)
			{
				string ExceptionString = 
					String.Format("Could not locate doc type emlement {0} in xml", DocTypeElementName);
				throw new ApplicationException(ExceptionString);
			}

			return DocTypeClass;
		}

		private string FindDocTypeClass(XmlNode n, string DocTypeElementName) 
		{ 

			string DocTypeClass = string.Empty;

			// Depth-first; the first element with the configured local name and non-empty text
			// wins. An element with empty text is passed over and the search continues.
			foreach(XmlNode child in n.ChildNodes) 
			{ 
				if (child.Name == DocTypeElementName || child.Name.EndsWith(":" + DocTypeElementName))
				{
					DocTypeClass = child.InnerText;
				}
				else
				{
					DocTypeClass = FindDocTypeClass(child, DocTypeElementName);
				}

				if(DocTypeClass != String.Empty)
				{
					break;
				}
			}

			return DocTypeClass;

		}


		private string DocTypesFileName
		{
			get
			{
				string DocTypeConfigFile = 
					System.IO.Path.Combine( 
					Environment.GetEnvironmentVariable("USERPROFILE"),  
					"Calteto-Man",
					"AMGate.ini");

				StringBuilder SB = new StringBuilder(255);

				// The path is read from the AMGATE section of AMGate.ini under the user profile,
				// up to 255 characters; a missing key yields an empty string, which File.Exists
				// rejects.
				GetPrivateProfileString("AMGATE", "DOC_TYPES_FILE", String.Empty, SB, 255, DocTypeConfigFile);

				if(SB == null || ! System.IO.File.Exists(SB.ToString()))
				{
					string ExceptionText = "Doc Types XML File Not Found";
					throw new System.IO.FileNotFoundException(ExceptionText, SB.ToString());
				}

				return SB.ToString();
			}
		}

		private void LoadNamespaces()
		{
			XmlDocument xdoc = new  XmlDocument();
			xdoc.XmlResolver = null;
			xdoc.Load(DocTypesFileName);

			GovTalkMessageNamespaces = new Stack();
			XmlNodeList Namespaces;
			
			try
			{
				// The XPaths in this class use the prefixes AA, BB, CC and dsig, so the doc types
				// file must declare them for this doctype; an undeclared prefix makes those
				// selects throw.
				NamespaceManager  = new XmlNamespaceManager(this.NameTable);
				Namespaces = xdoc.SelectNodes(String.Format("*/doctype[@name='{0}']//namespace", DocType));

				foreach(XmlNode  N in Namespaces)
				{
					GovTalkMessageNamespaces.Push(N);
					// Entries with an empty prefix are not added to the manager but are still
					// pushed and later declared on the Body.
					if (N.SelectSingleNode("prefix").InnerText.Trim() != String.Empty)
					{
						NamespaceManager.AddNamespace(N.SelectSingleNode("prefix").InnerText.Trim(), 
							N.SelectSingleNode("uri").InnerText);
					}
				}

				IRenvelopeNamespace =  xdoc.SelectSingleNode(String.Format("*/doctype[@name='{0}']/IRenvelope/namespace/uri", DocType)).InnerText;
			}
			catch (Exception exp)
			{
				string ExceptionString = String.Format("Error occured while extracting namespaces, Reason\n{0}", exp.Message);
				throw new ApplicationException(ExceptionString, exp);
			}
		}
		
		private void SetupBody()
		{
			try
			{
				
				_Body = this.SelectSingleNode("*/" + EnvelopeNamespacePrefix + ":Body", NamespaceManager);
				if ( _Body != null)
				{
					// Working on a clone keeps the added attributes out of the document.
					_Body = _Body.CloneNode(true);
					// Namespaces were pushed in file order, so popping and prepending restores
					// file order on the Body. The clone then declares them itself and
					// canonicalises as a self-contained fragment. The stack is empty afterwards.
					while (GovTalkMessageNamespaces.Count > 0)
					{
						XmlNode N = (XmlNode)GovTalkMessageNamespaces.Pop();
						XmlAttribute A = this.CreateAttribute(N.SelectSingleNode("name").InnerText);

						A.Value = N.SelectSingleNode("uri").InnerText;

						_Body.Attributes.Prepend(A);
					}
				}
			}
			catch (Exception exp)
			{
				string s = String.Format("Could not set required attributes for Body node. Reason\n{0}", exp.Message);
				throw new ApplicationException(s, exp);
			}
		}

		/// <summary>
		/// Returns the Body node.
		/// </summary>
		internal XmlNode Body
		{
			get{return this._Body;}
		}


		/// <summary>
		/// Returns the IRmark node.
		/// </summary>
		internal XmlNode IRmark
		{
			get{return _IRmark;}

		}


		

		/// <summary>
		/// Returns the value of the DigestValue held in the response
		/// </summary>
		internal string DigestValue
		{
			get
			{
				string B = string.Empty;

				if ( (_Body != null ) && (Signature != null))
				{
					XmlNode N = _Body.SelectSingleNode("CC:SuccessResponse/CC:IRmarkReceipt/dsig:Signature/dsig:SignedInfo/dsig:Reference/dsig:DigestValue",
						NamespaceManager);
					
					if (N != null)
					{
						B  = N.InnerText;
					}
				}

				return B;
			}
		}
		/// <summary>
		/// Returns the IRenvelope node.
		/// </summary>
		internal XmlNode IRenvelope
		{
			get
			{
				return _Body.SelectSingleNode(IRenvelopeNamespacePrefix + ":IRenvelope", NamespaceManager);
			}
		}

		/// <summary>
		/// Returns the Sender node.
		/// </summary>
		internal XmlNode Sender
		{
			get
			{
				return _Body.SelectSingleNode(this.IRenvelopeNamespacePrefix + ":IRenvelope/" + IRenvelopeNamespacePrefix + ":IRheader/" + IRenvelopeNamespacePrefix+ ":Sender", NamespaceManager );
			}
		}

		


		

		/// <summary>
		/// Returns the X509Certificate as a base64string
		/// </summary>
		internal string X509Certificate
		{
			get
			{
				string B = string.Empty;

				// Empty unless the receipt carries a signature.
				if ( (_Body != null ) && (Signature != null))
				{
					XmlNode N = _Body.SelectSingleNode("CC:SuccessResponse/CC:IRmarkReceipt/dsig:Signature/dsig:KeyInfo/dsig:X509Data/dsig:X509Certificate",
						NamespaceManager);
					
					if (N != null)
					{
						B  = N.InnerText;
					}
				}

				return B;
			}
		}

		/// <summary>
		/// Returns the signature node.
		/// </summary>
		internal XmlNode  Signature
		{
			get
			{
				XmlNode N = null;
				if (_Body != null)
				{
					N = _Body.SelectSingleNode("CC:SuccessResponse/CC:IRmarkReceipt/dsig:Signature", NamespaceManager);
				}

				return N;
			}	

		}


		/// <summary>
		/// return the Message string.
		/// </summary>
		internal string Message
		{
			get
			{
				string B = string.Empty;
				if ( (_Body != null ) && (Signature != null))
				{
					XmlNode N = _Body.SelectSingleNode("CC:SuccessResponse/*/CC:Message", NamespaceManager);
					
					if (N != null)
					{
						B  = N.InnerText;
					}
				}

				return B;
			}
		}

		/// <summary>
		/// Returns the value of message code
		/// </summary>
		internal int MessageCode
		{
			get
			{
				// Stays -1 when there is no Body, signature, Message or code attribute, or when
				// the code is not an integer.
				int B = -1;
				if ( (_Body != null ) && (Signature != null))
				{
					string Code =string.Empty;
					XmlNode N = _Body.SelectSingleNode("CC:SuccessResponse/*/CC:Message", NamespaceManager);
					
					if (N != null && N.Attributes["code"] != null)
					{
						Code  = N.Attributes["code"].Value;
						try
						{
							B = Int32.Parse(Code);
						}
						catch (Exception)
						{
							//return -1
						}
					}
				}

				return B;
			}

		}

		internal void SetIRmark(string DigestBase64)
		{
			XmlNode  N;
			string Prefix;
			XmlAttribute  Attrib;
			XmlNode DocumentIRenvelope;
			XmlNode DocumentBody;

			try
			{
				N = this.IRenvelope;
				Prefix = string.Empty;

				if (IRenvelopeNamespacePrefix != "BB")
				{
					Prefix = IRenvelopeNamespacePrefix;
				}

				// IRenvelopeNamespacePrefix is private and never reassigned, so Prefix stays empty
				// and IRmark is created unprefixed in the IRenvelope namespace, taking it as the
				// default namespace.
				_IRmark = N.OwnerDocument.CreateNode(XmlNodeType.Element,
					Prefix,
					"IRmark",
					IRenvelopeNamespace);

				Attrib = N.OwnerDocument.CreateAttribute("Type");
				Attrib.Value = System.Configuration.ConfigurationSettings.AppSettings["IRmark_TYPE_VALUE"];
			
				_IRmark.Attributes.Append(Attrib);

				_IRmark.InnerText = DigestBase64;

				// Sender sits at IRenvelope/IRheader/Sender, so N is IRheader and N.ParentNode is
				// the IRenvelope inside the Body clone.
				N = this.Sender.ParentNode;
				N.InsertBefore(this._IRmark, this.Sender);
				DocumentIRenvelope = this.SelectSingleNode("*/" +
					EnvelopeNamespacePrefix +
					":Body/" +
					IRenvelopeNamespacePrefix +
					":IRenvelope",
					NamespaceManager);

				DocumentBody =  this.SelectSingleNode("*/" + EnvelopeNamespacePrefix + ":Body", NamespaceManager);
				// The clone carries the new IRmark into the document itself, replacing the
				// document's IRenvelope.
				DocumentBody.ReplaceChild(N.ParentNode.CloneNode(true), DocumentIRenvelope);
				// Removing IRmark again leaves the Body clone as it was when digested, so C14NBody
				// still matches the digest.
				N.RemoveChild(this._IRmark);

			}
			catch (Exception exp)
			{
				string s = String.Format("Unabled to create IRmark node. Reason\n{0}", exp.Message);
				throw new ApplicationException(s, exp);
			}
		}



		internal EvvirioXMLDocument(string XML) : base()
		{
			// Whitespace is kept because it is part of the canonical form and so of the digest.
			this.PreserveWhitespace =true;
			this.XmlResolver = null;
			_XML = XML;
			try
			{
				this.LoadXml(_XML);
			}
			catch (Exception exp)
			{
				string s = String.Format("The supplied XML is not valid. Additional Information:-{0}{1}", Environment.NewLine, exp.Message);
				throw new ArgumentException(s, exp);
			}

			// Order is fixed: LoadNamespaces needs DocType, and SetupBody needs NamespaceManager
			// and the namespace stack.
			this.DocType = FindDocTypeClass();
			LoadNamespaces();
			SetupBody();
		}
	}
	#endregion
	#endregion
}
