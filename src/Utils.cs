using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace KSeFManager
{
	/// <summary>
	/// HTTP, stream, file and key helpers shared by OnLine and Program.
	/// </summary>
	internal static class Utils
	{
		/// <summary>
		/// Returns the reply body. An HTTP error status throws a WebException holding the reply.
		/// </summary>
		public static string HTTPSRequest(string uri, string method, string contentType, string body, WebHeaderCollection headers)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);

			request.Method = method;
			if (headers != null)
			{
				request.Headers.Add(headers);
			}
			if (contentType != "")
			{
				request.ContentType = contentType;
			}
			if (body != "")
			{
				byte[] buffer = Encoding.UTF8.GetBytes(body);
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(buffer, 0, buffer.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			{
				return StreamToString(response.GetResponseStream());
			}
		}
		public static string StreamToString(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
			{
				return reader.ReadToEnd();
			}
		}
		public static Stream StringToStream(string text)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(text));
		}
		public static string SHA256(string fileName)
		{
			using (HashAlgorithm sha = System.Security.Cryptography.SHA256.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(fileName)));
			}
		}
		// An Int64, which JSON writes as a number.
		public static Int64 FileSize(string fileName)
		{
			return new FileInfo(fileName).Length;
		}
		/// <summary>
		/// Reads an X.509 SubjectPublicKeyInfo (DER): SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING
		/// { 0, SEQUENCE { INTEGER modulus, INTEGER exponent } } }.
		/// </summary>
		public static RSACryptoServiceProvider DecodeX509PublicKey(byte[] key)
		{
			int i = 0;
			RSAParameters parameters = new RSAParameters();
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

			ReadLength(key, ref i);
			// Skips the algorithm, then the bit string's count of unused bits.
			int algorithm = ReadLength(key, ref i);
			i += algorithm;
			ReadLength(key, ref i);
			i++;
			ReadLength(key, ref i);
			parameters.Modulus = ReadInteger(key, ref i);
			parameters.Exponent = ReadInteger(key, ref i);
			rsa.ImportParameters(parameters);

			return rsa;
		}
		/// <summary>
		/// Moves past a tag and its length, short or long form, and returns the length.
		/// </summary>
		private static int ReadLength(byte[] der, ref int i)
		{
			int length = der[++i];
			int count = length > 0x80 ? length & 0x7F : 0;

			i++;
			if (count > 0)
			{
				length = 0;
				while (count-- > 0)
				{
					length = length * 256 + der[i++];
				}
			}
			return length;
		}
		/// <summary>
		/// An unsigned big-endian integer, without the leading zero that keeps DER's sign.
		/// </summary>
		private static byte[] ReadInteger(byte[] der, ref int i)
		{
			int length = ReadLength(der, ref i);

			while (der[i] == 0 && length > 1)
			{
				i++;
				length--;
			}
			byte[] value = new byte[length];
			Array.Copy(der, i, value, 0, length);
			i += length;
			return value;
		}
	}
}
