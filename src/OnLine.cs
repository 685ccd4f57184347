/*
 * Sends requests to the KSeF online API. Each method builds a body with JSON or XML, sends it
 * through Utils.HTTPSRequest to a path under KSEF_URI, and wraps the reply text in JSON(content),
 * so callers read it verbatim or pull string fields with the indexer. The Init methods take a
 * challenge string and, for the token variant, its timestamp. AuthorisationChallenge and the Init
 * methods pass no session header, while the other calls pass a token in a SessionToken header.
 * KSEF_URI is read from the environment once per process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace KSeFManager
{
	internal class OnLine
	{
		private static readonly string KSEF_URI = Environment.GetEnvironmentVariable("KSEF_URI") ?? "https://ksef.mf.gov.pl";
		/// <summary>
		/// Calls made before a session exists pass null instead of this collection.
		/// </summary>
		private WebHeaderCollection Header(string token)
		{
			return new WebHeaderCollection() { { "SessionToken", token } };
		}

		public static string IdentifierTypeNIP = "onip";
		public static string IdentifierTypePESEL = "pesel";

		/// <summary>
		/// Roles come as one space-separated string, and each becomes an object whose roleType and
		/// roleDescription are both the role. Consecutive spaces give an empty role, which Add
		/// omits, leaving an empty object; "a  b" yields three list entries.
		/// </summary>
		public JSON GenerateToken(string token, string description, string roles)
		{
			JSON json = new JSON();

			json.Open("generateToken");
			json.OpenTable("credentialsRoleList");
			foreach (string role in roles.Split(' '))
			{
				json.Open();
				json.Add("roleType", role);
				json.Add("roleDescription", role);
				json.Close();
			}
			json.CloseTable();
			json.Add("description", description);
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Credentials/GenerateToken", "POST", "application/json", json.ToString(), Header(token)));
		}
		/// <summary>
		/// Uses the same role list as GenerateToken, after a nested credentialsIdentifier object
		/// holding the grantee's identifier and type.
		/// </summary>
		public JSON CredentialsGrant(string token, string identifier, string type, string description, string roles)
		{
			JSON json = new JSON();

			json.Open("grantCredentials");
			json.Open("credentialsIdentifier");
			json.Add("identifier", identifier);
			json.Add("type", type);
			json.Close();
			json.Add("description", description);
			json.OpenTable("credentialsRoleList");
			foreach (string role in roles.Split(' '))
			{
				json.Open();
				json.Add("roleType", role);
				json.Add("roleDescription", role);
				json.Close();
			}
			json.CloseTable();
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Credentials/Grant", "POST", "application/json", json.ToString(), Header(token)));
		}
		public JSON Revoke(string token, string identifier, string type, string roles)
		{
			JSON json = new JSON();

			json.Open("revokeCredentials");
			json.Open("credentialsIdentifier");
			json.Add("identifier", identifier);
			json.Add("type", type);
			json.Close();
			// Role entries in a revoke request carry only roleType.
			json.OpenTable("credentialsRoleList");
			foreach (string role in roles.Split(' '))
			{
				json.Open();
				json.Add("roleType", role);
				json.Close();
			}
			json.CloseTable();
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Credentials/Revoke", "POST", "application/json", json.ToString(), Header(token)));
		}
		/// <summary>
		/// The token is named by its number together with the identifier and type of its source.
		/// </summary>
		public JSON RevokeToken(string token, string identifier, string type, string tokenNumber)
		{
			JSON json = new JSON();

			json.Open("revokeToken");
			json.Open("sourceTokenIdentifier");
			json.Add("identifier", identifier);
			json.Add("type", type);
			json.Close();
			json.Add("tokenNumber", tokenNumber);
			json.Close();

			// The request body is also written to a file named input in the working directory,
			// replacing any earlier copy.
			File.WriteAllText("input", json.ToString());
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Credentials/RevokeToken", "POST", "application/json", json.ToString(), Header(token)));
		}
		/// <summary>
		/// Every criterion is fixed, so only the session token varies between calls.
		/// </summary>
		public JSON QueryCredentialSync(string token)
		{
			JSON json = new JSON();

			json.Open("queryCriteria");
			json.Add("type", "list_all");
			json.Add("queryCredentialsTypeResultType", "all");
			json.Add("queryCredentialsScopeResultType", "current");
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Query/Credential/Sync", "POST", "application/json", json.ToString(), Header(token)));
		}
		public JSON QueryInvoiceSync(string token, string subject, DateTime fromDate, DateTime toDate)
		{
			JSON json = new JSON();

			json.Open("queryCriteria");
			json.Add("subjectType", subject);
			json.Add("type", "incremental");
			// The value is converted to UTC, and a fixed milliseconds-and-Z suffix is appended.
			json.Add("acquisitionTimestampThresholdFrom", fromDate.ToUniversalTime().ToString("s").Replace(' ', 'T') + ".000Z");
			json.Add("acquisitionTimestampThresholdTo", toDate.ToUniversalTime().ToString("s").Replace(' ', 'T') + ".000Z");
			json.Close();

			// The query string asks for page offset 0 with page size 100; no further pages are
			// requested here.
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Query/Invoice/Sync?PageSize=100&PageOffset=0", "POST", "application/json", json.ToString(), Header(token)));
		}

		public JSON AuthorisationChallenge(string identifier, string type)
		{
			JSON json = new JSON();

			json.Open("contextIdentifier");
			json.Add("identifier", identifier);
			json.Add("type", type);
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Session/AuthorisationChallenge", "POST", "application/json", json.ToString(), null));
		}
		/// <summary>
		/// Builds the InitSessionSignedRequest XML with the challenge, the identifier and a fixed
		/// form code, then has XadesBes.Sign sign it with idCertificate. The signed text is sent as
		/// application/octet-stream. Each XML Close names the element it ends and must match the
		/// innermost open one.
		/// </summary>
		public JSON InitSessionSigned(string challenge, string identifier, string idCertificate)
		{
			XML xml = new XML();

			xml.Open("ns3:InitSessionSignedRequest",
				"xmlns", "http://ksef.mf.gov.pl/schema/gtw/svc/online/types/2021/10/01/0001",
				"xmlns:ns2", "http://ksef.mf.gov.pl/schema/gtw/svc/types/2021/10/01/0001",
				"xmlns:ns3", "http://ksef.mf.gov.pl/schema/gtw/svc/online/auth/request/2021/10/01/0001");
			xml.Open("ns3:Context");
			xml.Add("Challenge", challenge);
			xml.Open("Identifier", "xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance", "xsi:type", "ns2:SubjectIdentifierByCompanyType");
			xml.Add("ns2:Identifier", identifier);
			xml.Close("Identifier");
			xml.Open("DocumentType");
			xml.Add("ns2:Service", "KSeF");
			xml.Open("ns2:FormCode");
			xml.Add("ns2:SystemCode", "FA (2)");
			xml.Add("ns2:SchemaVersion", "1-0E");
			xml.Add("ns2:TargetNamespace", "http://crd.gov.pl/wzor/2023/06/29/12648/");
			xml.Add("ns2:Value", "FA");
			xml.Close("ns2:FormCode");
			xml.Close("DocumentType");
			xml.Add("Type", "SerialNumber");
			xml.Close("ns3:Context");
			xml.Close("ns3:InitSessionSignedRequest");

			XadesBes xadesBes = new XadesBes();
			string buffer = xadesBes.Sign(xml.ToString(), idCertificate);

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Session/InitSigned", "POST", "application/octet-stream", buffer, null));
		}
		/// <summary>
		/// Instead of a signature, this variant encrypts "token|milliseconds" with an embedded RSA
		/// public key and sends the Base64 ciphertext in the Token element of the same request
		/// structure.
		/// </summary>
		public JSON InitSessionToken(string challenge, string identifier, string token, string timestamp)
		{
			// The timestamp is converted to UTC before milliseconds since the Unix epoch are
			// taken; 1.5 s after the epoch gives 1500 and, for token abc, the payload abc|1500.
			DateTime challengeTimestamp = DateTime.Parse(timestamp).ToUniversalTime();
			TimeSpan sinceEpoch = challengeTimestamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			string payload = token + "|" + sinceEpoch.TotalMilliseconds.ToString();

			RSACryptoServiceProvider publicKey = Utils.DecodeX509PublicKey(Convert.FromBase64String("MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtCVoNVHGeaOwmzuFMiScJozTbh+ULVtQYmRNTON+20ilBOqkHrJRUZCtXUg0w+ztYMvWFr4U74ykGMnEYODT7l2F8JGuJeE9YGK8hKqaY5h0YYxJW7fWybZOxQJhwXzuasjKt/OHYWrI6SmL96bSanr6MwGNr6yiNQV3R6EFB/wpZ4scwh8ZfEs0kk29uIgZVEbkq+9n/xRQjbAtaQs6eiDb4AUOBd7nm4+Uis5goHkjTtJwmhcpQq5Vw7lug3FUsn7/luNyCVhaR4BkpB3NVexxepYSByJneFrOgOh/3GilK2a47WPAEVG3hRQAiGBUR0m7Ev7WYboQtA1TI7hc6wIDAQAB"));
			// Encoding.ASCII turns any non-ASCII character of the token into a question mark. With
			// PKCS#1 v1.5 padding, Encrypt throws CryptographicException if the payload is longer
			// than the key allows.
			byte[] buffer = publicKey.Encrypt(Encoding.ASCII.GetBytes(payload), RSAEncryptionPadding.Pkcs1);
			XML xml = new XML();

			xml.Open("ns3:InitSessionTokenRequest",
				"xmlns", "http://ksef.mf.gov.pl/schema/gtw/svc/online/types/2021/10/01/0001",
				"xmlns:ns2", "http://ksef.mf.gov.pl/schema/gtw/svc/types/2021/10/01/0001",
				"xmlns:ns3", "http://ksef.mf.gov.pl/schema/gtw/svc/online/auth/request/2021/10/01/0001");
			xml.Open("ns3:Context");
			xml.Add("Challenge", challenge);
			xml.Open("Identifier","xmlns:xsi","http://www.w3.org/2001/XMLSchema-instance","xsi:type","ns2:SubjectIdentifierByCompanyType");
			xml.Add("ns2:Identifier", identifier);
			xml.Close("Identifier");
			xml.Open("DocumentType");
			xml.Add("ns2:Service", "KSeF");
			xml.Open("ns2:FormCode");
			xml.Add("ns2:SystemCode", "FA (2)");
			xml.Add("ns2:SchemaVersion", "1-0E");
			xml.Add("ns2:TargetNamespace", "http://crd.gov.pl/wzor/2023/06/29/12648/");
			xml.Add("ns2:Value", "FA");
			xml.Close("ns2:FormCode");
			xml.Close("DocumentType");
			xml.Add("Token", Convert.ToBase64String(buffer));
			xml.Close("ns3:Context");
			xml.Close("ns3:InitSessionTokenRequest");

			// This XML is sent unsigned, still as application/octet-stream.
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Session/InitToken", "POST", "application/octet-stream", xml.ToString(), null));
		}
		/// <summary>
		/// Status and Terminate are GET calls with an empty body and only the session header.
		/// </summary>
		public JSON Status(string token)
		{
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Session/Status", "GET", "", "", Header(token)));
		}
		public JSON Terminate(string token)
		{
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Session/Terminate", "GET", "", "", Header(token)));
		}

		/// <summary>
		/// Describes the file by its SHA-256 hash in Base64 and its size from Utils, then sends the
		/// whole file Base64-encoded as a plain payload in a single PUT.
		/// </summary>
		public JSON InvoiceSend(string token, string fileName)
		{
			JSON json = new JSON();

			json.Open("invoiceHash");
			json.Open("hashSHA");
			json.Add("algorithm", "SHA-256");
			json.Add("encoding", "Base64");
			json.Add("value", Utils.SHA256(fileName));
			json.Close();
			json.Add("fileSize", Utils.FileSize(fileName));
			json.Close();
			json.Open("invoicePayload");
			json.Add("type", "plain");
			json.Add("invoiceBody", Convert.ToBase64String(File.ReadAllBytes(fileName)));
			json.Close();

			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Invoice/Send", "PUT", "application/json", json.ToString(), Header(token)));
		}
		public JSON InvoiceGet(string timestamp, string token, string fileName)
		{
			return null;
		}
		/// <summary>
		/// The reference number is appended to the path as given, without URL encoding.
		/// </summary>
		public JSON InvoiceStatus(string token, string elementReferenceNumber)
		{
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Invoice/Status/" + elementReferenceNumber, "GET", "", "", Header(token)));
		}
		public JSON InvoiceGet(string token, string KSeFReferenceNumber)
		{
			return new JSON(Utils.HTTPSRequest(KSEF_URI + "/api/online/Invoice/Get/" + KSeFReferenceNumber, "GET", "", "", Header(token)));
		}
		/// <summary>
		/// Fetches the invoice as InvoiceGet does, parses the reply as XML and transforms it into
		/// HTML in a memory stream; a reply that is not well-formed XML makes XPathDocument throw.
		/// </summary>
		public JSON InvoiceGetAsHTML(string token, string KSeFReferenceNumber)
		{
			// The invoice XML is rendered with the stylesheet that KSEF_STYLESHEET names, by default
			// its published schema address, which is loaded over the network on every call.
			XPathDocument document = new XPathDocument(Utils.StringToStream(Utils.HTTPSRequest(KSEF_URI + "/api/online/Invoice/Get/" + KSeFReferenceNumber, "GET", "", "", Header(token))));
			Stream buffer = new MemoryStream();

			XslTransform transform = new XslTransform();
			transform.Load(Environment.GetEnvironmentVariable("KSEF_STYLESHEET") ?? "http://crd.gov.pl/wzor/2023/06/29/12648/styl.xsl");
			// An empty argument list leaves every stylesheet parameter at its default.
			XsltArgumentList arguments = new XsltArgumentList();
			transform.Transform(document, arguments, buffer);
			// Rewinds the output so StreamToString reads it from the start.
			buffer.Position = 0;

			// The HTML is wrapped as external content, so ToString returns it unchanged.
			return new JSON(Utils.StreamToString(buffer));
		}
	}
}
