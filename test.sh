#!/usr/bin/env bash
# Builds the installer and the program, then runs each self-test flag of Program.Main
# under Xvfb, each in a fresh folder, and judges it by its exit code and result file.
set -u
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
pass=0; fail=0
check() { if [ "$2" = ok ]; then pass=$((pass+1)); echo "PASS $1"; else fail=$((fail+1)); echo "FAIL $1"; fi; }
dotnet build 001_part/Setup.csproj -nologo -v q >/tmp/welrinor-build.log 2>&1 && [ -f 002_App/bin/Debug/net48/WelriNor.exe ] && b=ok || { b=no; tail -20 /tmp/welrinor-build.log; }
check build $b
if [ "$b" = ok ]; then
  dir=$(mktemp -d) && (cd "$dir" && timeout -k 10 120 xvfb-run -a -s "-screen 0 1280x900x24" mono "$root/001_part/bin/Debug/net48/Setup.exe" --preview) && [ -s "$dir/setup-preview.png" ] && r=ok || r=no
  check "setup --preview" $r
fi
app="$root/002_App/bin/Debug/net48/WelriNor.exe"
# flag [args...] = result file that a passing run leaves
tests=("--test=test-result.txt" "--account-test=account-test-result.txt" "--polish-test=polish-test-result.txt"
 "--revision-test=revision-test-result.txt" "--excel-test=excel-test-result.txt" "--final-test=final-test-result.txt"
 "--offer-template-test=offer-template-test-result.txt" "--v162-test=v162-test-result.txt" "--remote-license-test=."
 "--workspace-test=workspace-layout-preview.png" "--laptop-preview=laptop-layout-preview.png"
 "--layout-preview 1280 720 3 layout-1280.png=layout-1280.png" "--cari-test=cari-test-result.txt"
 "--operator-test=operator-test-result.txt" "--settings-test=settings-ui-test-result.txt"
 "--offer-test=offer-test-result.txt" "--fleet-test=fleet-test-result.txt" "--online-test=online-test-result.txt")
# the online server stand-in (stubs/) for --online-test, on this machine only
data=$(mktemp -d)
python3 stubs/online_server.py --data "$data" --port 8765 --company "Test Vinç" --admin yonetici:Parola123 >"$data/server.log" 2>&1 & server=$!
trap 'kill $server 2>/dev/null' EXIT
export WELRINOR_ONLINE_URL=http://127.0.0.1:8765 WELRINOR_RELEASE_DIR="$data/releases"
for t in "${tests[@]}"; do
  result=${t##*=}; set -- ${t%=*}
  [ -z "${ONLY:-}" ] || [[ " $ONLY " == *" $1 "* ]] || continue
  dir=$(mktemp -d); cp 002_App/Resources/Logo.png "$dir/"   # ValidateProfiles encodes ./Logo.png
  (cd "$dir" && timeout -k 10 600 xvfb-run -a -s "-screen 0 1600x1000x24" mono "$app" "$@" >out.log 2>&1); rc=$?
  if [ $rc -eq 0 ] && [ -e "$dir/$result" ] && ! ls "$dir"/*failure*.txt >/dev/null 2>&1; then check "$*" ok
  else check "$*" no; echo "  exit $rc in $dir"; cat "$dir"/*failure*.txt 2>/dev/null | head -15; tail -5 "$dir/out.log"; fi
done
echo "$pass passed, $fail failed"
[ $fail -eq 0 ]
