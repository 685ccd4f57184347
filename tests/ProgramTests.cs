/*
 * Most tests run the built KSeFManager.exe as a child process for each step, with the in-memory
 * KSeF server, a stylesheet and a MAPI library from the stubs folder behind it, and assert on what
 * the program writes to ~ksef.tmp or to its standard output. One Fixture is shared by every test
 * of ProgramTests: it picks the port, sets the environment the children inherit, waits for the
 * server and fills the certificate store. The helpers chain commands, such as
 * AuthorisationChallenge and then InitSessionToken to get a session token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.Xml;
using System.Web.Script.Serialization;
using System.Xml;
using Xunit;

namespace KSeFManager.Tests
{
	/// <summary>
	/// Starts the KSeF stand-in on a free port, points the settings at it and at the other stand-ins,
	/// and puts two throwaway certificates with their keys into a store of its own.
	/// </summary>
	public class Fixture : IDisposable
	{
		/// <summary>
		/// Bin already ends with a slash; Root is four folder levels above it, and the stubs and
		/// tests folders are found under Root.
		/// </summary>
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory + "/";
		public static readonly string Root = Bin + "../../../..";
		/// <summary>
		/// A new random temporary folder; every child process runs in it, so the program's
		/// ~ksef.tmp and ~certificates.tmp, and the invoice files written by Send, all land here.
		/// </summary>
		public readonly string Work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		private Process server;

		public Fixture()
		{
			// Binding to port 0 lets the operating system choose a free port; the listener is
			// stopped again so that the server can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			string uri = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			Environment.SetEnvironmentVariable("KSEF_URI", uri);
			Environment.SetEnvironmentVariable("KSEF_STYLESHEET", Root + "/stubs/styl.xsl");
			// Mono keeps the current user's certificate stores under the XDG configuration folder,
			// so the certificates added below and the store the program reads both sit inside
			// Work.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Work);
			// The dynamic loader searches this folder first for the native libraries of the
			// processes started after it is set.
			Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Root + "/stubs/mapi32");
			server = Start("mono", Bin + "KSeFServer.exe " + uri + "/");
			// The server prints its prefix only after listener.Start, so waiting for that line
			// keeps the first request from coming before it listens.
			server.StandardOutput.ReadLine();
			// For A and B in turn, this makes a key and a self-signed certificate with subject
			// CN=TestA or CN=TestB, adds the certificate to the My store, then imports its private
			// key from a PKCS#12 file with password x, so that XadesBes can sign with it.
			Exec("bash", "-c \"for n in A B; do openssl req -x509 -newkey rsa:2048 -nodes -keyout $n.pem -out $n.pem -subj /CN=Test$n 2>/dev/null" +
				" && openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in $n.pem -out $n.pfx -passout pass:x" +
				" && openssl x509 -in $n.pem -outform der -out $n.cer && certmgr -add -c My $n.cer && certmgr -importKey -c -p x My $n.pfx; done\"");
		}

		private Process Start(string file, string arguments)
		{
			// Standard output can only be redirected when UseShellExecute is false.
			return Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = Work, UseShellExecute = false, RedirectStandardOutput = true });
		}
		public string Exec(string file, string arguments)
		{
			Process process = Start(file, arguments);
			// Reading to the end before waiting keeps a child that fills the pipe from blocking
			// while this process waits for it to exit.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}
		// Runs the program as its caller does and returns ~ksef.tmp, or "" where it wrote none.
		public string Run(params string[] args)
		{
			// Deleting first keeps a file left by an earlier run from passing as this run's
			// answer.
			File.Delete(Work + "/~ksef.tmp");
			// Each argument is wrapped in quotes, so Run("Status", "T") runs KSeFManager.exe
			// "Status" "T".
			Exec("mono", Bin + "KSeFManager.exe \"" + string.Join("\" \"", args) + "\"");
			return File.Exists(Work + "/~ksef.tmp") ? File.ReadAllText(Work + "/~ksef.tmp") : "";
		}

		public void Dispose()
		{
			server.Kill();
		}
	}

	public class ProgramTests : IClassFixture<Fixture>
	{
		/// <summary>
		/// xUnit builds a new ProgramTests for each test, so each one's field initializer takes the
		/// next value: 1000000000 for the first, 1000000001 for the next, and so on.
		/// </summary>
		private static long companies = 1000000000;
		private Fixture fixture;
		// Each test opens its sessions for a company of its own, so that none sees another's data.
		private string nip = (companies++).ToString();

		public ProgramTests(Fixture fixture)
		{
			this.fixture = fixture;
		}

		private static string Value(string json, string name)
		{
			return new JSON(json)[name];
		}
		private string Session()
		{
			string challenge = fixture.Run("AuthorisationChallenge", nip);
			// The challenge is issued for nip and the server accepts it only with that identifier,
			// so the session opened belongs to this test's company.
			return Value(fixture.Run("InitSessionToken", Value(challenge, "challenge"), nip, "token", Value(challenge, "timestamp")), "token");
		}
		// Sends the test invoice as sold by that company under that number; returns its KSeF number.
		private string Send(string token, string number)
		{
			// The file is named by the invoice number and written into Work, where the program
			// runs, so the bare number passed to InvoiceSend finds it.
			File.WriteAllText(fixture.Work + "/" + number, File.ReadAllText(Fixture.Root + "/tests/invoice.xml").Replace("1111111111", nip).Replace("FV/1/2026", number));
			string sent = fixture.Run("InvoiceSend", token, number);
			// InvoiceSend answers only with an element number; the status lookup by it gives the
			// KSeF number the other commands take.
			return Value(fixture.Run("InvoiceStatus", token, Value(sent, "elementReferenceNumber")), "ksefReferenceNumber");
		}
		private string[] Certificates()
		{
			fixture.Run("CertificatesList");
			// CertificatesList writes its own file rather than ~ksef.tmp, so Run's return value is
			// left unused and the file is read directly.
			return File.ReadAllLines(fixture.Work + "/~certificates.tmp");
		}

		[Fact]
		public void JSONSeparatesMembersLeavesOutEmptyValuesAndQuotesAllButIntegers()
		{
			JSON json = new JSON();
			json.Open("object");
			json.Add("text", "a\"");
			json.Add("none", null);
			json.Add("empty", "");
			json.Add("zero", 0);
			json.Add("size", (Int64)5);
			json.OpenTable("list");
			foreach (string role in new[] { "r1", "", "r2" })
			{
				json.Open();
				json.Add("role", role);
				json.Close();
			}
			json.CloseTable();
			json.Close();

			// Both sides go through a parse and a new serialization, so only the content counts;
			// the expectation pins that an empty string and 0 are dropped, null is written as
			// null, the Int64 5 goes unquoted and the empty role leaves {} between r1 and r2.
			Assert.Equal("{\"object\":{\"text\":\"a\\\"\",\"none\":null,\"size\":5,\"list\":[{\"role\":\"r1\"},{},{\"role\":\"r2\"}]}}", new JavaScriptSerializer().Serialize(new JavaScriptSerializer().DeserializeObject(json.ToString())));
		}

		[Fact]
		public void AuthorisationChallengeAndInitSessionTokenOpenSessionThatStatusShowsUntilTerminate()
		{
			string token = Session();
			Assert.Contains("\"invoicesSent\":0", fixture.Run("Status", token));
			Assert.Contains("Session terminated", fixture.Run("Terminate", token));
			Assert.Contains("Unknown or closed session token", fixture.Run("Status", token));
		}

		[Fact]
		public void InvoiceSendStatusAndGetGiveEachInvoiceBack()
		{
			string token = Session();
			foreach (string number in new[] { "FV1", "FV2" })
			{
				string ksef = Send(token, number);
				Assert.Equal(File.ReadAllText(fixture.Work + "/" + number) + "\n", fixture.Run("InvoiceGet", token, ksef));
			}
			Assert.Contains("\"invoicesSent\":2", fixture.Run("Status", token));
			// The server's exception message reaches the program's output.
			Assert.Contains("Unknown invoice nothing", fixture.Run("InvoiceStatus", token, "nothing"));
		}

		[Fact]
		public void QueryInvoiceSyncListsSoldInvoicesAcquiredInTheRange()
		{
			string token = Session();
			Send(token, "FV3");
			Send(token, "FV4");
			// Local dates from yesterday to tomorrow cover both invoices just sent; the company is
			// their seller, so subject1 finds two and subject2 none.
			string from = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), to = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");

			Assert.Contains("\"numberOfElements\":2", fixture.Run("QueryInvoiceSync", token, "subject1", from, to));
			Assert.Contains("\"numberOfElements\":0", fixture.Run("QueryInvoiceSync", token, "subject2", from, to));
			Assert.Contains("\"numberOfElements\":0", fixture.Run("QueryInvoiceSync", token, "subject1", "2020-01-01", "2020-12-31"));
			// The dates are the caller's local time: at UTC+14 this window holds the last hour.
			Environment.SetEnvironmentVariable("TZ", "Etc/GMT-14");
			Assert.Contains("\"numberOfElements\":2", fixture.Run("QueryInvoiceSync", token, "subject1", DateTime.UtcNow.AddHours(13).ToString("s"), DateTime.UtcNow.AddHours(14).ToString("s")));
			Environment.SetEnvironmentVariable("TZ", null);
		}

		[Fact]
		public void InvoiceGetAsHTMLRendersTheInvoice()
		{
			string token = Session();
			string html = fixture.Run("InvoiceGetAsHTML", token, Send(token, "FV5"));
			Assert.Contains("<h1>Faktura FV5</h1>", html);
			// The HTML comes from the stylesheet KSEF_STYLESHEET names, which the fixture set to
			// stubs/styl.xsl.
			Assert.Contains("<td>Papier A4</td>", html);
		}

		[Fact]
		public void CredentialsGrantAndRevokeShowInQueryCredentialSync()
		{
			string token = Session();
			// The C# literal is Jan\Office; JSON escapes the backslash, so the expected text below
			// holds Jan\\Office.
			fixture.Run("CredentialsGrant", token, "90010112345", "pesel", "Jan\\Office", "invoice_read invoice_write");
			fixture.Run("CredentialsGrant", token, "2222222222", "nip", "Office", "credentials_read");
			Assert.Contains("\"identifier\":\"90010112345\",\"type\":\"pesel\",\"description\":\"Jan\\\\Office\",\"roles\":[\"invoice_read\",\"invoice_write\"]", fixture.Run("QueryCredentialSync", token));

			// Only invoice_write is taken away, so the grant stays with invoice_read, and the
			// server's check that some asked-for role is held makes the second Revoke fail.
			fixture.Run("Revoke", token, "90010112345", "pesel", "invoice_write");
			Assert.Contains("\"roles\":[\"invoice_read\"]},{\"identifier\":\"2222222222\",\"type\":\"nip\",\"description\":\"Office\",\"roles\":[\"credentials_read\"]", fixture.Run("QueryCredentialSync", token));
			Assert.Contains("holds none of the roles", fixture.Run("Revoke", token, "2222222222", "nip", "invoice_write"));
		}

		[Fact]
		public void GenerateTokenAndRevokeTokenShowInQueryCredentialSync()
		{
			string token = Session();
			// The server stores this element number as the token's number, which is what
			// RevokeToken and the tokenList show.
			string number = Value(fixture.Run("GenerateToken", token, "ERP", "invoice_read invoice_write"), "elementReferenceNumber");
			Assert.Contains("\"tokenNumber\":\"" + number + "\",\"description\":\"ERP\",\"roles\":[\"invoice_read\",\"invoice_write\"]", fixture.Run("QueryCredentialSync", token));

			fixture.Run("RevokeToken", token, nip, "nip", number);
			Assert.Contains("\"tokenList\":[]", fixture.Run("QueryCredentialSync", token));
		}

		[Fact]
		public void CertificatesListListsTheStore()
		{
			string[] certificates = Certificates();
			Assert.Equal(2, certificates.Length);
			// The thumbprint is the certificate's SHA-1 hash written as 40 hex digits.
			Assert.Matches("^[0-9A-F]{40}\tCN=TestA$", certificates.Single(c => c.EndsWith("A")));
		}

		[Fact]
		public void InitSessionSignedOpensSessionOnceForTheChallenge()
		{
			string thumbprint = Certificates()[0].Split('\t')[0];
			string challenge = Value(fixture.Run("AuthorisationChallenge", "1111111111"), "challenge");

			Assert.Contains("\"invoicesSent\":0", fixture.Run("Status", Value(fixture.Run("InitSessionSigned", challenge, "1111111111", thumbprint), "token")));
			// The server removes a challenge once a session opens on it, so the same signed
			// request fails the second time.
			Assert.Contains("Unknown or used challenge", fixture.Run("InitSessionSigned", challenge, "1111111111", thumbprint));
		}

		[Fact]
		public void SignedDocumentAlteredAfterSigningNoLongerVerifies()
		{
			XmlDocument document = new XmlDocument() { PreserveWhitespace = true };
			document.LoadXml(new XadesBes().Sign("<Request><Challenge>1</Challenge></Request>", Certificates()[0].Split('\t')[0]));
			SignedXml signedXml = new SignedXml(document);
			signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			Assert.True(signedXml.CheckSignature());

			// The whole-document reference is digested again on each CheckSignature, so changing
			// any text after signing makes the check fail.
			document.GetElementsByTagName("Challenge")[0].InnerText = "2";
			Assert.False(signedXml.CheckSignature());
		}

		[Fact]
		public void MailToHandsTheFileToTheMailClient()
		{
			string file = Fixture.Root + "/tests/invoice.xml";
			// Exec returns the program's standard output, where this mail client writes what it
			// received: recipient, subject, body and the attachment's path, name and size.
			Assert.Equal("To: jan@example.com\nSubject: Invoice\nSee the file\nAttachment: " + file + " (invoice.xml, " + new FileInfo(file).Length + " bytes)\n",
				fixture.Exec("mono", Fixture.Bin + "KSeFManager.exe MailTo " + file + " jan@example.com Invoice \"See the file\""));
			// A file that does not exist gives MAPI error 11, which the program writes to
			// ~ksef.tmp.
			Assert.Equal("MAPI error 11", fixture.Run("MailTo", "nothing.xml", "jan@example.com", "Invoice", "See the file"));
		}
	}
}
