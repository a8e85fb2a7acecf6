/*
 * Maps a three-level XML ledger document onto plain objects for XmlSerializer. A BOOK_MAIN root
 * carries COMPANYVKN, the period bounds and a list of ENTRY_HEADER entries, and each entry holds a
 * list of ENTRY_DETAIL lines. Every value, including amounts and dates, is kept as a string, so no
 * parsing or format checking happens during deserialization.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

public class BOOK_MAIN
{
    [XmlElement("COMPANYVKN")]
    public string COMPANYVKN { get; set; }

    [XmlElement("PERIODSTART")]
    public string PERIODSTART { get; set; }

    [XmlElement("PERIODEND")]
    public string PERIODEND { get; set; }

    /// <summary>
    /// With XmlElement on a List, each ENTRY_HEADER element sits directly under the root with no
    /// wrapping container element. For example, three ENTRY_HEADER children give a list of three.
    /// </summary>
    [XmlElement("ENTRY_HEADER")]
    public List<ENTRY_HEADER> ENTRY_HEADER { get; set; }
}

public class ENTRY_HEADER
{
    [XmlElement("ENTEREDBY")]
    public string ENTEREDBY { get; set; }

    [XmlElement("ENTEREDDATE")]
    public string ENTEREDDATE { get; set; }

    [XmlElement("ENTRYNUMBER")]
    public string ENTRYNUMBER { get; set; }

    [XmlElement("ENTRYCOMMENT")]
    public string ENTRYCOMMENT { get; set; }

    [XmlElement("TOTALDEBIT")]
    public string TOTALDEBIT { get; set; }

    [XmlElement("TOTALCREDIT")]
    public string TOTALCREDIT { get; set; }

    [XmlElement("ENTRYNUMBERCOUNT")]
    public string ENTRYNUMBERCOUNT { get; set; }

    /// <summary>
    /// Detail lines use the same unwrapped form. TOTALDEBIT and TOTALCREDIT are plain strings, so
    /// nothing here relates them to the AMOUNT values of these lines.
    /// </summary>
    [XmlElement("ENTRY_DETAIL")]
    public List<ENTRY_DETAIL> ENTRY_DETAIL { get; set; }
}

public class ENTRY_DETAIL
{
    [XmlElement("LINENUMBER")]
    public string LINENUMBER { get; set; }

    [XmlElement("LINENUMBERCOUNTER")]
    public string LINENUMBERCOUNTER { get; set; }

    [XmlElement("ACCOUNTMAINID")]
    public string ACCOUNTMAINID { get; set; }

    [XmlElement("ACCOUNTMAINDESCRIPTION")]
    public string ACCOUNTMAINDESCRIPTION { get; set; }

    [XmlElement("ACCOUNTSUBDESCRIPTION")]
    public string ACCOUNTSUBDESCRIPTION { get; set; }

    [XmlElement("ACCOUNTSUBID")]
    public string ACCOUNTSUBID { get; set; }

    [XmlElement("AMOUNT")]
    public string AMOUNT { get; set; }

    [XmlElement("DEBITCREDITCODE")]
    public string DEBITCREDITCODE { get; set; }

    [XmlElement("POSTINGDATE")]
    public string POSTINGDATE { get; set; }

    [XmlElement("DOCUMENTTYPE")]
    public string DOCUMENTTYPE { get; set; }

    [XmlElement("DOCUMENTTYPEDESCRIPTION")]
    public string DOCUMENTTYPEDESCRIPTION { get; set; }

    [XmlElement("DOCUMENTNUMBER")]
    public string DOCUMENTNUMBER { get; set; }

    [XmlElement("DOCUMENTREFERENCE")]
    public string DOCUMENTREFERENCE { get; set; }

    [XmlElement("DOCUMENTDATE")]
    public string DOCUMENTDATE { get; set; }

    [XmlElement("DETAILCOMMENT")]
    public string DETAILCOMMENT { get; set; }
}
