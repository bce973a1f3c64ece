/*
 * Carries one print job for XML serialization under a Document root: document type and subtype,
 * target printer path and base name, copy count, and a header plus optional body. The
 * Printer-based constructor forwards that printer's Path and LasernetPrinterBaseName to the string
 * constructor, so both constructors end in the same assignments.
 */
using LanriNia.Models.Helpers.PrinterHelper;
using System;
using System.Xml.Serialization;
#nullable enable

namespace LanriNia.Models.Helpers.LasernetHelper;

[XmlRoot("Document")]
public class LasernetDocument : IDisposable
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor to create the object when deserializing.
    /// </summary>
    public LasernetDocument()
    {
        
    }
    public LasernetDocument(string documentType, string documentSubType, string printerUncPath, string lasernetPrinterBaseName, object header, object? body = null, int amountToPrint = 1)
    {
        DocumentType = documentType;
        DocumentSubType = documentSubType;
        PrinterUncPath = printerUncPath;
        PrinterBaseName = lasernetPrinterBaseName;
        Header = header;
        Body = body;
        // AmountToPrint is 1 when the caller passes no count.
        AmountToPrint = amountToPrint;
    }
    public LasernetDocument(string documentType, string documentSubType, Printer printer, object header, object? body = null, int amountToPrint = 1) : this(documentType, documentSubType, printer.Path, printer.LasernetPrinterBaseName, header, body, amountToPrint)
    {
    }

    [XmlElement("DocumentType")]
    public string DocumentType { get; set; }
    [XmlElement("DocumentSubType")]
    public string DocumentSubType { get; set; }
    [XmlElement("PrinterUncPath")]
    public string PrinterUncPath { get; set; }
    [XmlElement("PrinterBaseName")]
    public string PrinterBaseName { get; set; }
    [XmlElement("AmountToPrint")]
    public int AmountToPrint { get; set; }
    
    [XmlElement("Header")]
    public object Header { get; set; }
    [XmlElement("Body")] 
    public object? Body { get; set; }

    public void Dispose()
    {
        
    }
}
