/*
 * Body posted to SerialSign: a Base64 certificate and a Base64 XML document.
 */
namespace belbeDor.Activation.Socket.Common.Models
{
    public class SerialSignRequest
    {
        public string Certificate { get; set; }
        public string DocumentBase64 { get; set; }
    }
}
