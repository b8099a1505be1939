#!/usr/bin/env bash
# Sign-in stand-in: stands in for Entra ID (Azure AD) on this machine. Not an identity server: it makes a signing key,
# writes the OpenID metadata + JWKS as static files (served over https by the nginx of stubs/services.sh on
# https://127.0.0.1:8443), and prints RS256 access tokens shaped like Entra ID v1 tokens for a user or an app of the tenant.
# State (keys, settings, generated files) lives in .local/signin/ at the repo root; the web root is .local/signin/www/.
#
# Usage: stubs/signin/signin.sh setup [--tenant-id GUID] [--tenant NAME] [--base-url URL]
#            makes the signing key and the add-in certificate app.pfx (ClientSigningCertificatePath) when missing,
#            and (re)writes .local/signin/www/:
#              NAME/.well-known/openid-configuration, GUID/.well-known/openid-configuration, GUID/discovery/keys
#            defaults: GUID 7d3c5a1e-2b4f-4e8a-9c6d-0f1e2d3c4b5a, NAME meldevia.onmicrosoft.com, URL https://127.0.0.1:8443;
#            values given are kept in .local/signin/settings and become the defaults of later runs
#        stubs/signin/signin.sh token USER [options]      prints a signed JWT for USER (e.g. adele@meldevia.onmicrosoft.com)
#        stubs/signin/signin.sh token --app CLIENTID [options]   prints an app-only token (appid, roles, idtyp=app)
#            --aud AUD            audience (default https://meldevia.sharepoint.localhost/)
#            --expires-in SECS    lifetime (default 3600); negative makes an expired token (validators allow 5 min of
#                                 clock skew, so use e.g. -3600)
#            --given-name G --family-name F   optional name claims
#            --name N             the name claim (default: the user's displayName in the SharePoint state file
#                                 $SHAREPOINT_STATE, else the site's App_Data/SharePoint.json, else the tests' one; else USER)
#            --tenant-id GUID     iss/tid of another (foreign) tenant; metadata is not written for it
#            --key FILE           sign with another RSA key (PEM); --foreign-key = .local/signin/foreign.key (made if missing)
#            --kid KID            kid in the header (default: the JWK thumbprint of the signing key)
#        Runs setup first when the key or the metadata is missing. Messages go to stderr, the token to stdout.
set -euo pipefail
umask 022
R=$(cd "$(dirname "$0")/../.." && pwd)
S=$R/.local/signin
KEY=$S/signing.key
FOREIGN_KEY=$S/foreign.key
SETTINGS=$S/settings

say() { echo "$*" >&2; }
die() { echo "signin.sh: $*" >&2; exit 2; }
b64url() { basenc --base64url -w0 | tr -d '='; }
json_str() { local s=${1//\\/\\\\}; s=${s//\"/\\\"}; printf '"%s"' "$s"; } # JSON string (quotes and backslashes escaped)
hex2b64url() { local h=$1; [ $(( ${#h} % 2 )) -eq 0 ] || h=0$h; printf '%s' "$h" | xxd -r -p | b64url; }

newkey() { # newkey FILE: RSA 2048 private key, only when missing
    [ -s "$1" ] && return
    mkdir -p "$(dirname "$1")"
    (umask 077 && openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1" 2>/dev/null)
    say "made RSA 2048 key $1"
}
jwk_n() { openssl rsa -in "$1" -noout -modulus 2>/dev/null | cut -d= -f2 | { read -r h; hex2b64url "$h"; }; }
jwk_e() { hex2b64url "$(openssl rsa -in "$1" -noout -text 2>/dev/null | sed -n 's/^publicExponent: [0-9]* (0x\([0-9a-fA-F]*\)).*/\1/p')"; }
thumbprint() { # RFC 7638 JWK thumbprint of the key's public part, used as kid
    printf '{"e":"%s","kty":"RSA","n":"%s"}' "$(jwk_e "$1")" "$(jwk_n "$1")" | openssl dgst -sha256 -binary | b64url
}
uuid5() { # uuid5 NAMESPACE-GUID NAME: name-based (SHA-1) GUID, stable for the same inputs
    local h
    h=$( { printf '%s' "${1//-/}" | xxd -r -p; printf '%s' "$2"; } | openssl dgst -sha1 -binary | xxd -p -c 64)
    h=${h:0:12}5${h:13:3}$(printf '%x' $(( (0x${h:16:1} & 3) | 8 )))${h:17:15}
    printf '%s-%s-%s-%s-%s' "${h:0:8}" "${h:8:4}" "${h:12:4}" "${h:16:4}" "${h:20:12}"
}

# settings: option > .local/signin/settings > default
TENANT_ID=7d3c5a1e-2b4f-4e8a-9c6d-0f1e2d3c4b5a
TENANT_NAME=meldevia.onmicrosoft.com
BASE_URL=https://127.0.0.1:8443
# shellcheck disable=SC1090
[ -f "$SETTINGS" ] && . "$SETTINGS"

write_www() { # (re)writes the whole web root from the key and the settings
    local w=$S/www.new kid n e base=${BASE_URL%/}/$TENANT_ID meta
    kid=$(thumbprint "$KEY"); n=$(jwk_n "$KEY"); e=$(jwk_e "$KEY")
    rm -rf "$w"
    mkdir -p "$w/$TENANT_ID/.well-known" "$w/$TENANT_ID/discovery" "$w/$TENANT_NAME/.well-known"
    meta=$(cat <<EOF
{"token_endpoint":"$base/oauth2/token","token_endpoint_auth_methods_supported":["client_secret_post","private_key_jwt","client_secret_basic"],
"jwks_uri":"$base/discovery/keys","response_modes_supported":["query","fragment","form_post"],"subject_types_supported":["pairwise"],
"id_token_signing_alg_values_supported":["RS256"],"response_types_supported":["code","id_token","code id_token","token id_token","token"],
"scopes_supported":["openid"],"issuer":"$base/","authorization_endpoint":"$base/oauth2/authorize",
"claims_supported":["sub","iss","aud","exp","iat","nbf","name","unique_name","upn","oid","tid","given_name","family_name"],
"tenant_name":"$TENANT_NAME"}
EOF
)
    printf '%s\n' "$meta" >"$w/$TENANT_ID/.well-known/openid-configuration"
    printf '%s\n' "$meta" >"$w/$TENANT_NAME/.well-known/openid-configuration"
    printf '{"keys":[{"kty":"RSA","use":"sig","alg":"RS256","kid":"%s","n":"%s","e":"%s"}]}\n' "$kid" "$n" "$e" \
        >"$w/$TENANT_ID/discovery/keys"
    chmod -R a+rX "$w"
    rm -rf "$S/www" && mv "$w" "$S/www"
}

appcert() { # the add-in's high-trust signing certificate (setting ClientSigningCertificatePath), made once
    [ -s "$S/app.pfx" ] && return
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=Meldevia add-in" \
        -keyout "$S/app.key" -out "$S/app.crt" 2>/dev/null
    openssl pkcs12 -export -inkey "$S/app.key" -in "$S/app.crt" -out "$S/app.pfx" -passout pass:local-app-certificate \
        -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
}

setup() {
    local id=$TENANT_ID name=$TENANT_NAME url=$BASE_URL
    while [ $# -gt 0 ]; do
        case $1 in
        --tenant-id) id=${2:?}; shift 2 ;;
        --tenant) name=${2:?}; shift 2 ;;
        --base-url) url=${2:?}; shift 2 ;;
        *) die "setup: unknown option $1" ;;
        esac
    done
    [[ $id =~ ^[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$ ]] || die "tenant id is not a GUID: $id"
    [[ $name =~ ^[A-Za-z0-9._-]+$ ]] || die "bad tenant name: $name"
    TENANT_ID=$id TENANT_NAME=$name BASE_URL=${url%/}
    mkdir -p "$S" && chmod 755 "$S"
    newkey "$KEY"
    appcert
    printf 'TENANT_ID=%q\nTENANT_NAME=%q\nBASE_URL=%q\n' "$TENANT_ID" "$TENANT_NAME" "$BASE_URL" >"$SETTINGS"
    write_www
    say "metadata: $BASE_URL/$TENANT_NAME/.well-known/openid-configuration and $BASE_URL/$TENANT_ID/.well-known/openid-configuration"
    say "issuer $BASE_URL/$TENANT_ID/, keys $BASE_URL/$TENANT_ID/discovery/keys (kid $(thumbprint "$KEY")); files in $S/www/"
}

displayname() { # displayname UPN: the user's displayName in the SharePoint stand-in's state (the tenant's directory)
    local f
    for f in "${SHAREPOINT_STATE:-}" "$R/GUI/Web/App_Data/SharePoint.json" "$R/tests/Backend.Tests/SharePoint.json"; do
        [ -s "$f" ] || continue
        node -e 'const u = (JSON.parse(require("fs").readFileSync(process.argv[1], "utf8")).users || [])
            .find(x => (x.upn || "").toLowerCase() === process.argv[2].toLowerCase()); if (u && u.displayName) console.log(u.displayName)' \
            "$f" "$1" 2>/dev/null && return
    done
}

token() {
    local user='' app='' aud=https://meldevia.sharepoint.localhost/ ttl=3600 given='' family='' tid=$TENANT_ID key=$KEY kid='' name=''
    while [ $# -gt 0 ]; do
        case $1 in
        --app) app=${2:?}; shift 2 ;;
        --aud) aud=${2:?}; shift 2 ;;
        --expires-in) ttl=${2:?}; shift 2 ;;
        --given-name) given=${2:?}; shift 2 ;;
        --family-name) family=${2:?}; shift 2 ;;
        --name) name=${2:?}; shift 2 ;;
        --tenant-id) tid=${2:?}; shift 2 ;;
        --key) key=${2:?}; shift 2 ;;
        --foreign-key) newkey "$FOREIGN_KEY"; key=$FOREIGN_KEY; shift ;;
        --kid) kid=${2:?}; shift 2 ;;
        -*) die "token: unknown option $1" ;;
        *) [ -z "$user" ] || die "token: one USER only"; user=$1; shift ;;
        esac
    done
    [ -n "$user" ] || [ -n "$app" ] || die "token: USER or --app CLIENTID needed"
    [[ $ttl =~ ^-?[0-9]+$ ]] || die "--expires-in wants seconds: $ttl"
    [[ $tid =~ ^[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}$ ]] || die "tenant id is not a GUID: $tid"
    if [ ! -s "$KEY" ] || [ ! -s "$S/www/$TENANT_ID/discovery/keys" ] ||
        [ ! -s "$S/www/$TENANT_NAME/.well-known/openid-configuration" ]; then
        setup
    fi
    [ -s "$key" ] || die "no key file $key"
    [ -n "$kid" ] || kid=$(thumbprint "$key")

    local now iat exp oid claims header body sig
    now=$(date +%s)
    exp=$((now + ttl))
    iat=$now
    [ "$ttl" -gt 0 ] || iat=$((exp - 3600))   # an expired token keeps nbf <= exp
    claims="\"aud\":$(json_str "$aud"),\"iss\":$(json_str "${BASE_URL%/}/$tid/"),\"iat\":$iat,\"nbf\":$iat,\"exp\":$exp"
    if [ -n "$app" ]; then
        oid=$(uuid5 "$tid" "app:$app")
        claims+=",\"appid\":$(json_str "$app"),\"appidacr\":\"1\",\"idp\":$(json_str "${BASE_URL%/}/$tid/"),\"idtyp\":\"app\""
        claims+=",\"oid\":\"$oid\",\"roles\":[\"Sites.FullControl.All\"],\"sub\":\"$oid\",\"tid\":\"$tid\",\"ver\":\"1.0\""
    else
        oid=$(uuid5 "$tid" "user:${user,,}")
        [ -n "$name" ] || name=$(displayname "$user")
        [ -z "$family" ] || claims+=",\"family_name\":$(json_str "$family")"
        [ -z "$given" ] || claims+=",\"given_name\":$(json_str "$given")"
        claims+=",\"name\":$(json_str "${name:-$user}"),\"oid\":\"$oid\",\"scp\":\"AllSites.FullControl User.Read\""
        claims+=",\"sub\":\"$(uuid5 "$tid" "sub:${user,,}")\",\"tid\":\"$tid\",\"unique_name\":$(json_str "$user")"
        claims+=",\"upn\":$(json_str "$user"),\"ver\":\"1.0\""
    fi
    header=$(printf '{"typ":"JWT","alg":"RS256","kid":%s}' "$(json_str "$kid")" | b64url)
    body=$(printf '{%s}' "$claims" | b64url)
    sig=$(printf '%s.%s' "$header" "$body" | openssl dgst -sha256 -sign "$key" -binary | b64url)
    printf '%s.%s.%s\n' "$header" "$body" "$sig"
}

cmd=${1:-}
[ $# -eq 0 ] || shift
case $cmd in
setup) setup "$@" ;;
token) token "$@" ;;
*) awk 'NR > 1 && !/^#/ { exit } NR > 1 { sub(/^# ?/, ""); print }' "$0" >&2; exit 2 ;;
esac
