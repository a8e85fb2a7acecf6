/*
 * A plain pair of key and value strings with no logic.
 */
namespace belbeDor.ELedger.Socket.Common.Entities
{
    public class CompanyErpSettingFieldResponse
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
