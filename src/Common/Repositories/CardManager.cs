/*
 * Uses a PKCS#11 library to list card readers, open a session on a chosen token, log in with a
 * PIN, find the token's certificates and sign XML with the matching private key held on the card.
 * A PFX file from the TestCertificates folder can take the card's place. State flows through
 * fields. SetSelectedSlot opens the session, SelectedSlotLogin authenticates it, GetBaseSigner
 * pairs a certificate with its key, and SerialSign then uses that pair. SetSelectedTestSlot and
 * SerialTestSign form the matching PFX path, and ClearSelectedSlot resets both paths.
 */
using belbeDor.Activation.Socket.Common.Exceptions;
using belbeDor.Activation.Socket.Common.Interfaces;
using belbeDor.Activation.Socket.Common.Models;
using Microsoft.Extensions.Configuration;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace belbeDor.Activation.Socket.Common.Repositories
{
    public class CardManager : ICardService, IDisposable
    {
        private readonly IConfiguration configuration;
        /// <summary>
        /// One factory set builds the library, the attributes and the mechanisms; CardRsa reaches
        /// it through its owning manager.
        /// </summary>
        private readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
        private IPkcs11Library library;
        /// <summary>
        /// The open session on the selected token; it is null until SetSelectedSlot runs and again
        /// after ClearSelectedSlot. The login state lives on this session.
        /// </summary>
        private ISession session;
        /// <summary>
        /// GetBaseSigner sets this together with signer. signer is a CardRsa that signs through
        /// session, so it works only while that session stays open and logged in.
        /// </summary>
        private X509Certificate2 signerCertificate;
        private RSA signer;
        /// <summary>
        /// When this is non-null, the PFX path is active, and IsPfx reports exactly that.
        /// </summary>
        private X509Certificate2 selectedPfx;

        public CardManager(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        // The PKCS#11 library can be initialized once per process: load it on first use and keep it.
        private IPkcs11Library Library => library ?? (library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, configuration["Pkcs11LibraryPath"], AppType.MultiThreaded));

        public List<Slot> GetSlots()
        {
            // Only slots with a token inserted are listed. The description is the exact string
            // that SetSelectedSlot later matches.
            return Library.GetSlotList(SlotsType.WithTokenPresent)
                .Select(slot => new Slot { SlotID = slot.SlotId, SlotName = slot.GetSlotInfo().SlotDescription })
                .ToList();
        }

        public void ClearSelectedSlot()
        {
            if (session != null)
            {
                // A logged-in ReadOnly session is in the read-only user state, so logout is
                // attempted only then; in any other state the session is simply closed.
                if (session.GetSessionInfo().State == CKS.CKS_RO_USER_FUNCTIONS)
                {
                    session.Logout();
                }
                session.Dispose();
                session = null;
            }
            // The signer fields and the PFX are cleared as well, so no signing call can use an
            // earlier selection.
            signerCertificate = null;
            signer = null;
            selectedPfx = null;
        }

        public void SetSelectedSlot(string terminal)
        {
            // Choosing a card ends PFX mode, so IsPfx turns false.
            selectedPfx = null;
            // Takes the first slot whose description matches exactly. When nothing matches, the
            // method throws a 400 that carries the terminal name, which the unknown-terminal test
            // checks word for word.
            var slot = Library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(x => x.GetSlotInfo().SlotDescription == terminal)
                ?? throw new BadRequestException("Kart okuyucu bulunamadı: " + terminal);
            session = slot.OpenSession(SessionType.ReadOnly);
        }

        public List<string> GetSelectedSlotCertificates()
        {
            // Needs a selected slot. Returns each certificate's DER bytes (CKA_VALUE) as Base64,
            // in the order the token reports them.
            return FindCertificates().Select(x => Convert.ToBase64String(x[0].GetValueAsByteArray())).ToList();
        }

        public string SelectedSlotLogin(string pinCode)
        {
            // PKCS#11 errors such as a wrong PIN are caught, and their message is returned in
            // place of "success"; callers compare the result with that string.
            try
            {
                session.Login(CKU.CKU_USER, pinCode);
                return "success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void GetBaseSigner(string certificate)
        {
            // Only the presence of a session is checked here; whether the session is logged in is
            // not checked.
            if (session == null)
            {
                throw new BadRequestException("Önce kart seçilip PIN girilmelidir.");
            }
            byte[] certificateValue = Convert.FromBase64String(certificate);
            // The match is on exact DER bytes, so the caller must send back a certificate string
            // that decodes to the same bytes GetSelectedSlotCertificates returned.
            var found = FindCertificates().FirstOrDefault(x => x[0].GetValueAsByteArray().SequenceEqual(certificateValue))
                ?? throw new BadRequestException("Sertifika kartta bulunamadı.");
            // The private key is the first key object that shares the certificate's CKA_ID, which
            // is how a certificate and its key are paired on the token.
            var key = session.FindAllObjects(new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                factories.ObjectAttributeFactory.Create(CKA.CKA_ID, found[1].GetValueAsByteArray())
            }).FirstOrDefault() ?? throw new BadRequestException("Sertifikanın özel anahtarı kartta bulunamadı.");
            signerCertificate = new X509Certificate2(certificateValue);
            // CardRsa keeps a handle to the key, not the key material itself; each later signature
            // calls back into this session.
            signer = new CardRsa(this, key, signerCertificate);
        }

        public byte[] SerialSign(string certificate, string documentBase64)
        {
            // Signs with the certificate and key stored by the most recent GetBaseSigner call.
            return SignXml(documentBase64, signerCertificate, signer);
        }

        public List<string> SetSelectedTestSlot(string terminal, string pinCode)
        {
            // terminal is a file name inside TestCertificates under the app's base directory, and
            // pinCode is the PFX password; a wrong password makes X509Certificate2 throw.
            selectedPfx = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestCertificates", terminal), pinCode);
            // Returns a one-item list in the same Base64 DER shape that
            // GetSelectedSlotCertificates returns.
            return new List<string> { Convert.ToBase64String(selectedPfx.RawData) };
        }

        public bool IsPfx()
        {
            return selectedPfx != null;
        }

        public byte[] SerialTestSign(string documentBase64)
        {
            // Needs SetSelectedTestSlot to have run first. Here the PFX's own RSA key signs in
            // software.
            return SignXml(documentBase64, selectedPfx, selectedPfx.GetRSAPrivateKey());
        }

        public void Dispose()
        {
            // Closes the session before it releases the library the session came from.
            ClearSelectedSlot();
            library?.Dispose();
        }

        // Each item: the certificate's CKA_VALUE, then its CKA_ID.
        private List<List<IObjectAttribute>> FindCertificates()
        {
            // Reads both attributes for each certificate object in a single call. The order of the
            // requested list is what places the value at index 0 and the ID at index 1.
            return session.FindAllObjects(new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) })
                .Select(handle => session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID }))
                .ToList();
        }

        // Enveloped XML-DSig, RSA-SHA256, the certificate in KeyInfo.
        private static byte[] SignXml(string documentBase64, X509Certificate2 certificate, RSA key)
        {
            // Whitespace is kept so the signed bytes match what is saved, and SignatureValidator
            // loads the document the same way.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(new MemoryStream(Convert.FromBase64String(documentBase64)));
            var signedXml = new SignedXml(document) { SigningKey = key };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // The empty URI references the whole document. The enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards does not change the
            // hash.
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            // ComputeSignature hashes with SHA-256 and asks SigningKey to sign the result; with a
            // CardRsa key, the signing happens on the card.
            signedXml.ComputeSignature();
            // The signature becomes the root's last child, so <Belge>…</Belge> turns into
            // <Belge>…<Signature …></Belge>, which is what the tests assert.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            using (var stream = new MemoryStream())
            {
                document.Save(stream);
                return stream.ToArray();
            }
        }

        // The card's private key never leaves the card: SignedXml signs through this key, which signs on the card.
        private class CardRsa : RSA
        {
            /// <summary>
            /// A fixed prefix placed in front of the 32-byte SHA-256 hash to form the data that
            /// CKM_RSA_PKCS signs.
            /// </summary>
            private static readonly byte[] Sha256DigestInfo = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            private readonly CardManager cardManager;
            private readonly IObjectHandle key;
            /// <summary>
            /// The public half, taken from the certificate. The key size and exported parameters
            /// come from it, so SignedXml can treat this object as an ordinary RSA key.
            /// </summary>
            private readonly RSA publicKey;

            public CardRsa(CardManager cardManager, IObjectHandle key, X509Certificate2 certificate)
            {
                this.cardManager = cardManager;
                this.key = key;
                publicKey = certificate.GetRSAPublicKey();
                KeySizeValue = publicKey.KeySize;
                LegalKeySizesValue = publicKey.LegalKeySizes;
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                // Only public parameters are ever returned, whatever the caller asks for.
                return publicKey.ExportParameters(false);
            }

            public override void ImportParameters(RSAParameters parameters)
            {
                throw new NotSupportedException("Kart anahtarı içe aktarılamaz.");
            }

            // .NET Framework: the SHA-256 hash that SignXml asks for, signed as a PKCS#1 DigestInfo.
            public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
            {
                // The prefix fits SHA-256 only, which is the hash SignXml configures. For that
                // reason hashAlgorithm and padding are not read here.
                return Sign(CKM.CKM_RSA_PKCS, Sha256DigestInfo.Concat(hash).ToArray());
            }

            // Mono: the whole PKCS#1 padded block, signed raw.
            public override byte[] DecryptValue(byte[] rgb)
            {
                // CKM_RSA_X_509 applies the bare RSA operation with no padding from the card,
                // because rgb already arrives padded.
                return Sign(CKM.CKM_RSA_X_509, rgb);
            }

            private byte[] Sign(CKM mechanism, byte[] data)
            {
                // Signs in whatever session the manager holds when this is called.
                return cardManager.session.Sign(cardManager.factories.MechanismFactory.Create(mechanism), key, data);
            }
        }
    }
}
