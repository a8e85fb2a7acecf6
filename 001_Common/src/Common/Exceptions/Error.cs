/*
 * Plain data holder for one validation finding: a title, a description, the ledger entry number it
 * concerns and a numeric code, all set by the constructor and writable afterwards.
 */
namespace belbeDor.ELedger.Socket.Common.Exceptions
{
    public class Error
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string EntryNumber { get; set; }
        public int Code { get; set; }

        public Error(string title, string description, string entryNumber, int code)
        {
            Title = title;
            Description = description;
            EntryNumber = entryNumber;
            Code = code;
        }
    }
}
