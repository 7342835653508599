#!/usr/bin/env bash
# The README's test command: builds the server, starts it with start.sh on free loopback ports (one copy of the app
# for each Web.config: file store, database store, schema validation) and checks its jobs over HTTP with curl.
# Needs what .ci/run installs, and MariaDB running with root reachable as `mysql` (it makes its own database).
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
work=$(mktemp -d)
pass=0 fail=0 pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$work"' EXIT
dotnet build "$root/src" -nologo -v q > "$work/build.log" 2>&1 || { cat "$work/build.log"; exit 1; }

free_port() { local p=$1; while (echo > "/dev/tcp/127.0.0.1/$p") 2>/dev/null; do p=$((p + 1)); done; echo "$p"; }

# serve NAME [APPSETTINGS]: starts a copy of the app (src/Web.config, or one with these appSettings); sets $url, $app
serve() {
	app=$work/$1; mkdir -p "$app"
	cp -r "$root/src/bin" "$root/src/Global.asax" "$root/src/WebForm1.aspx" "$root/src/Web.config" "$root/src/"*.xsd "$app/"
	[ -n "${2:-}" ] && printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration><appSettings>%s</appSettings></configuration>\n' "$2" > "$app/Web.config"
	local port fcgi; port=$(free_port 18080); fcgi=$(free_port $((port + 1)))
	PORT=$port FCGI_PORT=$fcgi bash "$root/start.sh" "$app" > "$work/$1.log" 2>&1 &
	pids+=($!)
	url=http://127.0.0.1:$port/WebForm1.aspx
	for _ in $(seq 90); do curl -sf -o /dev/null "$url" && return; sleep 1; done
	cat "$work/$1.log"; echo "server $1 did not start"; exit 1
}
get() { curl -s "$url?$1"; }
post() { curl -s -H 'Content-Type: text/xml' --data-binary "$2" "$url?$1"; }
doc() { echo "<NotateXpressAnnotations Version=\"1\"><Page PageNumber=\"1\" $1><Layer>$2</Layer></Page></NotateXpressAnnotations>"; }
check() { # NAME: passes when the command before it succeeded
	if [ $? = 0 ]; then pass=$((pass + 1)); echo "ok   $1"; else fail=$((fail + 1)); echo "FAIL $1"; fi
}
has() { grep -q -- "$2" <<< "$1"; }
lacks() { ! grep -q -- "$2" <<< "$1"; }
empty_page='<body></body></html>'

# File store, with src/Web.config as shipped
serve files
P='F=/images/doc1.tif&P=0&V=1.0'
has "$(curl -s -i "$url?$P")" 'Content-Type: text/xml' && has "$(get "$P")" '<Page PageNumber="-1" />'
check "GET of an empty page returns the empty document as text/xml"
has "$(post "$P" "$(doc 'AnnotationsAdded="{A1}"' '<Rect GUID="{A1}" X="1"/>')")" "$empty_page" &&
	test -s "$app/annotations/images.ad/doc1.tif.1.ann"
check "POST with AnnotationsAdded returns the empty page and stores annotations/images.ad/doc1.tif.1.ann"
has "$(get 'F=http://host/images/doc1.tif&P=0&V=1.0')" '<Rect GUID="{A1}" X="1" />'
check "GET returns what was posted, also for F given as a full URL"
post "$P" "$(doc 'AnnotationsAdded="{B2}"' '<Rect GUID="{B2}" X="5"/>')" > /dev/null
r=$(get "$P"); has "$r" '{A1}' && has "$r" '{B2}'
check "a second POST with another added annotation keeps the first"
post "$P" "$(doc 'AnnotationsAdded="{C3}" AnnotationsModified="{B2}"' '<Rect GUID="{B2}" X="99"/><Rect GUID="{C3}" X="7"/>')" > /dev/null
r=$(get "$P"); has "$r" '<Rect GUID="{B2}" X="99" />' && has "$r" '{A1}' && has "$r" '{C3}'
check "a modified annotation is kept when another change list is present too"
post "$P" "$(doc 'AnnotationsDeleted="{A1}"' '')" > /dev/null
r=$(get "$P"); lacks "$r" '{A1}' && has "$r" '{B2}' && has "$r" '{C3}'
check "AnnotationsDeleted removes one and keeps the others"
post "$P" "$(doc 'AnnotationsReverted="true"' '<Rect GUID="{Z9}"/>')" > /dev/null
r=$(get "$P"); has "$r" '{Z9}' && lacks "$r" '{B2}'
check "AnnotationsReverted=true stores the posted document as it is"
has "$(get 'P=0&V=1.0')" '<pre>ErrorNumber: 501' && has "$(get 'F=/images/doc1.tif&P=0&V=1.')" '<pre>ErrorNumber: 501'
check "F missing or V shorter than 3 chars gives error 501"
N='F=/images/new.tif&P=0&V=1.0'
has "$(post "$N" "$(doc '' '<Rect GUID="{A1}"/>')")" '<pre>ErrorNumber: 506' && has "$(get "$N")" '<Page PageNumber="-1" />'
check "a POST with no change list gives 506 and stores nothing"
has "$(post "$N" '<Other AnnotationsAdded="{A1}"/>')" '<pre>ErrorNumber: 506' &&
	has "$(post "$N" '<NotateXpressAnnotations Version="1"/>')" '<pre>ErrorNumber: 506'
check "a POST without the root or the Page element gives 506"
r=$(post "$N" "$(doc 'AnnotationsAdded="{T1}"' '<Text GUID="{T1}" Value="x<y"/>')")
has "$r" '<pre>ErrorNumber: -1  Description:  &#39;&lt;&#39;, hexadecimal value' && lacks "$r" ' at System'
check "an XML error's message comes back HTML-encoded and without a stack trace"

# Database store: the Annotations table on MariaDB through ODBC
db=annotations_test
mysql -e "DROP DATABASE IF EXISTS $db; CREATE DATABASE $db; CREATE USER IF NOT EXISTS 'annot'@'localhost' IDENTIFIED BY 'annot'; GRANT ALL ON $db.* TO 'annot'@'localhost';" &&
	mysql "$db" < "$root/src/Annotations.sql" || { echo "MariaDB is not reachable as root"; exit 1; }
serve database "<add key=\"useDatabase\" value=\"true\" /><add key=\"databaseConnection\" value=\"Driver={MariaDB Unicode};Server=localhost;Database=$db;User=annot;Password=annot\" />"
P='F=/images/doc2.tif&P=1&V=1.0'
rows() { mysql -N "$db" -e "select ImagePath, ImageFile, PageNumber, AnnotationData from Annotations"; }
has "$(get "$P")" '<Page PageNumber="-1" />'
check "database: GET with no row returns the empty document"
post "$P" "$(doc 'AnnotationsAdded="{A1}"' '<Rect GUID="{A1}"/>')" > /dev/null
has "$(rows)" $'^/images\tdoc2.tif\t2\t.*{A1}'
check "database: a POST stores one row /images, doc2.tif, P+1"
post 'F=http://host/images/doc2.tif&P=1&V=1.0' "$(doc 'AnnotationsAdded="{B2}"' '<Rect GUID="{B2}"/>')" > /dev/null
r=$(rows); test "$(wc -l <<< "$r")" = 1 && has "$r" '{A1}.*{B2}' && has "$(get "$P")" '{A1}.*{B2}'
check "database: a second POST (F as a full URL) updates that row with the merged document"
has "$(get 'F=/images/doc_.tif&P=1&V=1.0')" '<Page PageNumber="-1" />'
check "database: an underscore in F matches itself only"
mysql "$db" -e "BEGIN; DELETE FROM Annotations; SELECT SLEEP(2); COMMIT" > /dev/null & sleep 0.5
r=$(post "$P" "$(doc 'AnnotationsAdded="{C3}"' '<Rect GUID="{C3}"/>')"); wait $!
has "$r" "$empty_page" && r=$(rows) && has "$r" '{C3}' && lacks "$r" '{A1}'
check "database: a POST whose row is deleted meanwhile (507) is retried with the posted document"
mysql -e "SET GLOBAL innodb_lock_wait_timeout = 1"
mysql "$db" -e "BEGIN; SELECT * FROM Annotations FOR UPDATE; SELECT SLEEP(3.5); COMMIT" > /dev/null & sleep 0.5
r=$(post "$P" "$(doc 'AnnotationsAdded="{D4}"' '<Rect GUID="{D4}"/>')"); wait $!
has "$r" "$empty_page" && has "$(rows)" '{D4}'
check "database: a POST that meets a lock timeout is retried and stored"
mysql -e "SET GLOBAL innodb_lock_wait_timeout = 50"

# Validation against the shipped schema
serve validating '<add key="rootAnnPath" value="annotations/" /><add key="validateXml" value="true" /><add key="xmlSchema" value="Drarivan Prizm Viewer Annotations.xsd" />'
P='F=/images/doc3.tif&P=0&V=1.0'
has "$(get "$P")" '<Page PageNumber="-1" />' &&
	has "$(post "$P" "$(doc 'AnnotationsAdded="{A1}"' '<Rect GUID="{A1}"/>')")" "$empty_page" && has "$(get "$P")" '{A1}'
check "validateXml: GET and POST work as without it"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
