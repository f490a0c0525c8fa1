/*
 * Contract for choosing a card reader slot or a test PFX file, logging in, listing certificates
 * and producing signed XML. CardManager keeps the selection in fields between calls, so a slot or
 * PFX must be selected before signing.
 */
using belbeDor.Activation.Socket.Common.Models;
using System.Collections.Generic;

namespace belbeDor.Activation.Socket.Common.Interfaces
{
    public interface ICardService
    {
        List<Slot> GetSlots();
        void ClearSelectedSlot();
        void SetSelectedSlot(string terminal);
        List<string> GetSelectedSlotCertificates();
        string SelectedSlotLogin(string pinCode);
        void GetBaseSigner(string certificate);
        byte[] SerialSign(string certificate, string documentBase64);
        List<string> SetSelectedTestSlot(string terminal, string pinCode);
        bool IsPfx();
        byte[] SerialTestSign(string documentBase64);
    }
}
