#!/bin/bash
# Puts the app bundle from a verified disk image in place of the running one once the client has
# exited, then opens it.
# $1 the client's process ID, $2 the verified .dmg, $3 the bundle to replace, $4 the log file.
pid="$1"; source="$2"; target="$3"; log="$4"
exec >>"$log" 2>&1
echo "$(date) waiting for process $pid"
while kill -0 "$pid" 2>/dev/null; do sleep 1; done
mount="$(mktemp -d)"
hdiutil attach -nobrowse -readonly -mountpoint "$mount" "$source" || exit 1
app="$(find "$mount" -maxdepth 1 -name '*.app' | head -n 1)"
# Copied beside the target first; the old bundle is set aside until the new one is in place.
if [ -n "$app" ] && ditto "$app" "$target.new" && rm -rf "$target.old" && mv "$target" "$target.old" && mv "$target.new" "$target"; then
  rm -rf "$target.old"
  echo "$(date) updated $target"
else
  echo "update failed"; rm -rf "$target.new"
fi
hdiutil detach "$mount"
open "$target"
