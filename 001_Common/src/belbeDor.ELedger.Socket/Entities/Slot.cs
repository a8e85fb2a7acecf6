/*
 * A slot with a token present: its PKCS#11 ID and description.
 */
namespace belbeDor.ELedger.Socket.Entities
{
	public class Slot
	{
		public ulong SlotID { get; set; }
		/// <summary>
		/// The slot description, which SetSelectedSlot later matches against.
		/// </summary>
		public string SlotName { get; set; }
	}
}
