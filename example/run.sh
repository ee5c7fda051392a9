#!/usr/bin/env bash
# Builds, starts the WorkflowMax API replacement (with the sign-in stand-in) on 127.0.0.1, runs the
# example connector run against it and stops the replacement. Extra "Name=value" arguments go to
# the example.
set -eu
cd "$(dirname "$0")/.."
port=${WFM_PORT:-5191}
token=sample-access-token
dotnet build ConnectorWFMV3.sln -v q -nologo >/dev/null
mono stubs/WfmApi/bin/Debug/net48/WfmApi.exe "$port" "$token" ${WFM_CALL_LIMIT:-} &
server=$!
trap 'kill $server' EXIT
sleep 1
mono example/bin/Debug/net48/Example.exe \
    "Base API URL=http://127.0.0.1:$port/" \
    "Client ID=sample-client" "Client Secret=sample-secret" "Organization Name=Firm Practice" \
    "Earliest creation date=2024-01-01" "Latest creation date=2024-12-31" \
    "Excluded Job States=Completed" "Earliest Note Date=01/01/2020 12:00 AM" \
    "required:WFMRequestTokenCode=sample-request-code" "required:WFMAccessToken=$token" \
    "required:WFMTokenExpiry=$(date -u -d '+1 day' '+%d/%m/%Y %I:%M:%S %p')" \
    "required:WFMTenantId=7e0a0000-0002-4b2c-9d3e-wfm000000002" \
    "server:Custom_WFMAuthUrl=http://127.0.0.1:$port/connect/token" \
    "server:Custom_WFMConnectionsUrl=http://127.0.0.1:$port/connections" \
    "server:Custom_WFMAddressMapping=StateToCity" \
    "server:Custom_WFMEnumListImportPaths=Project Statuses=Jobs.State,Referral Sources=Clients.ReferralSource,Termination Reasons=Staff.ChangeFromDetail" \
    "$@"
