#!/usr/bin/env bash
# Her şeyi derler, testlerin ihtiyaç duyduğu yardımcı sunucuları başlatır, testleri çalıştırır
# ve başlattıklarını durdurur.
set -euo pipefail
cd "$(dirname "$0")"

run=$(mktemp -d)
pids=()
stop_all() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  wait 2>/dev/null || true
  rm -rf "$run"
}
trap stop_all EXIT

# Arka planda başlatır; port açılana kadar bekler.
start() {
  local port=$1 name=$2; shift 2
  "$@" > "$run/$name.log" 2>&1 &
  pids+=($!)
  for _ in $(seq 1 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return 0; sleep 0.2; done
  echo "$name başlamadı:"; cat "$run/$name.log"; return 1
}

dotnet build LORRIRIA.MukellefKontrol.sln
dotnet build stubs/HttpStandIn/HttpStandIn.csproj -c Release
dotnet build stubs/SqlServerStandIn/SqlServerStandIn.csproj -c Release

mkdir -p "$run/sql"
start 14330 SqlServerStandIn dotnet stubs/SqlServerStandIn/bin/Release/net10.0/SqlServerStandIn.dll --port 14330 --data "$run/sql" --user sa --password Stub_Pass1

start 8090 HttpStandIn dotnet stubs/HttpStandIn/bin/Release/net10.0/HttpStandIn.dll --port 8090 --user elogo --password elogo-pass

# Posta (aiosmtpd, Maildir'e yazar) ve güncelleme (pyftpdlib: EDevletKontrol/ altında version.txt ve zip)
export MAILDIR="$run/mail"
mkdir -p "$MAILDIR/cur" "$MAILDIR/new" "$MAILDIR/tmp" "$run/ftp/EDevletKontrol"
printf '1.1.0\nEDevletKontrol_1.1.0.zip\nTest sürümü\n' > "$run/ftp/EDevletKontrol/version.txt"
echo 1.1.0 > "$run/surum.txt"
(cd "$run" && /usr/bin/python3 -m zipfile -c ftp/EDevletKontrol/EDevletKontrol_1.1.0.zip surum.txt)
start 2525 smtp /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$MAILDIR"
start 2121 ftp /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -d "$run/ftp" -u update -P update-pass

# Masaüstü sayfalarının testleri için sanal ekran (Xvfb boş bir ekran numarası seçer)
Xvfb -displayfd 3 -screen 0 1280x900x24 3> "$run/display" > "$run/xvfb.log" 2>&1 &
pids+=($!)
for _ in $(seq 1 100); do [ -s "$run/display" ] && break; sleep 0.2; done
export DISPLAY=":$(cat "$run/display")"

dotnet test LORRIRIA.MukellefKontrol.sln --no-build
