/*
 * Exposes HTTP endpoints that list card slots, select a slot and log in with a PIN, and sign a
 * Base64 document, all through one ICardService that Startup registers as a singleton, so any
 * state it keeps carries over between requests. In Development a second path handles test entries
 * whose names contain a dot instead of the card. Each action logs a failure, writes its message to
 * the console and rethrows it as BadRequestException for the exception middleware in the pipeline.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using belbeDor.Activation.Socket.Common.Exceptions;
using belbeDor.Activation.Socket.Common.Interfaces;
using belbeDor.Activation.Socket.Common.Middlewares;
using belbeDor.Activation.Socket.Common.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace belbeDor.Activation.Socket.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class CardController : ControllerBase
    {
        private readonly ICardService cardService;
        private readonly IHostingEnvironment webHostEnvironment;
        private readonly ILogger<CardController> logger;

        public CardController(ICardService cardService, IHostingEnvironment webHostEnvironment, ILogger<CardController> logger)
        {
            this.cardService = cardService;
            this.webHostEnvironment = webHostEnvironment;
            this.logger = logger;
        }

        [HttpGet("GetSlots")]
        public IActionResult GetSlots()
        {
            try
            {
                var sumSlots = cardService.GetSlots();
                // Six fixed test entries are appended only in Development; each name contains a
                // dot, which is how GetCertificate later routes them to the test path.
                if (webHostEnvironment.IsDevelopment())
                {
                    sumSlots.Add(new Slot { SlotID = 10, SlotName = "745418_test1@test.com.pfx" });
                    sumSlots.Add(new Slot { SlotID = 11, SlotName = "472821_test2@test.com.pfx" });
                    sumSlots.Add(new Slot { SlotID = 12, SlotName = "878482_test3@test.com.pfx" });

                    sumSlots.Add(new Slot { SlotID = 20, SlotName = "638561_testkurum01@test.com.tr.pfx" });
                    sumSlots.Add(new Slot { SlotID = 21, SlotName = "131108_testkurum02@test.com.tr.pfx" });
                    sumSlots.Add(new Slot { SlotID = 22, SlotName = "684416_testkurum03@test.com.tr.pfx" });
                }
                return Ok(sumSlots);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "GetSlots");
                Console.WriteLine(ex.Message);
                // Any failure, including one from the service, is rethrown as BadRequestException
                // with the original message appended to the fixed text.
                throw new BadRequestException("Bir Hata Oluştu Lütfen Consol Ekranını Kontrol Ediniz. " + ex.Message);
            }
        }

        [HttpPost("GetCertificate")]
        public IActionResult GetCertificate([FromBody] GetCertificateRequest getCertificateRequest)
        {
            try
            {
                // A terminal counts as a test entry only when it contains a dot after its first
                // character: "a.pfx" gives index 1 and takes this path, while ".pfx" gives 0 and
                // goes to the card path, as does every name outside Development.
                if (webHostEnvironment.IsDevelopment() && getCertificateRequest.Terminal.IndexOfAny(new char[] { '.' }) > 0)
                {
                    return Ok(cardService.SetSelectedTestSlot(getCertificateRequest.Terminal, getCertificateRequest.PinCode));
                }
                else
                {
                    // The previous selection is cleared before the new terminal is set, and
                    // certificates are read before the PIN login; they are returned only when
                    // login yields exactly "success", otherwise that returned string becomes the
                    // error message.
                    cardService.ClearSelectedSlot();
                    cardService.SetSelectedSlot(getCertificateRequest.Terminal);
                    var result = cardService.GetSelectedSlotCertificates();
                    var loginResult = cardService.SelectedSlotLogin(getCertificateRequest.PinCode);
                    if (loginResult == "success")
                    {
                        return Ok(result);
                    }
                    else
                    {
                        throw new BadRequestException(loginResult);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "GetCertificate");
                Console.WriteLine(ex.Message);
                // This also catches the BadRequestException thrown above and rethrows only its
                // message, so the response carries the innermost text.
                throw new BadRequestException(ex.Message);
            }
        }

        [HttpPost("SerialSign")]
        public async Task<IActionResult> SerialSign(SerialSignRequest serialSignRequest)
        {
            try
            {
                // The test signer is used only in Development and when the service reports a pfx
                // selection; otherwise the card signer is prepared from the request's certificate.
                if (webHostEnvironment.IsDevelopment() && cardService.IsPfx())
                {
                    byte[] signedDocument = cardService.SerialTestSign(serialSignRequest.DocumentBase64);
                    if (signedDocument != null)
                    {
                        // Signed XML is validated before it is returned; on failure the message of
                        // the first failing custom check is added to the error.
                        SignatureValidator signatureValidator = new SignatureValidator();
                        var validateResult = await signatureValidator.ValidateXmlAsync(signedDocument);
                        if (validateResult.IsValid == false)
                        {
                            throw new BadRequestException("İmza doğrulanamadı . " + validateResult.CustomValidateResults.FirstOrDefault(x => x.IsValid == false).Message);
                        }
                        else
                        {
                            return Ok(Convert.ToBase64String(signedDocument));
                        }
                    }
                    else
                    {
                        throw new BadRequestException("Döküman İmzalanamadı.");
                    }
                }
                else
                {
                    // The result of GetBaseSigner is discarded; the call only has to happen before
                    // SerialSign.
                    cardService.GetBaseSigner(serialSignRequest.Certificate);
                    byte[] signedDocument = cardService.SerialSign(serialSignRequest.Certificate, serialSignRequest.DocumentBase64);
                    // A null result means nothing was signed, so it is reported as an error
                    // without validation.
                    if (signedDocument != null)
                    {
                        SignatureValidator signatureValidator = new SignatureValidator();
                        var validateResult = await signatureValidator.ValidateXmlAsync(signedDocument);
                        if (validateResult.IsValid == false)
                        {
                            throw new BadRequestException("İmza Doğrulanamadı. Hata : " + validateResult.CustomValidateResults.FirstOrDefault(x => x.IsValid == false).Message);
                        }
                        else
                        {
                            return Ok(Convert.ToBase64String(signedDocument));
                        }
                    }
                    else
                    {
                        throw new BadRequestException("Döküman İmzalanamadı.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SerialSign");
                Console.WriteLine(ex.Message);
                throw new BadRequestException(ex.Message);
            }

        }
    }
}
