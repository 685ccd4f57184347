using System;
using System.Globalization;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace KSeFManager
{
	/// <summary>
	/// Signs requests as XAdES-BES with a certificate of the current user's personal store.
	/// </summary>
	public class XadesBes
	{
		/// <summary>
		/// SignedXml looks a reference up in the document alone, and the signed properties join it
		/// only with the signature, inside a ds:Object.
		/// </summary>
		private class SignedXades : SignedXml
		{
			public XmlElement Properties;

			public SignedXades(XmlDocument document) : base(document)
			{
			}
			public override XmlElement GetIdElement(XmlDocument document, string idValue)
			{
				return idValue == "SignedProperties" ? Properties : base.GetIdElement(document, idValue);
			}
		}

		private X509Certificate2Collection Certificates()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

			store.Open(OpenFlags.ReadOnly);
			X509Certificate2Collection certificates = new X509Certificate2Collection(store.Certificates);
			store.Close();
			return certificates;
		}

		/// <summary>
		/// One certificate a line: the thumbprint, a tab, the subject.
		/// </summary>
		public string CertificatesList()
		{
			StringBuilder list = new StringBuilder();

			foreach (X509Certificate2 certificate in Certificates())
			{
				list.AppendLine(certificate.Thumbprint + "\t" + certificate.Subject);
			}
			return list.ToString();
		}
		/// <summary>
		/// An enveloped signature over the whole document (RSA-SHA256) and over the SignedProperties
		/// that name the signing certificate, which goes in KeyInfo. Exclusive canonicalization keeps
		/// the properties' digest the same once they sit in the document.
		/// </summary>
		public string Sign(string xml, string idCertificate)
		{
			X509Certificate2 certificate = Certificates().Find(X509FindType.FindByThumbprint, idCertificate, false)[0];
			XmlDocument document = new XmlDocument() { PreserveWhitespace = true };
			XmlDocument properties = new XmlDocument();

			document.LoadXml(xml);
			properties.LoadXml("<xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" xmlns:ds=\"" + SignedXml.XmlDsigNamespaceUrl + "\" Target=\"#Signature\">" +
				"<xades:SignedProperties Id=\"SignedProperties\"><xades:SignedSignatureProperties>" +
				"<xades:SigningTime>" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</xades:SigningTime>" +
				"<xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
				"<ds:DigestMethod Algorithm=\"" + SignedXml.XmlDsigSHA256Url + "\"/>" +
				"<ds:DigestValue>" + Convert.ToBase64String(SHA256.Create().ComputeHash(certificate.RawData)) + "</ds:DigestValue>" +
				"</xades:CertDigest><xades:IssuerSerial>" +
				"<ds:X509IssuerName>" + SecurityElement.Escape(certificate.Issuer) + "</ds:X509IssuerName>" +
				"<ds:X509SerialNumber>" + BigInteger.Parse("0" + certificate.SerialNumber, NumberStyles.HexNumber) + "</ds:X509SerialNumber>" +
				"</xades:IssuerSerial></xades:Cert></xades:SigningCertificate>" +
				"</xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");

			SignedXades signedXml = new SignedXades(document) { SigningKey = certificate.PrivateKey };
			signedXml.Properties = (XmlElement)properties.DocumentElement.FirstChild;
			signedXml.Signature.Id = "Signature";
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

			Reference reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			reference = new Reference("#SignedProperties") { DigestMethod = SignedXml.XmlDsigSHA256Url, Type = "http://uri.etsi.org/01903#SignedProperties" };
			reference.AddTransform(new XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			signedXml.AddObject(new DataObject() { Data = properties.ChildNodes });
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
			signedXml.ComputeSignature();

			document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
			return document.OuterXml;
		}
	}
}
