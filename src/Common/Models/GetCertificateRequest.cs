/*
 * Body posted to GetCertificate: a slot description or PFX name, plus PIN.
 */
namespace belbeDor.Activation.Socket.Common.Models
{
    public class GetCertificateRequest
    {
        public string Terminal { get; set; }
        public string PinCode { get; set; }
    }
}
