#!/bin/bash
# Runs the built launcher as a user would: mono from the build output, stubs/ first on PATH, under its own Xvfb.
cd "$(dirname "$0")/.."
OUT=$PWD/bin/Debug/net48
TMP=$(mktemp -d)
export PATH="$PWD/stubs:$PATH" DISPLAY=:87
pids=()
pass=0
fail=0

Xvfb $DISPLAY >/dev/null 2>&1 &
pids+=($!)
trap 'kill "${pids[@]}" $(listeners) 2>/dev/null; rm -rf "$TMP"' EXIT
sleep 1

# PIDs listening on the launcher's ports, or on the one port given.
listeners() { ss -Hltnp "sport >= :${1:-5328} and sport <= :${1:-5358}" | sed -n 's/.*pid=\([0-9]*\).*/\1/p'; }
# A launcher that hangs on an error box is stopped rather than holding the run. The service it starts
# keeps the launcher's output, so that goes to a file and not to a pipe that waits for the service.
# The browser stand-in can still be printing when the launcher exits, so it is waited for.
launch() { timeout 60 mono "$1/JalteTro.exe"; local code=$?; while pgrep -f stubs/xdg-open >/dev/null; do sleep 0.1; done; return $code; }
health() { curl -fsS "http://127.0.0.1:$1/api/health"; }
result() { if [ "$2" = 0 ]; then pass=$((pass + 1)); echo "ok - $1"; else fail=$((fail + 1)); echo "FAIL - $1"; fi; }
# An app folder copy with its own exe; node_modules is linked, not copied.
copy_app() {
  mkdir "$1"
  for f in "$OUT"/*; do
    if [ "${f##*/}" = node_modules ]; then ln -s "$f" "$1/"; else cp -r "$f" "$1/"; fi
  done
}
# Starts a launcher that shows an error box, presses Return on that box and gives the launcher's exit code.
press_error() {
  launch "$1" >"$TMP/out" &
  pids+=($!)
  win=$(timeout 90 xdotool search --sync --name '^JalteTro$' | head -1)
  [ -n "$win" ] && xdotool key --window "$win" Return 2>/dev/null
  wait $!
}

node -e "require('http').createServer((q, s) => s.end('not the service')).listen(5328, '127.0.0.1')" &
foreign=$!
pids+=($foreign)
until curl -s -o /dev/null http://127.0.0.1:5328; do sleep 0.1; done
launch "$OUT" >"$TMP/start"
[ $? = 0 ] && grep -qF "http://127.0.0.1:5329/?build=stub-1&t=" "$TMP/start" && grep -qx "JalteTro Quote Tool" "$TMP/start" \
  && health 5329 | grep -qF "\"buildId\":\"stub-1\",\"appRoot\":\"$OUT\"" && kill -0 $foreign
result "start: skips a foreign listener, starts the service on 5329 and opens its page" $?

service=$(listeners 5329)
launch "$OUT" >"$TMP/reuse"
[ $? = 0 ] && grep -qF "http://127.0.0.1:5329/?build=stub-1&t=" "$TMP/reuse" && [ "$(listeners 5329)" = "$service" ] \
  && [ "$(listeners | sort)" = "$(printf '%s\n' $foreign $service | sort)" ]
result "reuse: opens the running service again and starts no other" $?
kill $(listeners)
while [ -n "$(listeners)" ]; do sleep 0.1; done

copy_app "$TMP/old"
sed -i 's/stub-1/stub-0/' "$TMP/old/build-info.json"
launch "$TMP/old" >/dev/null
old=$(listeners 5328)
rm -rf "$OUT/data"
launch "$OUT" >/dev/null
[ $? = 0 ] && [ -n "$old" ] && ! ps -o stat= -p "$old" | grep -qv Z \
  && grep -qP "\tstop-stale-service\tport=5328 pid=$old " "$OUT/data/launcher.log" \
  && health 5328 | grep -qF "\"buildId\":\"stub-1\",\"appRoot\":\"$OUT\""
result "stale service: stops another build's service and starts its own on 5328" $?
kill $(listeners)
while [ -n "$(listeners)" ]; do sleep 0.1; done

copy_app "$TMP/incomplete"
rm "$TMP/incomplete/public/index.html"
press_error "$TMP/incomplete"
[ $? = 1 ] && [ -n "$win" ] && [ -z "$(listeners)" ]
result "incomplete folder: shows the error box, exits 1 and starts nothing" $?

copy_app "$TMP/dead"
echo 'process.exit(1);' >"$TMP/dead/server.mjs"
press_error "$TMP/dead"
[ -n "$win" ] && ! grep -q http "$TMP/out" && [ -z "$(listeners)" ]
result "service does not start: shows the error box and opens nothing" $?

echo "$pass passed, $fail failed"
[ $fail = 0 ]
