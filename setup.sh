#!/usr/bin/env bash
# Installs what the build, the tests and the host need: Debian's wkhtmltopdf (renders the PDFs) and
# poppler-utils (pdftotext, read by the tests), and TinyMCE 8.2.0 from npm into the plug-in's folder.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v wkhtmltopdf >/dev/null || ! command -v pdftotext >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wkhtmltopdf poppler-utils >/dev/null
fi
tinymce=stubs/Nop.Web/Plugins/MelveVo.PDFInvoice/js/tinymce
if [ ! -f "$tinymce/tinymce.min.js" ]; then
  npm install --no-save --no-audit --no-fund --loglevel=error --prefix .tinymce tinymce@8.2.0 >/dev/null
  mkdir -p "$tinymce"
  cp -r .tinymce/node_modules/tinymce/. "$tinymce/"
fi
