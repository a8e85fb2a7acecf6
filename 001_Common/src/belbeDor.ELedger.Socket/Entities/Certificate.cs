/*
 * Serial number and subject of a certificate. GetBase matches on SerialNumber.
 */
namespace belbeDor.ELedger.Socket.Entities
{
	public class Certificate
	{
		public string SerialNumber { get; set; }
		public string Subject { get; set; }
	}
}
