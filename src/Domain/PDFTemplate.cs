using Nop.Core;
using Nop.Core.Domain.Security;

namespace MelveVo.Plugin.Misc.PDFInvoice.Domain;

public class PDFTemplate : BaseEntity, IAclSupported
{
    /// <summary>
    /// Gets or sets the templat type id
    /// </summary>
    public int TemplateTypeId { get; set; }

    /// <summary>
    /// Gets or sets the language id
    /// </summary>
    public int LanguageId { get; set; }

    /// <summary>
    /// Gets or sets the store id
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// Gets or sets the name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the entity is published
    /// </summary>
    public bool Published { get; set; }

    /// <summary>
    /// Gets or sets the html template
    /// </summary>
    public string HtmlTemplate { get; set; }

    /// <summary>
    /// Gets or sets the date format
    /// </summary>
    public string DateFormat { get; set; }

    /// <summary>
    /// Gets or sets the phone number format
    /// </summary>
    public string PhoneNumberFormat { get; set; }

    /// <summary>
    /// Gets or sets the admin comment
    /// </summary>
    public string AdminComment { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether entity has restricted access, so only certain user can access it
    /// </summary>
    public bool SubjectToAcl { get; set; }

    /// <summary>
    /// Gets or sets a template type
    /// </summary>
    public TemplateType TemplateType
    {
        get => (TemplateType)TemplateTypeId;
        set => TemplateTypeId = (int)value;
    }
}
