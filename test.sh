#!/usr/bin/env bash
# Compila a solução e roda todos os testes (xunit sob Mono; Xvfb quando não há tela).
set -uo pipefail
cd "$(dirname "$0")"
dotnet build CalvaNor.slnx -nologo -v q || exit 1
pacotes=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$pacotes/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
export HOME=$(mktemp -d)   # instalação nova: nenhum arquivo de licença ou configuração de outra execução
tela=(); [ -z "${DISPLAY:-}" ] && tela=(xvfb-run -a)
# initdb/pg_ctl recusam root: como root, os testes rodam com o usuário comum calvanor (criado por .ci/run)
testes=tests/CalvaNor.Tests/bin/Debug
como=(); if [ "$(id -u)" = 0 ] && id calvanor >/dev/null 2>&1; then
  # o clone pode estar numa pasta que só o root lê: o runner e os binários dos testes vão para o HOME novo
  cp -r "$(dirname "$runner")" "$HOME/xunit"; runner="$HOME/xunit/xunit.console.exe"
  cp -r "$testes" "$HOME/testes"; testes="$HOME/testes"
  chown -R calvanor "$HOME"; cd "$HOME"; como=(runuser -u calvanor -- env "HOME=$HOME" "TMPDIR=$HOME"); fi
"${como[@]}" "${tela[@]}" mono "$runner" "$testes/CalvaNor.Tests.dll" -noshadow -parallel none "$@" | tee "$HOME/saida.txt"
rc=${PIPESTATUS[0]}
linha=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$HOME/saida.txt" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$linha"); falhas=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$linha")
erros=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$linha"); pulados=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$linha")
echo "$(( ${total:-0} - ${falhas:-0} - ${pulados:-0} )) passed, $(( ${falhas:-0} + ${erros:-0} )) failed"
# servidores PostgreSQL que um teste interrompido deixou no ar (1ª linha do postmaster.pid: o processo do servidor)
for f in $(find "$HOME" -name postmaster.pid 2>/dev/null); do kill -INT "$(head -1 "$f")" 2>/dev/null; done
rm -rf "$HOME"
exit $rc
