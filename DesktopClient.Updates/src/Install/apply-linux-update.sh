#!/bin/bash
# Puts a verified AppImage in place of the running one once the client has exited, then starts it.
# $1 the client's process ID, $2 the verified AppImage, $3 the AppImage to replace, $4 the log file.
pid="$1"; source="$2"; target="$3"; log="$4"
exec >>"$log" 2>&1
echo "$(date) waiting for process $pid"
while kill -0 "$pid" 2>/dev/null; do sleep 1; done
# Copied beside the target first, so the rename below swaps it in at once.
cp -f "$source" "$target.new" && chmod +x "$target.new" && mv -f "$target.new" "$target" || { echo "update failed"; rm -f "$target.new"; exit 1; }
echo "$(date) updated $target"
nohup "$target" >/dev/null 2>&1 &
