/*
 * Names the two document kinds, invoice and packing slip, numbered from 1.
 */
namespace MelveVo.Plugin.Misc.PDFInvoice.Domain;

public enum TemplateType
{
    Invoice = 1,
    PackagingSlip = 2
}
