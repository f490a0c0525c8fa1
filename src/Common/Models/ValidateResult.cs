/*
 * Overall verdict plus one entry per signature, as SignatureValidator fills them.
 */
using System.Collections.Generic;

namespace belbeDor.Activation.Socket.Common.Models
{
    public class ValidateResult
    {
        public bool IsValid { get; set; }
        public List<CustomValidateResult> CustomValidateResults { get; set; }
    }
}
