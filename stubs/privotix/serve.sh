#!/bin/bash
# Stand-in for privotix.com: serves privotix.com and files.privotix.com over HTTPS on 127.0.0.1:443
# with Debian's nginx, behind a local CA trusted by the system and by Mono. Run as root; safe to rerun.
# Everything generated goes in out/ beside this script; the text sources are in site/.
set -euo pipefail

HERE=$(cd "$(dirname "$0")" && pwd)
REPO=$(cd "$HERE/../.." && pwd)
OUT=$HERE/out
WWW=$OUT/www            # www/privotix.com and www/files (files.privotix.com)
SITE=$WWW/privotix.com
FILES=$WWW/files

PORTABLE_V=2.0.0 ZIP_V=1.5.0 SETUP_V=2.0.0 MOD_V=1.2 FRONT_V=3.4.1 LAUNCHER_V=1.1.0
SAMPLE_VERSIONS="1.0.0 1.5.0 2.0.0"   # the last one is the newest, copied to out/Sample.exe

# --- packages -----------------------------------------------------------------------------------
missing=()
command -v nginx >/dev/null || missing+=(nginx)
command -v openssl >/dev/null || missing+=(openssl)
command -v update-ca-certificates >/dev/null || missing+=(ca-certificates)
if ((${#missing[@]})); then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi
for tool in mcs csharp cert-sync; do
    command -v $tool >/dev/null || { echo "serve.sh: $tool is missing (Debian package mono-complete)" >&2; exit 1; }
done
mkdir -p "$OUT/build" "$OUT/logs" "$OUT/tmp" "$SITE/feeds/sample-zip" "$SITE/launcher" \
         "$FILES/portable" "$FILES/setup" "$FILES/zip" "$FILES/slow"

# --- certificates, trust, names -------------------------------------------------------------------
cd "$OUT"
if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout ca.key -out ca.crt \
        -subj "/CN=PrivoTix Local Test CA" 2>/dev/null
fi
if ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1; then
    openssl req -new -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=privotix.com" 2>/dev/null
    openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt \
        -extfile <(printf 'subjectAltName=DNS:privotix.com,DNS:files.privotix.com\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n') 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/privotix-local-ca.crt; then
    cp ca.crt /usr/local/share/ca-certificates/privotix-local-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
grep -q '# privotix stub' /etc/hosts || echo '127.0.0.1 privotix.com files.privotix.com # privotix stub' >> /etc/hosts

# --- builds (each only when its sources are newer, so reruns keep the same files and hashes) --------
stale() { local target=$1; shift; [ ! -e "$target" ] || [ -n "$(find "$@" -newer "$target" 2>/dev/null)" ]; }
zipdir() {  # zipdir <zip> <folder> <true: keep the folder as the one top folder | false: flat>
    rm -f "$1"
    csharp -r:System.IO.Compression -r:System.IO.Compression.FileSystem -e \
        "System.IO.Compression.ZipFile.CreateFromDirectory(\"$2\", \"$1\", System.IO.Compression.CompressionLevel.Optimal, $3);"
}
for v in $SAMPLE_VERSIONS; do
    exe=$OUT/build/Sample-$v.exe
    if stale "$exe" "$HERE/Sample.cs"; then
        echo "[assembly: System.Reflection.AssemblyFileVersion(\"$v\")] [assembly: System.Reflection.AssemblyVersion(\"$v\")]" \
            > "$OUT/build/Version-$v.cs"
        mcs -out:"$exe" "$HERE/Sample.cs" "$OUT/build/Version-$v.cs"
    fi
    cp -p "$exe" "$OUT/Sample-$v.exe"
    cp -p "$exe" "$OUT/Sample.exe"
done
chmod +x "$OUT"/Sample*.exe
S1=$OUT/build/Sample-1.0.0.exe S15=$OUT/build/Sample-1.5.0.exe S2=$OUT/build/Sample-2.0.0.exe

cp -pR "$HERE/site/privotix.com/." "$SITE/"
cp -pR "$HERE/site/files/." "$FILES/"
cp -p "$S2" "$FILES/portable/Sample-$PORTABLE_V.exe"
cp -p "$S1" "$FILES/portable/BadChecksum-1.0.0.exe"
cp -p "$S1" "$FILES/portable/BadSize-1.0.0.exe"
cp -p "$S2" "$FILES/setup/PrivoTixSampleSetup-$SETUP_V.exe"
cp -p "$S2" "$FILES/setup/SampleToolSetup.exe"
if stale "$FILES/slow/Slow-1.0.0.exe" "$S1"; then   # 3 MiB at 100 KB/s: about 30 s
    { cat "$S1"; head -c 3145728 /dev/zero; } | head -c 3145728 > "$FILES/slow/Slow-1.0.0.exe"
fi
if stale "$FILES/zip/ZipApp-$ZIP_V.zip" "$S15"; then   # one top folder, flattened on install
    rm -rf "$OUT/tmp/ZipApp-$ZIP_V" && mkdir -p "$OUT/tmp/ZipApp-$ZIP_V"
    cp -p "$S15" "$OUT/tmp/ZipApp-$ZIP_V/ZipApp.exe"
    printf '{\n  "name": "PrivoTix Zip App",\n  "version": "%s"\n}\n' "$ZIP_V" > "$OUT/tmp/ZipApp-$ZIP_V/app.json"
    zipdir "$FILES/zip/ZipApp-$ZIP_V.zip" "$OUT/tmp/ZipApp-$ZIP_V" true
fi
if stale "$FILES/zip/Frontline-$FRONT_V.zip" "$S2"; then   # no top folder
    rm -rf "$OUT/tmp/Frontline" && mkdir -p "$OUT/tmp/Frontline"
    cp -p "$S2" "$OUT/tmp/Frontline/Frontline.exe"
    printf 'PrivoTix Frontline\nVersion %s\n' "$FRONT_V" > "$OUT/tmp/Frontline/version.txt"
    zipdir "$FILES/zip/Frontline-$FRONT_V.zip" "$OUT/tmp/Frontline" false
fi

# The launcher itself at a newer version, for its self-update (only rebuilt when src/ changes).
LZIP=$SITE/launcher/PrivoTix-Launcher-$LAUNCHER_V.zip
stamp=$( { cd "$REPO" && find src stubs/WebView2.cs \( -path src/bin -o -path src/obj \) -prune -o -type f -print 2>/dev/null || true; } \
        | sort | (cd "$REPO" && xargs -r -d '\n' sha256sum) | sha256sum | cut -c1-64)
if [ -f "$LZIP" ] && [ "$(cat "$OUT/launcher.stamp" 2>/dev/null)" = "$stamp" ]; then
    launcher_note="launcher $LAUNCHER_V zip reused (src/ unchanged)"
else
    tmp=$(mktemp -d) && trap 'rm -rf "$tmp"' EXIT
    mkdir -p "$tmp/stubs" && cp -R "$REPO/src" "$tmp/src" && rm -rf "$tmp/src/bin" "$tmp/src/obj"
    cp "$REPO/stubs/WebView2.cs" "$tmp/stubs/" 2>/dev/null || true
    if dotnet build "$tmp/src/PrivoTix.Launcher.csproj" -c Release -p:Version=$LAUNCHER_V -o "$tmp/bin" -nologo \
            > "$OUT/logs/launcher-build.log" 2>&1; then
        zipdir "$LZIP" "$tmp/bin" false
        echo "$stamp" > "$OUT/launcher.stamp"
        launcher_note="launcher $LAUNCHER_V built"
    else
        launcher_note="WARNING: launcher $LAUNCHER_V did not build (see out/logs/launcher-build.log); latest.json not updated"
    fi
fi

# --- feeds (sha256 and size computed from the files served) ---------------------------------------
sha() { sha256sum "$1" | cut -c1-64; }
size() { stat -c %s "$1"; }
json_feed() {  # json_feed <feed> <version> <url key> <url> <sha256> <size> <notes>
    printf '{\n  "version": "%s",\n  "%s": "%s",\n  "sha256": "%s",\n  "size": %s,\n  "notes": "%s",\n  "published": "2025-06-01"\n}\n' \
        "$2" "$3" "$4" "$5" "$6" "$7" > "$SITE/feeds/$1"
}
f=$FILES/portable/Sample-$PORTABLE_V.exe
json_feed sample-portable.json $PORTABLE_V url "https://files.privotix.com/portable/Sample-$PORTABLE_V.exe" \
    "$(sha "$f")" "$(size "$f")" "Sample Portable $PORTABLE_V."
f=$FILES/zip/ZipApp-$ZIP_V.zip
json_feed sample-zip/latest.json $ZIP_V url "https://files.privotix.com/zip/ZipApp-$ZIP_V.zip" \
    "$(sha "$f")" "$(size "$f")" "Zip App $ZIP_V."
f=$FILES/setup/PrivoTixSampleSetup-$SETUP_V.exe
json_feed sample-setup.json $SETUP_V setup "https://files.privotix.com/setup/PrivoTixSampleSetup-$SETUP_V.exe" \
    "$(sha "$f")" "$(size "$f")" "PrivoTix Sample $SETUP_V."
f=$FILES/portable/BadChecksum-1.0.0.exe
json_feed bad-checksum.json 1.0.0 url "https://files.privotix.com/portable/BadChecksum-1.0.0.exe" \
    "$(echo wrong | sha256sum | cut -c1-64)" "$(size "$f")" "Right size, wrong sha256."
f=$FILES/portable/BadSize-1.0.0.exe
json_feed bad-size.json 1.0.0 url "https://files.privotix.com/portable/BadSize-1.0.0.exe" \
    "$(sha "$f")" "$(($(size "$f") + 1))" "Right sha256, wrong size."
f=$FILES/slow/Slow-1.0.0.exe
json_feed slow-download.json 1.0.0 url "https://files.privotix.com/slow/Slow-1.0.0.exe" \
    "$(sha "$f")" "$(size "$f")" "Served at 100 KB/s."
json_feed wrong-host.json 1.0.0 url "https://files.notprivotix.com/WrongHost-1.0.0.exe" \
    "$(sha "$S1")" "$(size "$S1")" "Hosted outside privotix.com."
mod=$FILES/mods/privotix_sample
printf 'version=%s\nname=Sample Mod %s\nnotes=Adds the sample yard map.|Fixes the menu music.\nfile=mods/privotix_sample/mod.ff sha256=%s\nfile=mods/privotix_sample/readme.txt sha256=%s\n' \
    $MOD_V $MOD_V "$(sha "$mod/mod.ff")" "$(sha "$mod/readme.txt")" > "$SITE/feeds/sample-mod.txt"
printf 'Version=%s\nPubVer=%s (Spring Update)\nNotes=New map and fixes.\n' $FRONT_V $FRONT_V > "$SITE/feeds/frontline.txt"
if [ -f "$LZIP" ]; then
    printf '{\n  "version": "%s",\n  "url": "https://privotix.com/launcher/%s",\n  "sha256": "%s",\n  "size": %s,\n  "notes": "%s"\n}\n' \
        $LAUNCHER_V "$(basename "$LZIP")" "$(sha "$LZIP")" "$(size "$LZIP")" \
        "PrivoTix Launcher $LAUNCHER_V: the local test build." > "$SITE/launcher/latest.json"
fi

# --- nginx: its own config, pid, logs and temp paths in out/; only 127.0.0.1:443 --------------------
cat > "$OUT/nginx.conf" <<EOF
# Generated by serve.sh. Only this config is loaded (not /etc/nginx's sites), and only 443 is used.
user $(stat -c %U "$OUT") $(stat -c %G "$OUT");
worker_processes 1;
pid "$OUT/nginx.pid";
error_log "$OUT/logs/error.log";
events { worker_connections 256; }
http {
    include /etc/nginx/mime.types;
    default_type application/octet-stream;
    access_log "$OUT/logs/access.log";
    client_body_temp_path "$OUT/tmp/body";
    proxy_temp_path "$OUT/tmp/proxy";
    fastcgi_temp_path "$OUT/tmp/fastcgi";
    uwsgi_temp_path "$OUT/tmp/uwsgi";
    scgi_temp_path "$OUT/tmp/scgi";
    ssl_certificate "$OUT/server.crt";
    ssl_certificate_key "$OUT/server.key";
    server {
        listen 127.0.0.1:443 ssl default_server;
        server_name privotix.com;
        root "$SITE";
    }
    server {
        listen 127.0.0.1:443 ssl;
        server_name files.privotix.com;
        root "$FILES";
        location /slow/ { limit_rate 100k; }
    }
}
EOF
nginx_cmd=(nginx -p "$OUT/" -e "$OUT/logs/error.log" -c "$OUT/nginx.conf")
"${nginx_cmd[@]}" -t -q
pid=$(cat "$OUT/nginx.pid" 2>/dev/null || true)
if [ -n "$pid" ] && grep -qs nginx "/proc/$pid/comm"; then
    "${nginx_cmd[@]}" -s reload && action=reloaded
else
    # An earlier run's nginx whose out/ was deleted (pid file gone) still holds 443: stop it first.
    for old in $(pgrep -f "^nginx: master process nginx -p $OUT/ " || true); do
        kill -QUIT "$old"; while kill -0 "$old" 2>/dev/null; do sleep 0.1; done
    done
    "${nginx_cmd[@]}" && action=started
fi
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done

cat <<EOF
privotix stand-in: nginx $action on https://127.0.0.1:443 (pid $(cat "$OUT/nginx.pid")), CA out/ca.crt trusted
  https://privotix.com/launcher/catalog.json       catalog 1.1.0, $(grep -c '"category"' "$SITE/launcher/catalog.json") items
  https://privotix.com/launcher/latest.json        $launcher_note
  https://privotix.com/feeds/                      $(cd "$SITE/feeds" && find . -type f | sed 's#^\./##' | sort | tr '\n' ' ')
  https://privotix.com/guides/                     $(ls "$SITE/guides" | tr '\n' ' ')
  https://files.privotix.com/                      $(cd "$FILES" && find . -type f | sed 's#^\./##' | sort | tr '\n' ' ')
  out/Sample.exe = Sample $(echo $SAMPLE_VERSIONS | awk '{print $NF}'); also out/Sample-{$(echo $SAMPLE_VERSIONS | tr ' ' ',')}.exe
EOF
