#!/usr/bin/env bash
# Makes the cloud stand-in's certificate for 127.0.0.1 and localhost, signed by a local CA that is
# added to this machine's trust store (update-ca-certificates), so .NET and git trust the stand-in.
#   stubs/Cloud/make-cert.sh [DIR]   -> DIR/server.pem, DIR/server.key (default: ~/.torlavo-cloud-stub)
set -euo pipefail
dir=${1:-$HOME/.torlavo-cloud-stub}
mkdir -p "$dir"; cd "$dir"
if [ ! -f ca.pem ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout ca.key -out ca.pem -days 3650 \
    -subj "/CN=TorlaVo cloud stand-in local CA" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
if [ ! -f server.pem ]; then
  openssl req -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout server.key -out server.csr -subj "/CN=localhost" 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:localhost\nbasicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 825 -extfile server.ext -out server.pem 2>/dev/null
  rm -f server.csr server.ext
fi
cp ca.pem /usr/local/share/ca-certificates/torlavo-cloud-stub.crt
update-ca-certificates >/dev/null
echo "$dir/server.pem $dir/server.key"
