# Sourced by stubs/start and tests/run (with ROOT and WORK set): makes the https certificate for port 8888,
# gives CUPS a ticket and a receipt printer queue, starts the stand-in services in the working folder (OPS V1 and V2 gRPC, Freeway) with the settings the POS,
# ShoWare and winspool stand-ins read, and stops them when the calling script ends.
# Mono's HttpListener serves https on 8888 with these files.
CERTS=~/.config/.mono/httplistener
if [ ! -f $CERTS/8888.cer ] || [ ! -f $CERTS/8888.pvk ]; then
  mkdir -p $CERTS && (cd $CERTS && makecert -r -n "CN=localhost" -sv 8888.pvk 8888.cer >/dev/null)
fi

# Mono lists CUPS queues as the installed printers; nothing is sent to them (raw jobs go through winspool).
lpstat -r | grep -q "is running" || cupsd
for i in $(seq 50); do lpstat -r | grep -q "is running" && break; sleep 0.2; done
for queue in BOCA_Lemur:9100 EPSON_TM-T88V_Receipt:9101; do
  lpstat -p "${queue%%:*}" >/dev/null 2>&1 || lpadmin -p "${queue%%:*}" -E -v "socket://127.0.0.1:${queue##*:}"
done

V1SETTINGS='C:\Program Files (x86)\ObneVio\OnsitePaymentService\appSettings.json'
[ -f "$WORK/$V1SETTINGS" ] || cp "$ROOT/stubs/appSettings.v1.json" "$WORK/$V1SETTINGS"
mkdir -p "$WORK/ops2"
export POS_CASH_DRAWERS=${POS_CASH_DRAWERS-Cash_Drawer#1,Cash_Drawer#2}
export SHOWARE_SPOOL=${SHOWARE_SPOOL:-$WORK/spool/showare} WINSPOOL_DIR=${WINSPOOL_DIR:-$WORK/spool/printers}
export GRPC_DEFAULT_SSL_ROOTS_FILE_PATH=$WORK/ops2/ops2.pem

PIDS=()
stop() {
  trap - EXIT INT TERM
  for p in "${PIDS[@]}"; do kill -- "$p" 2>/dev/null || true; done
  wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# start NAME COMMAND...: runs COMMAND in the working folder, output to NAME.log, and waits for its "listening" line.
start() {
  local name=$1 pid i; shift
  (cd "$WORK" && exec "$@") > "$WORK/$name.log" 2>&1 &
  pid=$!; PIDS+=($pid)
  for i in $(seq 120); do
    if grep -q listening "$WORK/$name.log"; then echo "$(grep -m1 listening "$WORK/$name.log")"; return; fi
    kill -0 $pid 2>/dev/null || break
    sleep 0.5
  done
  echo "$name did not start, see $WORK/$name.log:" >&2; tail -5 "$WORK/$name.log" >&2; exit 1
}
start opsv1 mono "$ROOT/stubs/OpsV1Service/bin/Release/OpsV1Service.exe" "$V1SETTINGS"
start opsv2 mono "$ROOT/stubs/OpsV2Service/bin/Release/OpsV2Service.exe" "$WORK/ops2"
start freeway mono "$ROOT/stubs/Freeway/bin/Release/Freeway.exe" 9080

