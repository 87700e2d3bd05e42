// Plays the COM client's part: marks a submission and reads a response through the library's COM interfaces.
// Usage: Example.exe SUBMISSION.xml [RESPONSE.xml]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Calteto.Digest;

class Program
{
	static void Main(string[] args)
	{
		// The submission text is assigned before Generate is called, and the results are read from
		// the digest's properties only after it.
		_Digest digest = new Digest();
		digest.XML = File.ReadAllText(args[0]);
		digest.Generate();
		Console.WriteLine("DigestBase64: " + digest.DigestBase64);
		Console.WriteLine("DigestBase32: " + digest.DigestBase32);
		Console.WriteLine("IRMark: " + digest.IRMark);
		Console.WriteLine("C14NBody: " + digest.C14NBody);
		Console.WriteLine("IRMarkedDoc: " + digest.IRMarkedDoc.xml);
		// Given only a submission path, the run stops after marking; a second path adds the
		// response part.
		if (args.Length < 2)
			return;

		_Response response = new Response();
		response.XML = File.ReadAllText(args[1]);
		response.LoadResponse();
		// The tests show CheckSignature throws CryptographicException for an altered receipt or
		// certificate, which would end the run here.
		response.CheckSignature();
		Console.WriteLine("BodyHasSignature: " + response.BodyHasSignature);
		Console.WriteLine("Message: " + response.Message);
		Console.WriteLine("MessageCode: " + response.MessageCode);
		Console.WriteLine("DigestValue: " + response.DigestValue);
		Console.WriteLine("SignatureValueBase64: " + response.SignatureValueBase64);
		// The cast to Response reaches X509Certificate, whose value is wrapped in X509Certificate2
		// to print the subject.
		Console.WriteLine("X509Certificate: " + new X509Certificate2(((Response)response).X509Certificate).Subject);
		Console.WriteLine("WholeIRmarkReceipt: " + response.WholeIRmarkReceipt);
	}
}
