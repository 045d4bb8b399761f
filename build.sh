#!/usr/bin/env bash
# Собирает MilaLin, Updater и тесты и запускает тесты под Mono в xvfb-run.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)

gcc -shared -fPIC -O2 -o stubs/serial/libmodemlines.so stubs/serial/libmodemlines.c -ldl
dotnet build 002_Updater/Updater.csproj -nologo -v q
dotnet build 001_EvleLia/tests/MilaLin.Tests.csproj -nologo -v q
# Заглушка библиотеки emvgatessl (терминал gcs) - в папку программы и в папку тестов, где она запускается
for out in 001_EvleLia/bin/Debug/net48 001_EvleLia/tests/bin/Debug/net48; do
    gcc -shared -fPIC -O2 -o $out/libemvgatessl.so stubs/pos/emvgatessl.c -lpthread
done

runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472)/xunit.console.exe
cd 001_EvleLia/tests/bin/Debug/net48
set +e
MONO_IOMAP=all xvfb-run -a mono "$runner" MilaLin.Tests.dll -parallel none -xml "$root/test-results.xml" "$@"
rc=$?
set -e
python3 - "$root/test-results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
total, failed, skipped = int(a.get("total")), int(a.get("failed")) + int(a.get("errors")), int(a.get("skipped"))
print(f"{total - failed - skipped} passed, {failed} failed, {skipped} skipped")
PY
exit $rc
