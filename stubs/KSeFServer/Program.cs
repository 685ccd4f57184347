/*
 * Serves one request at a time on one thread, routing each by path to handlers that read and
 * change static in-memory tables of challenges, sessions, invoices and grants. Any exception from
 * a handler becomes a 400 reply carrying its message as exceptionDescription, and nothing is kept
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace KSeFServer
{
	/// <summary>
	/// A stand-in for the KSeF online API, which can't be reached here: it keeps challenges,
	/// sessions, invoices and credentials in memory. It lacks the service's private key, so it can't
	/// read an authorisation token, only check that it is one 256-byte RSA block.
	/// Run: mono KSeFServer.exe http://127.0.0.1:PORT/
	/// </summary>
	static class Program
	{
		class Session
		{
			public string Company, Reference;
			public int Sent;
		}
		class Invoice
		{
			public string Element, Ksef, Number, Seller, Buyer;
			public DateTime Acquired;
			public byte[] Body;
		}
		// The roles of an identifier, or of an authorisation token (Token set), in a company.
		class Grant
		{
			public string Company, Identifier, Type, Description, Token, Number;
			public HashSet<string> Roles;
		}

		static JavaScriptSerializer serializer = new JavaScriptSerializer();
		static Dictionary<string, string> challenges = new Dictionary<string, string>();
		static Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		static List<Invoice> invoices = new List<Invoice>();
		static List<Grant> grants = new List<Grant>();

		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();

			listener.Prefixes.Add(args[0]);
			listener.Start();
			Console.WriteLine(args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				object reply;

				try
				{
					reply = Handle(context.Request);
				}
				catch (Exception exception)
				{
					context.Response.StatusCode = 400;
					reply = new { exception = new { exceptionDescription = exception.Message } };
				}
				byte[] body = reply as byte[] ?? Encoding.UTF8.GetBytes(serializer.Serialize(reply));
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		static object Handle(HttpListenerRequest request)
		{
			string path = request.Url.AbsolutePath.Replace("/api/online/", "");
			string body = new StreamReader(request.InputStream).ReadToEnd();
			object json = body.StartsWith("{") ? serializer.DeserializeObject(body) : null;
			string token = request.Headers["SessionToken"] ?? "";
			Session session;

			if (path == "Session/AuthorisationChallenge")
			{
				string challenge = Number("CR");
				challenges[challenge] = (string)Get(json, "contextIdentifier.identifier");
				return new { timestamp = Stamp(DateTime.UtcNow), challenge = challenge };
			}
			if (path.StartsWith("Session/Init"))
			{
				return InitSession(path, body);
			}
			if (!sessions.TryGetValue(token, out session))
			{
				throw new Exception("Unknown or closed session token");
			}
			if (path == "Session/Status")
			{
				return new { referenceNumber = session.Reference, open = true, invoicesSent = session.Sent };
			}
			if (path == "Session/Terminate")
			{
				sessions.Remove(token);
				return new { referenceNumber = session.Reference, processingDescription = "Session terminated" };
			}
			if (path == "Invoice/Send")
			{
				return Send(session, json);
			}
			if (path.StartsWith("Invoice/"))
			{
				string number = path.Substring(path.LastIndexOf('/') + 1);
				Invoice invoice = invoices.FirstOrDefault(i => i.Element == number || i.Ksef == number);
				if (invoice == null)
				{
					throw new Exception("Unknown invoice " + number);
				}
				return path.StartsWith("Invoice/Get/") ? invoice.Body : (object)new { ksefReferenceNumber = invoice.Ksef, acquisitionTimestamp = Stamp(invoice.Acquired) };
			}
			if (path == "Query/Invoice/Sync")
			{
				DateTime from = DateTime.Parse((string)Get(json, "queryCriteria.acquisitionTimestampThresholdFrom"), null, DateTimeStyles.AdjustToUniversal);
				DateTime to = DateTime.Parse((string)Get(json, "queryCriteria.acquisitionTimestampThresholdTo"), null, DateTimeStyles.AdjustToUniversal);
				string subject = (string)Get(json, "queryCriteria.subjectType");
				var found = invoices.Where(i => i.Acquired >= from && i.Acquired <= to && (subject == "subject1" ? i.Seller : subject == "subject2" ? i.Buyer : null) == session.Company)
					.Select(i => new { ksefReferenceNumber = i.Ksef, invoiceReferenceNumber = i.Number, acquisitionTimestamp = Stamp(i.Acquired) }).ToList();
				return new { numberOfElements = found.Count, invoiceHeaderList = found };
			}
			return Credentials(session, path, json);
		}

		/// <summary>
		/// Opens a session on a challenge issued for that identifier and not used yet, with a token
		/// of one RSA block or a request whose XAdES signature verifies.
		/// </summary>
		static object InitSession(string path, string body)
		{
			XmlDocument document = new XmlDocument() { PreserveWhitespace = true };
			string challenge, identifier;

			document.LoadXml(body);
			if (path == "Session/InitToken" && Convert.FromBase64String(Text(document, "Token")).Length != 256)
			{
				throw new Exception("The token is not one 256-byte RSA block");
			}
			if (path == "Session/InitSigned")
			{
				SignedXml signedXml = new SignedXml(document);
				signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
				IEnumerable<Reference> references = signedXml.SignedInfo.References.Cast<Reference>();
				if (!signedXml.CheckSignature() || !references.Any(r => r.Uri == "") || !references.Any(r => r.Type == "http://uri.etsi.org/01903#SignedProperties"))
				{
					throw new Exception("The signature does not verify");
				}
			}
			challenge = Text(document, "Challenge");
			if (!challenges.TryGetValue(challenge, out identifier) || identifier != Text(document, "Identifier"))
			{
				throw new Exception("Unknown or used challenge");
			}
			challenges.Remove(challenge);

			Session session = new Session() { Company = identifier, Reference = Number("SE") };
			string token = Number("ST");
			sessions[token] = session;
			return new { referenceNumber = session.Reference, sessionToken = new { token = token } };
		}

		// Keeps an invoice whose body is XML and matches the hash and size sent with it.
		static object Send(Session session, object json)
		{
			byte[] body = Convert.FromBase64String((string)Get(json, "invoicePayload.invoiceBody"));
			XmlDocument document = new XmlDocument();

			// Only well-formedness, the hash and the size are checked here, whereas the KSeF
			// service also validates the invoice against its schema and rejects one that fails.
			document.Load(new MemoryStream(body));
			if (Convert.ToBase64String(SHA256.Create().ComputeHash(body)) != (string)Get(json, "invoiceHash.hashSHA.value") || body.Length != Convert.ToInt64(Get(json, "invoiceHash.fileSize")))
			{
				throw new Exception("The invoice does not match its hash or size");
			}
			Invoice invoice = new Invoice() { Element = Number("EE"), Body = body, Acquired = DateTime.UtcNow, Number = Text(document, "P_2") };
			invoice.Seller = Text(document.SelectSingleNode("//*[local-name()='Podmiot1']"), "NIP");
			invoice.Buyer = Text(document.SelectSingleNode("//*[local-name()='Podmiot2']"), "NIP");
			invoice.Ksef = invoice.Seller + "-" + Number("KS");
			invoices.Add(invoice);
			session.Sent++;
			return new { elementReferenceNumber = invoice.Element };
		}

		static object Credentials(Session session, string path, object json)
		{
			string root = path == "Credentials/Grant" ? "grantCredentials" : path == "Credentials/Revoke" ? "revokeCredentials" : "generateToken";
			string identifier = (string)Get(json, root + ".credentialsIdentifier.identifier"), number = Number("EE");
			HashSet<string> roles = new HashSet<string>(((object[])Get(json, root + ".credentialsRoleList") ?? new object[0]).Select(r => (string)Get(r, "roleType")));
			IEnumerable<Grant> company = grants.Where(g => g.Company == session.Company);
			Grant grant = company.FirstOrDefault(g => g.Token == null && g.Identifier == identifier);

			if (path == "Credentials/Grant")
			{
				if (grant == null)
				{
					grant = new Grant() { Company = session.Company, Identifier = identifier, Type = (string)Get(json, root + ".credentialsIdentifier.type"), Roles = roles };
					grants.Add(grant);
				}
				grant.Description = (string)Get(json, root + ".description");
				grant.Roles.UnionWith(roles);
			}
			else if (path == "Credentials/Revoke")
			{
				if (grant == null || !grant.Roles.Overlaps(roles))
				{
					throw new Exception(identifier + " holds none of the roles");
				}
				grant.Roles.ExceptWith(roles);
				grants.RemoveAll(g => g.Roles.Count == 0);
			}
			else if (path == "Credentials/GenerateToken")
			{
				grant = new Grant() { Company = session.Company, Token = Number("AT"), Number = number, Description = (string)Get(json, root + ".description"), Roles = roles };
				grants.Add(grant);
				return new { authorisationToken = grant.Token, elementReferenceNumber = number };
			}
			else if (path == "Credentials/RevokeToken")
			{
				string tokenNumber = (string)Get(json, "revokeToken.tokenNumber");
				if (grants.RemoveAll(g => g.Company == session.Company && g.Token != null && g.Number == tokenNumber) == 0)
				{
					throw new Exception("Unknown token " + tokenNumber);
				}
			}
			else if (path == "Query/Credential/Sync")
			{
				return new
				{
					credentialsList = company.Where(g => g.Token == null).Select(g => new { identifier = g.Identifier, type = g.Type, description = g.Description, roles = g.Roles }),
					tokenList = company.Where(g => g.Token != null).Select(g => new { tokenNumber = g.Number, description = g.Description, roles = g.Roles })
				};
			}
			else
			{
				throw new Exception("Unknown path " + path);
			}
			return new { elementReferenceNumber = number };
		}

		// The value at a dotted path of a parsed JSON body, or null.
		static object Get(object json, string path)
		{
			foreach (string name in path.Split('.'))
			{
				Dictionary<string, object> members = json as Dictionary<string, object>;
				json = members != null && members.ContainsKey(name) ? members[name] : null;
			}
			return json;
		}
		// The trimmed text of the first element below with that local name, in any namespace.
		static string Text(XmlNode node, string name)
		{
			XmlNode found = node.SelectSingleNode(".//*[local-name()='" + name + "']");
			return found != null ? found.InnerText.Trim() : "";
		}
		static string Stamp(DateTime time)
		{
			return time.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
		}
		// A fresh number: the date, the kind and random hex digits.
		static string Number(string kind)
		{
			byte[] random = new byte[8];
			new RNGCryptoServiceProvider().GetBytes(random);
			return DateTime.UtcNow.ToString("yyyyMMdd") + "-" + kind + "-" + BitConverter.ToString(random).Replace("-", "");
		}
	}
}
