#!/usr/bin/env bash
# Starts the page (start.sh), loads rows of its own into the database and drives the page with curl as a browser
# would, checking what it shows and writes: PDFs, historyofcreateejournal rows and the downloaded zip.
cd "$(dirname "$0")/.."
dpkg -s poppler-utils >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq poppler-utils >/dev/null; }
./start.sh || exit 1
trap 'pkill -f "fastcgi-mono-server4.exe /applications=/:$PWD/src"; nginx -p "$PWD" -c nginx.conf -s stop 2>/dev/null' EXIT
page=http://127.0.0.1:8080/EjournalReport/EjGenInvoiceFile.aspx
exch=$(sed -n 's/.*key="ExchangeDirectory" value="\([^"]*\)".*/\1/p' src/Web.config)
tmp=$(mktemp -d)
for i in $(seq 60); do curl -sf -o /dev/null "$page?reGen=1" && break; sleep 2; done
passed=0 failed=0

check() { # DESCRIPTION COMMAND...
    if "${@:2}" >/dev/null; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
db() { mariadb pos -N -e "$1"; }
reset() {
    db "TRUNCATE productlevel; TRUNCATE ordertransaction; TRUNCATE ordertransactionfulltaxinvoice; TRUNCATE eprintreceipttransactiondetail;
        TRUNCATE eprintfulltaxinvoicedetail; TRUNCATE eprintreceiptdetail; TRUNCATE eprintreceiptdetailfonttype; TRUNCATE historyofcreateejournal;
        INSERT INTO productlevel VALUES(1,'S001','Shop One'),(2,'S002','ร้านสอง');"
    rm -rf "$exch"EJournalFiles "$exch"*.zip
}
lines() { # TRANS COMP PRINTTYPE TITLE: the printed lines of one bill
    echo "INSERT INTO eprintreceiptdetail VALUES($1,$2,$3,0,1,'','$4','',1,1),($1,$2,$3,0,2,'กาแฟ Coffee','','45.00',5,1),
        ($1,$2,$3,0,3,'','','',8,1),($1,$2,$3,0,4,'TOTAL','','45.00',5,1);
        INSERT INTO eprintreceiptdetailfonttype VALUES($1,$2,$3,1,'Tahoma,11,0');"
}
sale() { echo "INSERT INTO ordertransaction VALUES($3,$2,$1,'$4',2,$3);"; } # SHOP COMP TRANS DATE
printed() { echo "INSERT INTO eprintreceipttransactiondetail VALUES($3,$2,$1,'$4',8);"; lines "$3" "$2" 0 "RECEIPT $3"; }
bill() { sale "$@"; printed "$@"; }
invoice() { echo "INSERT INTO ordertransactionfulltaxinvoice VALUES($3,$2,$1,'$4');"; }
invoiceprinted() { echo "INSERT INTO eprintfulltaxinvoicedetail VALUES($3,$2,$1,'$4');"; lines "$3" "$2" 3 "TAX INVOICE $3"; }
load() { mariadb pos; }
label() { sed -n 's/.*<span id="lbShowTb">\(.*\)<\/span>.*/\1/p' "$tmp/page"; }
not() { ! "$@"; }
has() { grep -qF -- "$1" "$tmp/page"; }
pdf() { find "$exch"EJournalFiles -name "$1" | grep -q .; } # NAME: a PDF of that name was written
pdfs() { (cd "$exch" && find EJournalFiles -name '*.pdf' 2>/dev/null | LC_ALL=C sort); }
names() { pdfs | sed 's|.*/||'; }
text() { pdftotext "$(find "$exch"EJournalFiles -name "$1")" - | tr -s ' \n' ' '; }
history() { db "SELECT ShopID,SaleDate,GenStatus,Description FROM historyofcreateejournal ORDER BY ShopID,SaleDate" | tr '\t' ' '; }
th() { echo "$(($(date -d "$1" +%Y) + 543))_$(date -d "$1" +%m_%d)"; } # DATE: as the page writes it in file names
download() { # URL: open the page, then post its Download link back with the page's state and session cookie
    curl -s -c "$tmp/cookies" -o "$tmp/page" "$1"
    local vs=$(sed -n 's/.*id="__VIEWSTATE" value="\([^"]*\)".*/\1/p' "$tmp/page")
    local ev=$(sed -n 's/.*id="__EVENTVALIDATION" value="\([^"]*\)".*/\1/p' "$tmp/page")
    curl -s -b "$tmp/cookies" -D "$tmp/headers" -o "$tmp/z.zip" "$1" --data-urlencode "__VIEWSTATE=$vs" \
        --data-urlencode "__EVENTVALIDATION=$ev" --data-urlencode "__EVENTTARGET=linkDownload" --data-urlencode "__EVENTARGUMENT="
}
zipped() { python3 -c 'import sys, zipfile; print("\n".join(sorted(zipfile.ZipFile(sys.argv[1]).namelist())))' "$tmp/z.zip"; }

today=$(date +%F) yesterday=$(date -d yesterday +%F)
day=$today other=$yesterday
[ "$(date +%-H)" -lt 11 ] && day=$yesterday other=$today

echo "plain page: generates for today, for yesterday before 11:00"
reset; { bill 1 1 101 "$today"; bill 1 1 102 "$yesterday"; } | load
curl -s -o "$tmp/page" "$page"
check "plain page says Success." [ "$(label)" = "Success." ]
check "plain page shows the Download link" has 'id="linkDownload"'
check "plain page writes the receipt PDF of $day" pdf "EJ_S001_$(th "$day")_01.pdf"
check "plain page leaves $other alone" not pdf "EJ_S001_$(th "$other")_01.pdf"
check "plain page records the run" [ "$(history)" = "1 $day 1 Success." ]

echo "regeneration: shops 1,2 over two days"
reset; { bill 1 1 101 "$yesterday"; bill 1 1 102 "$today"; invoice 1 1 901 "$today"; invoiceprinted 1 1 901 "$today"; bill 2 2 201 "$today"; } | load
curl -s -o "$tmp/page" "$page?reGen=1&shopId=1,2&reGenDate=$yesterday&reGenToDate=$today"
check "regeneration says Success." [ "$(label)" = "Success." ]
check "regeneration writes each shop's receipts and the full tax invoice" [ "$(names)" = "EJ_S001_$(th "$yesterday")_01.pdf
EJ_S001_$(th "$today")_01.pdf
Full_Tax_EJ_S001_$(th "$today")_01.pdf
EJ_S002_$(th "$today")_02.pdf" ]
check "the receipt PDF holds the receipt's text" grep -q "RECEIPT 102 Coffee 45.00 .*TOTAL 45.00" <(text "EJ_S001_$(th "$today")_01.pdf")
check "the full tax PDF holds the invoice's text" grep -q "TAX INVOICE 901" <(text "Full_Tax_EJ_S001_$(th "$today")_01.pdf")
check "regeneration records each shop and day" [ "$(history)" = "1 $yesterday 1 Success.
1 $today 1 Success.
2 $today 1 Success." ]

echo "download: the Download link returns the zip of the PDFs written"
reset; { bill 1 1 101 "$day"; bill 2 2 201 "$day"; } | load
download "$page"
check "download answers 200 with an attachment" grep -qiz "^HTTP/1.1 200 .*Content-Disposition: attachment" "$tmp/headers"
check "download from the plain page zips all PDFs" [ "$(zipped)" = "$(pdfs)" -a "$(pdfs | wc -l)" = 2 ]
download "$page?reGenDate="
check "download from a page opened with an empty reGenDate answers the zip" grep -qi "^Content-Disposition: attachment" "$tmp/headers"
reset; { bill 1 1 101 "$yesterday"; bill 2 2 201 "$yesterday"; } | load
download "$page?reGen=1&shopId=2&reGenDate=$yesterday&reGenToDate=$yesterday"
check "download for one shop zips that shop's folder" [ "$(zipped)" = "EJournalFiles/ร้านสอง/$(th "$yesterday" | cut -d_ -f1)/EJ_S002_$(th "$yesterday")_02.pdf" ]

echo "rules: unequal counts, earlier failed history, no data, bad or missing query values"
regen() { curl -s -o "$tmp/page" "$page?reGen=1&shopId=$1&reGenDate=2026-03-02&reGenToDate=2026-03-02"; }
reset; { sale 1 1 301 2026-03-02; bill 1 1 302 2026-03-02; sale 2 2 401 2026-03-02; } | load
regen 1,2
check "more bills than printed receipts fails the shop" has "Failed. Cannot create pdf file.Because"
check "unequal bill counts are named" has ": Shop One : Bill amount is not equal."
check "bills with no printed receipts are named" has ": ร้านสอง : Data is not equal."
check "a failed shop changes the link text" has ">Download.Generate Success.[Some Shop]</a>"
check "unequal receipts are recorded as failed" [ "$(history)" = "1 2026-03-02 99 Bill amount is not equal.
2 2026-03-02 99 Data is not equal." ]
check "unequal receipts write no PDF" [ -z "$(pdfs)" ]
reset; { bill 1 1 301 2026-03-02; invoice 1 1 901 2026-03-02; invoice 1 1 902 2026-03-02; invoiceprinted 1 1 901 2026-03-02; } | load
regen 1
check "unequal full tax counts are named" has ": Shop One : Full tax amount is not equal."
check "unequal full tax counts are recorded as failed" [ "$(history)" = "1 2026-03-02 99 Full tax amount is not equal." ]
check "unequal full tax counts write the receipts but no full tax PDF" [ "$(names)" = "EJ_S001_2569_03_02_01.pdf" ]
reset; bill 1 1 301 2026-03-02 | load
db "INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,GenStatus) VALUES(1,'2026-03-01','Data is not equal.',99)"
regen 1
check "an earlier failed day stops the shop" has ": Shop One : History Problem.Please check history before this date."
check "an earlier failed day is recorded" [ "$(history)" = "1 2026-03-01 99 Data is not equal.
1 2026-03-02 99 History Problem.Please check history before this date." ]
check "an earlier failed day writes no PDF" [ -z "$(pdfs)" ]
reset; bill 1 1 301 2026-03-02 | load
regen abc
check "a shopId with no number finds no shop" [ "$(label)" = "No transaction data." ]
curl -s -o "$tmp/page" "$page?reGen=1&shopId=1"
check "reGen without dates shows nothing" has '<span id="lbShowTb"></span>'
check "bad or missing query values write nothing" [ -z "$(history)$(pdfs)" ]

echo "writing: one result per shop and day, each printout once, files that cannot be written"
reset; { sale 1 1 301 2026-03-02; bill 1 1 302 2026-03-02; invoice 1 1 901 2026-03-02; invoiceprinted 1 1 901 2026-03-02; } | load
regen 1
check "a full tax success keeps the day's receipt failure" [ "$(history)" = "1 2026-03-02 99 Bill amount is not equal." ]
reset; { bill 1 1 301 2026-03-02; lines 301 1 2 "COPY 301"; } | load
regen 1
check "a bill printed as types 0 and 2 shows each once" [ "$(text EJ_S001_2569_03_02_01.pdf | grep -o 'RECEIPT 301\|COPY 301')" = "RECEIPT 301
COPY 301" ]
reset; bill 1 1 301 2026-03-02 | load; mkdir -p "$exch"EJournalFiles/"Shop One"/2569/EJ_S001_2569_03_02_01.pdf
regen 1
check "a PDF that cannot be written is not recorded as written" [ -z "$(history)" ]
reset; bill 1 1 301 2026-03-02 | load; mkdir -p "$exch"EJournalFiles/"Shop One"; touch "$exch"EJournalFiles/"Shop One"/2569
regen 1
check "a folder that cannot be made is not recorded as written" [ -z "$(history)" ]

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
