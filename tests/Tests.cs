/*
 * Tests the digest and response classes with xUnit, using sample files that sit beside the test
 * assembly. Each test first points the process-wide USERPROFILE at a fresh temporary profile
 * holding AMGate.ini, because Generate fails without that file. The digest tests check the
 * computed digest against independently worked values, and check the errors for missing,
 * unparseable, incomplete or unknown-type submissions. The response tests check what is read from
 * a signed receipt, and that tampering makes CheckSignature throw.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using Calteto.Digest;
using Xunit;

namespace Calteto.Digest.Tests
{
	public class DigestTests
	{
		/// <summary>
		/// Folder of the test assembly, where the sample XML files and DocTypes.xml are expected to
		/// be.
		/// </summary>
		internal static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Points USERPROFILE at a new folder whose Calteto-Man\AMGate.ini names the shipped doc types file; with no ini where asked.
		/// </summary>
		internal static void UseProfile(bool withIni = true)
		{
			// A random folder name gives each call its own profile, so an ini written by an
			// earlier call is never picked up.
			string profile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(profile, "Calteto-Man"));
			if (withIni)
				File.WriteAllText(Path.Combine(profile, "Calteto-Man", "AMGate.ini"),
					"[AMGATE]\nDOC_TYPES_FILE=" + Path.Combine(Here, "DocTypes.xml") + "\n");
			// USERPROFILE is set only once the folder is filled, and it replaces whatever the
			// previous call set for the whole process.
			Environment.SetEnvironmentVariable("USERPROFILE", profile);
		}

		internal static string Sample(string name)
		{
			return File.ReadAllText(Path.Combine(Here, name));
		}

		[Fact]
		public void MarksASubmission()
		{
			UseProfile();
			_Digest digest = new Digest();
			digest.XML = Sample("submission.xml");
			digest.Generate();

			// Computed outside the code: the Body of submission.xml, given the envelope's xmlns, through
			// `xmllint --c14n body.xml | openssl sha1 -binary`, then base64 and base32 of those bytes.
			Assert.Equal("BI4KNUKjCl4VtaTZDNmZGVv98eE=", digest.DigestBase64);
			Assert.Equal("ASHAUNKCUMFF4FNVUTMQZWMZDFN734PB", digest.DigestBase32);
			Assert.Equal("<IRmark Type=\"generic\" xmlns=\"http://www.govtalk.gov.uk/taxation/CT/5\">BI4KNUKjCl4VtaTZDNmZGVv98eE=</IRmark>", digest.IRMark);
			// In the marked document the IRmark sits just before Sender and carries no xmlns,
			// unlike the standalone IRMark string.
			Assert.Contains("<IRmark Type=\"generic\">BI4KNUKjCl4VtaTZDNmZGVv98eE=</IRmark><Sender>Company</Sender>", digest.IRMarkedDoc.xml);

			// C14NBody is the Body that was digested: whole, and without the IRmark.
			XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
			// Canonicalising C14NBody again and hashing it must reproduce DigestRaw, which shows
			// that C14NBody is exactly the text that was digested.
			c14n.LoadInput(new MemoryStream(Encoding.UTF8.GetBytes(digest.C14NBody)));
			Assert.Equal(digest.DigestRaw, SHA1.Create().ComputeHash((Stream)c14n.GetOutput()));
		}

		[Fact]
		public void RefusesXmlItCannotMark()
		{
			UseProfile();
			Digest digest = new Digest();
			// No XML gives ArgumentNullException, an unclosed element gives ArgumentException, and
			// well-formed XML with no Body gives ApplicationException.
			Assert.Throws<ArgumentNullException>(() => digest.Generate());
			digest.XML = "<GovTalkMessage>";
			Assert.Throws<ArgumentException>(() => digest.Generate());
			digest.XML = "<GovTalkMessage><Header/></GovTalkMessage>";
			Assert.Throws<ApplicationException>(() => digest.Generate());
		}

		[Fact]
		public void NeedsItsSettingsFiles()
		{
			Digest digest = new Digest();
			digest.XML = Sample("submission.xml");
			// The profile changes after XML is assigned, so the missing ini only surfaces when
			// Generate runs, as FileNotFoundException.
			UseProfile(false);
			Assert.Throws<FileNotFoundException>(() => digest.Generate());

			UseProfile();
			// With the settings back in place, an unknown document class name still makes Generate
			// throw ApplicationException.
			digest.XML = digest.XML.Replace("HMRC-CT-CT600", "HMRC-UNKNOWN");
			Assert.Throws<ApplicationException>(() => digest.Generate());
		}
	}

	public class ResponseTests
	{
		[Fact]
		public void ReadsTheReceipt()
		{
			DigestTests.UseProfile();
			_Response response = new Response();
			response.XML = DigestTests.Sample("response.xml");
			response.LoadResponse();
			response.CheckSignature();

			Assert.True(response.BodyHasSignature);
			Assert.Equal(0, response.MessageCode);
			Assert.StartsWith("HMRC has received the HMRC-CT-CT600 document", response.Message);
			// The receipt's DigestValue matches the digest of submission.xml asserted in
			// MarksASubmission.
			Assert.Equal("BI4KNUKjCl4VtaTZDNmZGVv98eE=", response.DigestValue);
			Assert.StartsWith("Ah+qE9I52uHBQjmI", response.SignatureValueBase64);
			// SignatureValue holds the decoded bytes of SignatureValueBase64.
			Assert.Equal(Convert.FromBase64String(response.SignatureValueBase64), response.SignatureValue);
			Assert.StartsWith("MIICPDCCAaWgAwIBAgIU", response.X509CertificateString);
			Assert.Contains("CN=IRmark Receipt Test", new X509Certificate2(((Response)response).X509Certificate).Subject);
			Assert.StartsWith("<IRmarkReceipt xmlns=\"http://www.inlandrevenue.gov.uk/SuccessResponse\">", response.WholeIRmarkReceipt);
			Assert.EndsWith("</IRmarkReceipt>", response.WholeIRmarkReceipt);
		}

		[Fact]
		public void CheckSignatureThrowsOnABadCertificateOrAnAlteredReceipt()
		{
			DigestTests.UseProfile();
			Response response = new Response();
			// Truncating the certificate's base64 does not stop LoadResponse; the failure only
			// appears in CheckSignature.
			response.XML = DigestTests.Sample("response.xml").Replace("MIICPDCCAaWgAwIBAgIU", "AAAA");
			response.LoadResponse();
			Assert.Throws<CryptographicException>(() => response.CheckSignature());

			// The receipt's signature no longer matches once the IRmark it holds is altered.
			response.XML = DigestTests.Sample("response.xml").Replace("BI4KNUKjCl4VtaTZDNmZGVv98eE=</dsig:DigestValue>", "AI4KNUKjCl4VtaTZDNmZGVv98eE=</dsig:DigestValue>");
			// Reloading after XML is replaced makes the next check use the new text.
			response.LoadResponse();
			Assert.Throws<CryptographicException>(() => response.CheckSignature());
		}

		[Fact]
		public void AResponseWithNoReceiptHasNoSignature()
		{
			DigestTests.UseProfile();
			Response response = new Response();
			// A submission has no receipt, so BodyHasSignature is false, Message is empty and
			// MessageCode is -1, all without calling CheckSignature.
			response.XML = DigestTests.Sample("submission.xml");
			response.LoadResponse();
			Assert.False(response.BodyHasSignature);
			Assert.Equal(String.Empty, response.Message);
			Assert.Equal(-1, response.MessageCode);
		}
	}
}
