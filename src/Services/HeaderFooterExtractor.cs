/*
 * Splits an HTML document into a body and standalone header and footer pages, based on elements
 * with fixed marker ids. Extract parses the HTML with AngleSharp and reads each region's height
 * through GetRegionHeight. It passes the region's markup, together with the document head's
 * content, to BuildPageOverlay, which wraps it in its own 210mm-wide page, and then removes the
 * region from the body. BuildHtmlPreviewDocument instead keeps a single document for preview: it
 * leaves the regions in place, pads the body for them and appends the page-field script. Both
 * methods give the input back when no marker is found or when parsing throws.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using System;
using System.Globalization;
using System.Text;
namespace MelveVo.Plugin.Misc.PDFInvoice.Services
{
    public static class HeaderFooterExtractor
    {
        /// <summary>
        /// Only the first element carrying each id is looked up, in Extract and in the preview.
        /// </summary>
        public const string HeaderMarkerId = "pdf-page-header";
        public const string FooterMarkerId = "pdf-page-footer";
        /// <summary>
        /// Fallback height in millimetres, used when data-h is missing or out of range.
        /// </summary>
        private const int DefaultRegionHeightMm = 25;

		// 注入到页眉/页脚 HTML 中的字段替换脚本：
		// 把 #pdfPage/#pdfTotal 的文本替换成 URL 查询串中 page / topage 的值。
		// 只替换这两个 ID 的文本，其余内容原样保留。
		private const string PageFieldScript = "<script>(function(){function q(k){var m=location.search.match(new RegExp('[?&]'+k+'=([^&]*)'));return m?decodeURIComponent(m[1]):'';}var p=document.getElementById('pdfPage');var t=document.getElementById('pdfTotal');if(p)p.textContent=q('page');if(t)t.textContent=q('topage');})();</script>";
		/// <summary>
		/// A region that is absent keeps height 0 and null HTML, so HasHeader or HasFooter reports
		/// false for it.
		/// </summary>
		public static ExtractResult Extract(string bodyHtml)
        {
            // Body is set first so that the early returns hand back the input, with null turned
            // into an empty string.
            ExtractResult extractResult = new ExtractResult { Body = (bodyHtml ?? string.Empty) };
            if (string.IsNullOrWhiteSpace(bodyHtml))
            {
                return extractResult;
            }
            try
            {
                IHtmlDocument htmlDocument = new HtmlParser().ParseDocument(bodyHtml);
                IElement headerElement = htmlDocument.GetElementById(HeaderMarkerId);
                IElement footerElement = htmlDocument.GetElementById(FooterMarkerId);
                if (headerElement == null && footerElement == null)
                {
                    return extractResult;
                }
                // The whole inner HTML of the head is read once, before any removal, and shared by
                // both overlays so each region keeps the document's styles.
                string styles = htmlDocument.Head?.InnerHtml ?? string.Empty;
                if (headerElement != null)
                {
                    extractResult.HeaderHeightMm = GetRegionHeight(headerElement);
                    extractResult.HeaderHtml = BuildPageOverlay(styles, headerElement.OuterHtml, isHeader: true, extractResult.HeaderHeightMm);
                    // The region is removed only after its OuterHtml has been captured, so it
                    // appears in its overlay but is not printed again in the body.
                    headerElement.Remove();
                }
                if (footerElement != null)
                {
                    extractResult.FooterHeightMm = GetRegionHeight(footerElement);
                    extractResult.FooterHtml = BuildPageOverlay(styles, footerElement.OuterHtml, isHeader: false, extractResult.FooterHeightMm);
                    footerElement.Remove();
                }
                // DocumentElement.OuterHtml serializes from the html element, so any doctype of
                // the input is not carried over.
                extractResult.Body = htmlDocument.DocumentElement.OuterHtml;
                return extractResult;
            }
            catch (Exception)
            {
                // Any parse or DOM failure discards partial results and returns the original text
                // without header or footer.
                return new ExtractResult { Body = bodyHtml };
            }
        }

        /// <summary>
        /// Accepts integers from 1 to 199 in invariant culture: data-h="40" gives 40, while "0",
        /// "250", "abc" or "12.5" give 25.
        /// </summary>
        private static int GetRegionHeight(IElement el)
        {
            string attribute = el.GetAttribute("data-h");
            if (!string.IsNullOrWhiteSpace(attribute) && int.TryParse(attribute, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result > 0 && result < 200)
            {
                return result;
            }
            return DefaultRegionHeightMm;
        }
		/// <summary>
		/// The body is padded by the region height plus 2mm, with at least 10mm: a data-h of 25
		/// gives padding-top:27mm, and a data-h of 5 gives 10mm.
		/// </summary>
		public static string BuildHtmlPreviewDocument(string bodyHtml)
		{
			if (string.IsNullOrWhiteSpace(bodyHtml))
				return bodyHtml ?? string.Empty;

			try
			{
				var doc = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(bodyHtml);
				var headerEl = doc.GetElementById(HeaderMarkerId);
				var footerEl = doc.GetElementById(FooterMarkerId);
				if (headerEl == null && footerEl == null)
					return bodyHtml;

				int hPad = headerEl != null ? GetRegionHeight(headerEl) : 0;
				int fPad = footerEl != null ? GetRegionHeight(footerEl) : 0;
				var ci = System.Globalization.CultureInfo.InvariantCulture;

				var sb = new System.Text.StringBuilder();
				sb.Append("<style>");
				sb.Append("#pdf-page-header,#pdf-page-footer{display:block!important}");
				sb.Append("body{margin:0!important;padding:0!important;width:210mm;box-sizing:border-box;}");
				if (headerEl != null)
					sb.Append("body{padding-top:").Append(Math.Max(10, hPad + 2).ToString(ci)).Append("mm!important}");
				if (footerEl != null)
					sb.Append("body{padding-bottom:").Append(Math.Max(10, fPad + 2).ToString(ci)).Append("mm!important}");
				sb.Append("</style>");

				// These empty elements with the marker ids, placed 9999mm outside the page, go
				// into the same string that is appended to the head.
				if (headerEl != null)
					sb.Append("<div id='").Append(HeaderMarkerId).Append("' style='position:fixed;top:-9999mm;left:0;width:210mm;'></div>");
				if (footerEl != null)
					sb.Append("<div id='").Append(FooterMarkerId).Append("' style='position:fixed;bottom:-9999mm;left:0;width:210mm;'></div>");

				// A utf-8 meta is prepended only when the head has no style element yet.
				if (doc.Head != null
					&& doc.Head.QuerySelector("style") == null)
					doc.Head.InnerHtml = "<meta charset='utf-8'>" + doc.Head.InnerHtml;

				if (doc.Head != null)
					doc.Head.InnerHtml += sb.ToString();
				// The script is added at the end of the body, so the pdfPage and pdfTotal elements
				// already exist when it runs; without page or topage in the URL they show empty
				// text.
				if (doc.Body != null)
					doc.Body.InnerHtml += PageFieldScript;

				return doc.DocumentElement.OuterHtml;
			}
			catch (Exception)
			{
				return bodyHtml;
			}
		}

        /// <summary>
        /// A non-positive height falls back to 10mm. The header is anchored at the top and clipped,
        /// while the footer is anchored at the bottom with visible overflow, so taller footer
        /// content extends above its box.
        /// </summary>
        private static string BuildPageOverlay(string styles, string regionOuterHtml, bool isHeader, int regionHeightMm)
        {
            int mm = ((regionHeightMm <= 0) ? 10 : regionHeightMm);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("<!doctype html><html><head><meta charset='utf-8'>");
            stringBuilder.Append("<style>@page{margin:0}body{margin:0;font-family:Arial,sans-serif}</style>");
            if (!string.IsNullOrEmpty(styles))
            {
                stringBuilder.Append(styles);
            }
            string position = (isHeader ? "top:0" : "bottom:0");
            string overflow = (isHeader ? "hidden" : "visible");
            stringBuilder.Append("</head><body><div class='pdf-page-overlay' style='position:relative;width:210mm;height:" + mm.ToString(CultureInfo.InvariantCulture) + "mm;overflow:" + overflow + "'>");
            stringBuilder.Append("<div style='position:absolute;left:0;" + position + ";width:210mm'>");
            stringBuilder.Append(regionOuterHtml);
            // The script is added only when the region contains one of the field ids.
            if (ContainsPageField(regionOuterHtml))
            {
                stringBuilder.Append(PageFieldScript);
            }
            stringBuilder.Append("</div></div></body></html>");
            return stringBuilder.ToString();
        }
		private static bool ContainsPageField(string regionHtml)
		{
			if (string.IsNullOrEmpty(regionHtml)) return false;
			return ContainsFieldId(regionHtml, "pdfPage")
				|| ContainsFieldId(regionHtml, "pdfTotal");
		}

		/// <summary>
		/// This is a textual, case-insensitive search for double-quoted, single-quoted or unquoted
		/// forms; because of the unquoted form, any unquoted id that starts with the name also
		/// counts.
		/// </summary>
		private static bool ContainsFieldId(string html, string id)
		{
			return html.IndexOf("id=\"" + id + "\"", StringComparison.OrdinalIgnoreCase) >= 0
				|| html.IndexOf("id='" + id + "'", StringComparison.OrdinalIgnoreCase) >= 0
				|| html.IndexOf("id=" + id, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Heights are in millimetres; HasHeader and HasFooter depend on the HTML being present,
		/// not on the heights.
		/// </summary>
		public class ExtractResult
        {
            public string Body { get; set; }

            public string HeaderHtml { get; set; }

            public string FooterHtml { get; set; }

            public int HeaderHeightMm { get; set; }

            public int FooterHeightMm { get; set; }

            public bool HasHeader => !string.IsNullOrEmpty(HeaderHtml);

            public bool HasFooter => !string.IsNullOrEmpty(FooterHtml);
        }
    }
}
