#!/usr/bin/env bash
# Installs what the build, the tests and the host need: Debian's wkhtmltopdf (renders the PDFs) and
# poppler-utils (pdftotext, read by the tests), TinyMCE 8.2.0 from npm into the plug-in's folder, and the
# files that the host's stand-in for the libraries' download servers answers with (stubs/Nop.Web/Downloads).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v wkhtmltopdf >/dev/null || ! command -v pdftotext >/dev/null || ! command -v zip >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq wkhtmltopdf poppler-utils zip >/dev/null
fi
tinymce=stubs/Nop.Web/Plugins/MelveVo.PDFInvoice/js/tinymce
if [ ! -f "$tinymce/tinymce.min.js" ]; then
  npm install --no-save --no-audit --no-fund --loglevel=error --prefix .tinymce tinymce@8.2.0 >/dev/null
  mkdir -p "$tinymce"
  cp -r .tinymce/node_modules/tinymce/. "$tinymce/"
fi
downloads=$PWD/stubs/Nop.Web/Downloads
zip=$downloads/download.tiny.cloud/tinymce/community/tinymce_8.2.0.zip
if [ ! -f "$zip" ]; then
  mkdir -p "$(dirname "$zip")"
  (cd "$tinymce" && zip -qr "$zip" .)
fi
zip=$downloads/github.com/wkhtmltopdf/packaging/releases/download/0.12.6-1/wkhtmltox-0.12.6-1.linux.zip
if [ ! -f "$zip" ]; then
  #no served package holds wkhtmltox's native library for these machines: a placeholder, which the
  #DinkToPdf stand-in never loads (it renders with the wkhtmltopdf command)
  mkdir -p "$(dirname "$zip")"
  library=$(mktemp -d)/libwkhtmltox.so
  echo "Placeholder for wkhtmltox's native library, which no served package holds; the DinkToPdf stand-in renders with the wkhtmltopdf command." > "$library"
  zip -qj "$zip" "$library"
fi
