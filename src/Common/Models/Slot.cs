/*
 * A PKCS#11 slot with a token present: its numeric ID and its description.
 */
namespace belbeDor.Activation.Socket.Common.Models
{
    public class Slot
    {
        public ulong SlotID { get; set; }
        public string SlotName { get; set; }
    }
}
