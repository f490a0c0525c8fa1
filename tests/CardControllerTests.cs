/*
 * Integration tests that start the web host in memory in the Development environment and call the
 * card and health endpoints over HTTP. The server and client are static, so all tests share one
 * running host. Each signing test selects its own slot or PFX through GetCertificate before
 * calling SerialSign. SignedDocument runs every returned signature through SignatureValidator
 * before handing back the XML text.
 */
using belbeDor.Activation.Socket;
using belbeDor.Activation.Socket.Common.Middlewares;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace belbeDor.Activation.Socket.Tests
{
    // Runs against the SoftHSM2 token that stubs/softhsm-card.sh makes (PIN 123456); see README.
    public class CardControllerTests
    {
        /// <summary>
        /// Being static, the host starts once and serves every test.
        /// </summary>
        private static readonly TestServer server = new TestServer(Program.CreateWebHostBuilder().UseEnvironment("Development"));
        private static readonly HttpClient client = server.CreateClient();
        /// <summary>
        /// A small document with a known amount; the tamper test replaces that amount after
        /// signing.
        /// </summary>
        private const string Document = "<Belge><Tutar>100.50</Tutar></Belge>";

        private static async Task<HttpResponseMessage> Post(string path, object body)
        {
            // The body is JSON with property names exactly as written in the anonymous object, for
            // example Terminal and PinCode.
            return await client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        private static async Task<string> CardSlotName()
        {
            // Takes the first slot, which the slot test expects to be the card token.
            return (string)JArray.Parse(await client.GetStringAsync("/Card/GetSlots"))[0]["SlotName"];
        }

        private static async Task<string> SignedDocument(string certificate)
        {
            // The document is sent as Base64 of its UTF-8 bytes.
            var response = await Post("/Card/SerialSign", new { Certificate = certificate, DocumentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Document)) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The response body is Base64 text of the signed XML bytes.
            byte[] signed = Convert.FromBase64String(await response.Content.ReadAsStringAsync());
            // A signature that fails validation makes the calling test fail here.
            Assert.True((await new SignatureValidator().ValidateXmlAsync(signed)).IsValid);
            return Encoding.UTF8.GetString(signed);
        }

        [Fact]
        public async Task HealthAnswersHealthyToAnyOrigin()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/health");
            // Sending an Origin header makes the CORS response header appear, and it must be * for
            // any origin.
            request.Headers.Add("Origin", "http://sayfa.test");
            var response = await client.SendAsync(request);
            Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
            Assert.Equal("*", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Origin")));
        }

        [Fact]
        public async Task SwaggerListsTheCardPaths()
        {
            var paths = (JObject)JObject.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"))["paths"];
            // Assert.Equal compares the two sequences element by element, so the order of the
            // paths in swagger.json matters.
            Assert.Equal(new[] { "/Card/GetSlots", "/Card/GetCertificate", "/Card/SerialSign" }, paths.Properties().Select(x => x.Name));
        }

        [Fact]
        public async Task GetSlotsListsTheCardThenTheSixTestSlots()
        {
            var slots = JArray.Parse(await client.GetStringAsync("/Card/GetSlots"));
            Assert.StartsWith("SoftHSM slot ID", (string)slots[0]["SlotName"]);
            // The six test PFX names come last. With one card and six files, Count is 7, so
            // indexes 1 and 6 are the two ends checked.
            Assert.Equal("745418_test1@test.com.pfx", (string)slots[slots.Count - 6]["SlotName"]);
            Assert.Equal("684416_testkurum03@test.com.tr.pfx", (string)slots[slots.Count - 1]["SlotName"]);
        }

        [Fact]
        public async Task UnknownTerminalIsBadRequestWithItsMessage()
        {
            var response = await Post("/Card/GetCertificate", new { Terminal = "Olmayan Okuyucu", PinCode = "123456" });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The message is read from the JSON body that ExceptionHandlerMiddleware writes.
            Assert.Equal("Kart okuyucu bulunamadı: Olmayan Okuyucu", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Message"]);
        }

        [Fact]
        public async Task CardCertificateBehindPinSignsTheDocument()
        {
            string terminal = await CardSlotName();
            // A wrong PIN is tried first, and the PKCS#11 error code must appear in the 400 body.
            var wrongPin = await Post("/Card/GetCertificate", new { Terminal = terminal, PinCode = "000000" });
            Assert.Equal(HttpStatusCode.BadRequest, wrongPin.StatusCode);
            Assert.Contains("CKR_PIN_INCORRECT", await wrongPin.Content.ReadAsStringAsync());

            var response = await Post("/Card/GetCertificate", new { Terminal = terminal, PinCode = "123456" });
            // The response is a JSON array of Base64 certificates, and the first one is used.
            string certificate = (string)JArray.Parse(await response.Content.ReadAsStringAsync())[0];
            Assert.Contains("CN=Test Kart", new X509Certificate2(Convert.FromBase64String(certificate)).Subject);
            // Replacing </Belge> with <Signature shows two things: the original content before the
            // signature is unchanged, and the signature sits last inside the root.
            Assert.StartsWith(Document.Replace("</Belge>", "<Signature"), await SignedDocument(certificate));
        }

        [Fact]
        public async Task TestPfxOpensWithItsPinAndSigns()
        {
            // The PFX file name goes in Terminal and its password in PinCode; a wrong password
            // must give 400.
            var wrongPin = await Post("/Card/GetCertificate", new { Terminal = "745418_test1@test.com.pfx", PinCode = "111111" });
            Assert.Equal(HttpStatusCode.BadRequest, wrongPin.StatusCode);

            var response = await Post("/Card/GetCertificate", new { Terminal = "745418_test1@test.com.pfx", PinCode = "745418" });
            string certificate = (string)JArray.Parse(await response.Content.ReadAsStringAsync())[0];
            Assert.Contains("test1@test.com", new X509Certificate2(Convert.FromBase64String(certificate)).Subject);
            Assert.Contains("<Tutar>100.50</Tutar><Signature", await SignedDocument(certificate));
        }

        [Fact]
        public async Task ChangedContentOrNoSignatureIsInvalid()
        {
            var validator = new SignatureValidator();
            // Selects the PFX so that the following SerialSign has a signer; the response is not
            // checked.
            await Post("/Card/GetCertificate", new { Terminal = "745418_test1@test.com.pfx", PinCode = "745418" });
            // Changing the signed amount after signing must break the digest.
            string changed = (await SignedDocument("")).Replace("100.50", "999.50");
            Assert.False((await validator.ValidateXmlAsync(Encoding.UTF8.GetBytes(changed))).IsValid);
            // An unsigned document gets only the single no-signature entry.
            var unsigned = await validator.ValidateXmlAsync(Encoding.UTF8.GetBytes(Document));
            Assert.False(unsigned.IsValid);
            Assert.Equal("Belgede imza bulunamadı.", unsigned.CustomValidateResults[0].Message);
        }
    }
}
