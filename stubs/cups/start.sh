#!/usr/bin/env bash
# Stands in for the kiosk's installed system printer: starts CUPS (cupsd, as root) if it is not
# running and adds the printer PDF of cups-pdf, which writes each printed document as a PDF to
# /tmp/printers-pdf (named after the job: ...-job_N.pdf). Mono's System.Drawing.Printing lists
# CUPS's printers, so GetSystemPrinters and system_printer_name "PDF" reach it.
set -eu
out=/tmp/printers-pdf
mkdir -p "$out"
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for _ in $(seq 100); do
    lpstat -r 2>/dev/null | grep -q "is running" && break
    sleep 0.1
done
if ! lpstat -p PDF >/dev/null 2>&1; then
    # cups-pdf reads /etc/cups/cups-pdf-NAME.conf for the device cups-pdf:/NAME
    printf 'Out %s\nLabel 2\n' "$out" > /etc/cups/cups-pdf-PDF.conf
    lpadmin -p PDF -E -v cups-pdf:/PDF -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
fi
