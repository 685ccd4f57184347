/*
 * A command-line front end: the first argument picks a KSeF operation, the rest are passed on by
 * position, and the reply text goes to ~ksef.tmp in the working directory. MailTo and
 * CertificatesList take their own paths. A WebException leaves the server's error body in
 * ~ksef.tmp, or the exception message when there was no response. Too few arguments throw
 * IndexOutOfRangeException, which is not caught, and no arguments or an unknown command write
 * nothing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace KSeFManager
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			OnLine onLine = new OnLine();
			if (args.Length > 0)
			{
				JSON json;

				try
				{
					json = null;
					if (args[0] == "AuthorisationChallenge")
					{
						// This command always uses the NIP identifier type.
						json = onLine.AuthorisationChallenge(args[1], OnLine.IdentifierTypeNIP);
					}
					else if (args[0] == "InitSessionSigned")
					{
						json = onLine.InitSessionSigned(args[1], args[2], args[3]);
					}
					else if (args[0] == "InitSessionToken")
					{
						json = onLine.InitSessionToken(args[1], args[2], args[3], args[4]);
					}
					else if (args[0] == "QueryInvoiceSync")
					{
						// DateTime.Parse uses the current culture; times without an offset are
						// treated as local when QueryInvoiceSync converts them to UTC.
						json = onLine.QueryInvoiceSync(args[1], args[2], DateTime.Parse(args[3]), DateTime.Parse(args[4]));
					}
					else if (args[0] == "InvoiceSend")
					{
						json = onLine.InvoiceSend(args[1], args[2]);
					}
					else if (args[0] == "InvoiceGet")
					{
						json = onLine.InvoiceGet(args[1], args[2]);
					}
					else if (args[0] == "InvoiceGetAsHTML")
					{
						json = onLine.InvoiceGetAsHTML(args[1], args[2]);
					}
					else if (args[0] == "InvoiceStatus")
					{
						json = onLine.InvoiceStatus(args[1], args[2]);
					}
					else if (args[0] == "QueryCredentialSync")
					{
						json = onLine.QueryCredentialSync(args[1]);
					}
					else if (args[0] == "CredentialsGrant")
					{
						json = onLine.CredentialsGrant(args[1], args[2], args[3], args[4], args[5]);
					}
					else if (args[0] == "GenerateToken")
					{
						json = onLine.GenerateToken(args[1], args[2], args[3]);
					}
					else if (args[0] == "Revoke")
					{
						json = onLine.Revoke(args[1], args[2], args[3], args[4]);
					}
					else if (args[0] == "RevokeToken")
					{
						json = onLine.RevokeToken(args[1], args[2], args[3], args[4]);
					}
					else if (args[0] == "Status")
					{
						json = onLine.Status(args[1]);
					}
					else if (args[0] == "Terminate")
					{
						json = onLine.Terminate(args[1]);
					}
					else if (args[0] == "MailTo")
					{
						// The first argument is the attachment and the second the recipient; the
						// third and fourth go to SendMailPopup, whose reply is written only when
						// non-empty.
						MAPI mail = new MAPI();
						mail.AddRecipientTo(args[2]);
						mail.AddAttachment(args[1]);

						string result = mail.SendMailPopup(args[3], args[4]);
						if (result != "") File.WriteAllText("~ksef.tmp", result, Encoding.UTF8);
					}

					if (json != null)
					{
						// Encoding.UTF8 writes a byte-order mark; the certificates and error files
						// below use the default UTF-8 without one.
						File.WriteAllText("~ksef.tmp", json.ToString(), Encoding.UTF8);
					}
					else
					{
						// CertificatesList is not in the chain above, so json is null for it and
						// it is handled here.
						if (args[0] == "CertificatesList")
						{
							XadesBes xadesBes = new XadesBes();
							string result = xadesBes.CertificatesList();

							File.WriteAllText("~certificates.tmp", result);
						}
					}
				}
				catch (WebException exception)
				{
					File.WriteAllText("~ksef.tmp", exception.Response != null ? Utils.StreamToString(exception.Response.GetResponseStream()) : exception.Message);
				}
			}
		}
	}
}
