/*
 * Checks every XML-DSig Signature element in a document against the first X.509 certificate in
 * that signature's own KeyInfo, and reports one result per signature. The overall result is valid
 * only when every per-signature result is valid. A document with no signatures gets a single
 * failing entry, so it cannot pass as an empty, vacuously valid list. The work runs synchronously
 * and is wrapped in a completed Task.
 */
using belbeDor.Activation.Socket.Common.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;

namespace belbeDor.Activation.Socket.Common.Middlewares
{
    public class SignatureValidator
    {
        public Task<ValidateResult> ValidateXmlAsync(byte[] document)
        {
            var xmlDocument = new XmlDocument { PreserveWhitespace = true };
            xmlDocument.Load(new MemoryStream(document));
            var results = new List<CustomValidateResult>();
            // Only elements in the XML-DSig namespace match, so a Signature element in another
            // namespace is not checked.
            foreach (XmlElement signature in xmlDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                var signedXml = new SignedXml(xmlDocument);
                signedXml.LoadXml(signature);
                var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                if (certificate == null)
                {
                    results.Add(new CustomValidateResult { IsValid = false, Message = "İmzada sertifika bulunamadı." });
                }
                else
                {
                    // With verifySignatureOnly set to true, the signature is checked with the
                    // certificate's public key, but the certificate chain and its trust are not
                    // validated.
                    bool isValid = signedXml.CheckSignature(certificate, true);
                    results.Add(new CustomValidateResult { IsValid = isValid, Message = isValid ? "İmza geçerli." : "İmza geçersiz: " + certificate.Subject });
                }
            }
            if (results.Count == 0)
            {
                results.Add(new CustomValidateResult { IsValid = false, Message = "Belgede imza bulunamadı." });
            }
            return Task.FromResult(new ValidateResult { IsValid = results.All(x => x.IsValid), CustomValidateResults = results });
        }
    }
}
