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

start 8090 HttpStandIn dotnet stubs/HttpStandIn/bin/Release/net10.0/HttpStandIn.dll --port 8090 --user elogo --password elogo-pass

dotnet test LORRIRIA.MukellefKontrol.sln --no-build
