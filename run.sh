#!/bin/bash
# ./run.sh test        installs what is missing, builds everything and runs all the tests
# ./run.sh start       starts the program (and the stand-ins in stubs/) as a user runs it here
# ./run.sh screenshot  saves a picture of the display to screenshot.png
set -e
cd "$(dirname "$0")"
ROOT=$PWD
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
IMPRESSORA=/tmp/telmeno-impressora
PACOTES="mono-complete tzdata libgdiplus xvfb xauth trayer x11-apps imagemagick cups cups-client cups-bsd socat ghostscript"

instalar() {
    local faltam=""
    for p in $PACOTES; do dpkg -s "$p" >/dev/null 2>&1 || faltam="$faltam $p"; done
    if [ -n "$faltam" ]; then
        apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $faltam
    fi
}

# A display (Xvfb when there is none), CUPS with the queues TERMICA (the printer stand-in on
# 127.0.0.1:9100, keeping each job as a file in $IMPRESSORA), DESLIGADA (no printer behind it) and
# REMOVIDA (the same printer, a queue the tests remove).
servicos() {
    if [ -z "$DISPLAY" ]; then
        export DISPLAY=:99
        pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1024x768x24 >/tmp/xvfb.log 2>&1 & sleep 2; }
    fi
    pgrep -x cupsd >/dev/null || cupsd
    for i in $(seq 20); do lpstat -r >/dev/null 2>&1 && break; sleep 0.5; done
    lpstat -p TERMICA >/dev/null 2>&1 || lpadmin -p TERMICA -E -v socket://127.0.0.1:9100 -m raw 2>/dev/null
    lpstat -p DESLIGADA >/dev/null 2>&1 || lpadmin -p DESLIGADA -E -v socket://127.0.0.1:9109 -m raw 2>/dev/null
    lpstat -p REMOVIDA >/dev/null 2>&1 || lpadmin -p REMOVIDA -E -v socket://127.0.0.1:9100 -m raw 2>/dev/null
    lpadmin -d TERMICA
    mkdir -p "$IMPRESSORA"
    pgrep -f "TCP-LISTEN:9100" >/dev/null || (socat TCP-LISTEN:9100,bind=127.0.0.1,reuseaddr,fork \
        SYSTEM:"cat > $IMPRESSORA/job-\$(date +%s%N).ps" >/dev/null 2>&1 &)
}

case "$1" in
test)
    instalar
    servicos
    # the restaurant's time zone, so that times the platform sends in UTC are seen converted
    TZ=America/Sao_Paulo dotnet test tests/TelmeNo.Tests
    ;;
start)
    instalar
    servicos
    for p in src stubs/TdsServer stubs/PedidosService; do dotnet build $p -v q; done
    # the stand-ins: the POS database (TDS, rows in /tmp/telmeno-pdv.sqlite) and the ordering platform
    pgrep -f "TdsServer.exe 14330" >/dev/null || (mono stubs/TdsServer/bin/Debug/net48/TdsServer.exe 14330 /tmp/telmeno-pdv.sqlite >/tmp/tdsserver.log 2>&1 &)
    pgrep -f "PedidosService.exe 18080" >/dev/null || (mono stubs/PedidosService/bin/Debug/net48/PedidosService.exe 18080 >/tmp/pedidosservice.log 2>&1 &)
    pgrep -x trayer >/dev/null || (trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &)
    cd src/bin/Debug/net48
    sed -i -e 's|"nomeConexaoTc" value="[^"]*"|"nomeConexaoTc" value="127.0.0.1,14330"|' \
        -e 's|"urlServicoPedidos" value="[^"]*"|"urlServicoPedidos" value="http://127.0.0.1:18080/pedidosService/"|' TelmeNo.exe.config
    mkdir -p c:/logImpressaoTalvarex
    exec mono TelmeNo.exe
    ;;
screenshot)
    DISPLAY=${DISPLAY:-:99} import -window root "$ROOT/screenshot.png"
    echo "$ROOT/screenshot.png"
    ;;
*)
    sed -n '2,4p' "$0"
    exit 1
    ;;
esac
