/*
 * One signature's verdict with a readable message from SignatureValidator.
 */
namespace belbeDor.Activation.Socket.Common.Models
{
    public class CustomValidateResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
