/*
 * Card operations behind the HTTP endpoints. A slot, or a test certificate file, is selected
 * first. After that, the other calls work on that selection until Clearbsc resets it.
 */
using belbeDor.ELedger.Socket.Entities;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.xmlsignature;

namespace belbeDor.ELedger.Socket.Common.Interfaces
{
    public interface ICardService
    {
        List<Slot> GetSlots();
        bool SetSelectedSlot(string terminal);
        List<Certificate> GetSelectedSlotCertificates();
        string SelectedSlotLogin(string pin);
        BaseResult GetBase(Certificate certificate);
        List<Certificate> SetSelectedTestSlot(string terminal, string pin);
        Context CreateContext();
        void Clearbsc();
    }
}
