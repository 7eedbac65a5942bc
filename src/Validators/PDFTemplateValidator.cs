/*
 * Validates the PDF template model in admin forms, with a single rule on its name.
 */
using FluentValidation;
using MelveVo.Plugin.Misc.PDFInvoice.Models;
using Nop.Core.Domain.Vendors;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.PDFInvoice.Validators
{
    public class PDFTemplateValidator : BaseNopValidator<PDFTemplateModel>
    {
        public PDFTemplateValidator(ILocalizationService localizationService)
        {
            // NotEmpty rejects null, empty and whitespace-only names; the error text is looked up
            // by resource key.
            RuleFor(x => x.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync(Constants.NameRequiredResourceKey));
        }
    }
}
