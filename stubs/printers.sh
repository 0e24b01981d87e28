#!/usr/bin/env bash
# Stand-in printers for this machine. Mono's System.Drawing.Printing spools to CUPS: this starts
# cupsd when it is not running and makes two queues with the generic PostScript PPD (without a PPD
# Mono's PaperSizes throws):
#   Office                  the default; each job is written to $CALVONEX_PRINT_OUT (/tmp/office.out)
#   Microsoft_Print_to_PDF  virtual by Printers.IsVirtual's name rule; jobs go to /tmp/print-to-pdf.out
# CUPS's own file: device writes nothing for a raw job, so the queues use a small backend,
# "tofile", that writes each job as it comes.
set -e
out=${CALVONEX_PRINT_OUT:-/tmp/office.out}
backend=/usr/lib/cups/backend/tofile
cat > "$backend" <<'SH'
#!/bin/sh
# CUPS backend: tofile:/path writes each job, unchanged, to /path.
[ $# -eq 0 ] && { echo 'direct tofile "Unknown" "Write jobs to a file"'; exit 0; }
if [ -n "$6" ]; then cat -- "$6"; else cat; fi > "${DEVICE_URI#tofile:}"
SH
chmod 0700 "$backend"
if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
  cupsd
  for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.2; done
fi
# lpadmin warns that PPD drivers are deprecated; the generic PPD is what Mono needs.
lpadmin -p Office -E -v "tofile:$out" -m drv:///sample.drv/generic.ppd 2>/dev/null
lpadmin -p Microsoft_Print_to_PDF -E -v tofile:/tmp/print-to-pdf.out -m drv:///sample.drv/generic.ppd 2>/dev/null
lpadmin -d Office
