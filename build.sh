#!/usr/bin/env bash
# DorneNo: build and test, or start the program locally.
#   ./build.sh test    builds the solution and runs every test (starts Azurite when nothing answers on 127.0.0.1:10002)
#   ./build.sh start   builds the client, starts Azurite and the stand-in host, and prints the URL to open
set -euo pipefail
cd "$(dirname "$0")"

# Azurite serves the default development account and a second one ("dornenosource") for the copy-from-another-account job.
export AZURITE_ACCOUNTS="${AZURITE_ACCOUNTS:-devstoreaccount1:Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;dornenosource:ZG9ybmVub3NvdXJjZWtleWRvcm5lbm9zb3VyY2VrZXk=}"
export AzureWebJobsStorage="${AzureWebJobsStorage:-DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;}"
URL="${DORNENO_URL:-http://127.0.0.1:5080}"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start_azurite() {
  if listening 10002; then return; fi
  [ -x node_modules/.bin/azurite ] || npm install --no-audit --no-fund >/dev/null
  mkdir -p .azurite
  node_modules/.bin/azurite --silent --skipApiVersionCheck --loose --location .azurite \
    --blobHost 127.0.0.1 --queueHost 127.0.0.1 --tableHost 127.0.0.1 >.azurite/azurite.log 2>&1 &
  for _ in $(seq 1 60); do listening 10002 && return; sleep 0.5; done
  echo "Azurite did not start (see .azurite/azurite.log)" >&2; exit 1
}

case "${1:-test}" in
  test)
    start_azurite
    dotnet build DorneNo.sln
    # One test project after the other: both write to the same emulator account. --blame names the test running if a
    # test host ever dies.
    for tests in tests/DorneNo.Common.Tests tests/DorneNo.FE.Client.Tests; do dotnet test "$tests" --no-build --blame; done
    ;;
  start)
    start_azurite
    # The stand-in host references the client, so this builds the client too.
    dotnet build stubs/StandIn/StandIn.csproj
    echo "DorneNo is starting: open $URL"
    exec dotnet run --no-build --no-launch-profile --project stubs/StandIn -- --urls "$URL" --environment Development
    ;;
  *)
    echo "usage: $0 [test|start]" >&2; exit 2 ;;
esac
