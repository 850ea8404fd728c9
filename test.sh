#!/usr/bin/env bash
# Her şeyi derler, testlerin ihtiyaç duyduğu yardımcı sunucuları başlatır, testleri çalıştırır
# ve başlattıklarını durdurur.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build LORRIRIA.MukellefKontrol.sln
dotnet test LORRIRIA.MukellefKontrol.sln --no-build
