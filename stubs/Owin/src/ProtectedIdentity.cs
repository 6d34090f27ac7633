// Part of the Owin/Katana stand-in: an identity and its expiry, protected with the machine's data protection
// (System.Web.Security.MachineKey, so the machineKey of the web.config or the one ASP.NET makes) into URL-safe
// text, as the bearer tokens and the sign-in cookie carry it. The identity is written field by field (Mono's
// ClaimsIdentity.WriteTo and ClaimsIdentity(BinaryReader) don't read back what they write) and compressed, so that
// a signed-in identity stays within a cookie's 4 KB.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;

namespace Microsoft.Owin.Security
{
    internal static class ProtectedIdentity
    {
        public static string Protect(ClaimsIdentity identity, DateTime expiresUtc, string purpose)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(new DeflateStream(stream, CompressionMode.Compress)))
            {
                writer.Write(expiresUtc.Ticks);
                writer.Write(identity.AuthenticationType ?? "");
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                writer.Write(identity.Claims.Count());
                foreach (Claim claim in identity.Claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                    writer.Write(claim.OriginalIssuer);
                }
            }
            return HttpServerUtility.UrlTokenEncode(MachineKey.Protect(stream.ToArray(), purpose));
        }

        public static string Protect(string text, string purpose)
        {
            return HttpServerUtility.UrlTokenEncode(MachineKey.Protect(Encoding.UTF8.GetBytes(text), purpose));
        }

        /// <summary>The identity, or null when the text was not protected for this purpose here or has expired.</summary>
        public static ClaimsIdentity Unprotect(string text, string purpose)
        {
            byte[] data = UnprotectBytes(text, purpose);
            if (data == null)
                return null;
            using (var reader = new BinaryReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)))
            {
                if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) <= DateTime.UtcNow)
                    return null;
                string authenticationType = reader.ReadString();
                var identity = new ClaimsIdentity(authenticationType.Length == 0 ? null : authenticationType, reader.ReadString(), reader.ReadString());
                for (int count = reader.ReadInt32(); count > 0; count--)
                    identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                return identity;
            }
        }

        /// <summary>The text, or null when it was not protected for this purpose here.</summary>
        public static string UnprotectText(string text, string purpose)
        {
            byte[] data = UnprotectBytes(text, purpose);
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        private static byte[] UnprotectBytes(string text, string purpose)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            try
            {
                byte[] data = HttpServerUtility.UrlTokenDecode(text);
                return data == null ? null : MachineKey.Unprotect(data, purpose);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                return null;
            }
        }
    }
}
