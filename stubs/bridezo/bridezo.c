/*
 * Stand-in for bridezo.dll, the fiscal printer's native driver that the plug-in in
 * Resto.Front.Api.DravoRia binds by name (TalnotixFiscal) and drives through ExternalCommandLauncher.
 * Built as a Linux shared object named bridezo.dll (stubs/Makefile); the plug-in loads it with
 * the kernel32 stand-in's LoadLibrary/GetProcAddress. It keeps a printer's state for the run:
 * states ZIDLE/IDLE/FIS/NONFIS, receipts, payments, drawer cash, day totals, Z reports,
 * pre-receipts. Text crosses as char* (Marshal.StringToHGlobalAnsi, UTF-8 under Mono); money
 * is kept in cents. Everything it prints is appended to a plain-text journal: the file named by
 * BRIDEZO_JOURNAL, else bridezo-journal.txt beside this library. Result codes are those of
 * BrideZoErrorCodes; exports the plug-in never calls answer 16 (unsupported command).
 * Info codes (GetFiscalInfo): 0 receipts started, 1 day turnover, 2 next document number,
 * 3 unique (serial) number, 4 version, 5 date yyyy.MM.dd, 6 time, 7 number of the last Z report,
 * 8 fiscal receipts today, 9 state name, 40-45 VAT id 0x1C rate, 50 cash in drawer, 130 day
 * income in cash, 140-147 day income in credit slots 1-8, 148 funds received on credit.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef long long money; /* cents */
enum { IDLE = 0, NONFIS = 1, FIS = 2, ZIDLE = 4 };
#define W 40
#define NVAT 6
#define SERIAL "BZ-00017342"
static const char *state_names[] = { "IDLE", "NONFIS", "FIS", "", "ZIDLE" };
static const money vat_rate[NVAT] = { 0, 2000, 1000, 500, 800, 1800 }; /* percent x 100 */

typedef struct { int no, ymd, receipts; money turnover, adj, income[10], vat[NVAT]; } zrep;
typedef struct { char desc[336]; int vat; money price; double qty; } line;

static struct {
    int state, day_open, next_doc, z_no, fis_day, npre;
    long started;
    money turnover, adj, drawer, income[10], vat[NVAT];
    zrep z[512];
    struct { int no; money total; } pre[256];
} P = { ZIDLE, 0, 1 };

static struct {
    int kind, is_return, nlines, has_last;
    money total, adj, last, dep_cash, dep_credit, dep_refund, tare;
    int last_vat;
    money vat[NVAT];
    line l[128];
} R;

static char doc[16384], last_doc[16384];
static size_t doc_len;
static char info_buf[256][160];

/* ---- journal ---- */

static const char *journal_path(void)
{
    static char path[4096];
    const char *env = getenv("BRIDEZO_JOURNAL");
    Dl_info di;
    if (env && *env) return env;
    if (!path[0]) {
        char *slash;
        if (dladdr((void *)journal_path, &di) && di.dli_fname) snprintf(path, sizeof path - 24, "%s", di.dli_fname);
        slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "bridezo-journal.txt");
    }
    return path;
}

static void out(const char *fmt, ...)
{
    char buf[1024];
    va_list ap;
    FILE *f;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    if (doc_len + strlen(buf) + 2 < sizeof doc) doc_len += sprintf(doc + doc_len, "%s\n", buf);
    if ((f = fopen(journal_path(), "a"))) { fprintf(f, "%s\n", buf); fclose(f); }
}

/* characters (not bytes) of a UTF-8 string */
static int ulen(const char *s) { int n = 0; for (; *s; s++) n += ((*s & 0xC0) != 0x80); return n; }

static const char *str(const char *s) { return s ? s : ""; }

/* copies s cut to 80 characters, as the printer does with long descriptions */
static const char *cut(const char *s, char *b)
{
    int n = 0;
    size_t i = 0;
    for (s = str(s); s[i] && i < 320; i++) {
        if ((s[i] & 0xC0) != 0x80 && ++n > 80) break;
        b[i] = s[i];
    }
    while (i > 0 && (s[i] & 0xC0) == 0x80) i--; /* never half a character */
    b[i] = 0;
    return b;
}

static const char *m(money c)
{
    static char ring[8][32];
    static int k;
    char *b = ring[k++ & 7];
    snprintf(b, 32, "%s%lld.%02lld", c < 0 ? "-" : "", llabs(c) / 100, llabs(c) % 100);
    return b;
}

/* label left, amount right, on one W-wide line */
static void lr(const char *label, money c)
{
    const char *a = m(c);
    int pad = W - ulen(label) - (int)strlen(a);
    out("%s%*s%s", label, pad > 1 ? pad : 1, "", a);
}

static money cents(double v) { return llround(v * 100.0); }

static void stamp(char *b, size_t n, const char *fmt) { time_t t = time(NULL); strftime(b, n, fmt, localtime(&t)); }

static int today(void) { char b[16]; stamp(b, sizeof b, "%Y%m%d"); return atoi(b); }

/* ---- states and documents ---- */

static int bad_state(void) { return P.state == FIS ? 19 : P.state == NONFIS ? 18 : 17; }
static int idle(void) { return P.state == IDLE || P.state == ZIDLE; }
static void back_to_idle(void) { P.state = P.day_open ? IDLE : ZIDLE; memset(&R, 0, sizeof R); }

static void begin_doc(const char *title)
{
    char t[32];
    doc_len = 0;
    stamp(t, sizeof t, "%Y.%m.%d %H:%M:%S");
    out("%s", "========================================");
    out("%-20s%20s", SERIAL, t);
    if (title) out("%s", title);
}

/* closes the current document: it takes the next document number and becomes the "last" one */
static void end_doc(const char *what)
{
    out("%s No %d", what, P.next_doc++);
    out("%s", "----------------------------------------");
    memcpy(last_doc, doc, doc_len + 1);
    back_to_idle();
}

static int open_receipt(int kind, const char *title)
{
    if (!idle()) return bad_state();
    begin_doc(title);
    memset(&R, 0, sizeof R);
    R.kind = kind;
    P.state = kind;
    P.started++;
    return 0;
}

int BeginFiscalReceipt(void) { return open_receipt(FIS, NULL); }
int BeginNonFiscalReceipt(void) { return open_receipt(NONFIS, "NON-FISCAL RECEIPT"); }

int ResetFiscal(void)
{
    if (!idle()) { out("%s", "*** DOCUMENT CANCELLED ***"); out("%s", "----------------------------------------"); }
    back_to_idle();
    return 0;
}

static int text_ok(const char *s) { return s && *s; }

int PrintRecItem(const char *desc, double qty, double price, int vat, const char *dim)
{
    char b[336];
    money sum;
    if (P.state != FIS) return bad_state();
    if (!text_ok(desc)) return 21;
    if (qty <= 0) return 23;
    if (price < 0) return 24;
    if (vat < 0 || vat >= NVAT) return 25;
    if (R.nlines >= 128) return 21;
    if ((sum = cents(qty * price)) > 9999999) return 34;
    cut(desc, R.l[R.nlines].desc);
    R.l[R.nlines].vat = vat;
    R.l[R.nlines].price = cents(price);
    R.l[R.nlines++].qty = qty;
    out("%s", cut(desc, b));
    snprintf(b, sizeof b, "  %.3f%s%s x %s  V%d", qty, dim && *dim ? " " : "", str(dim), m(cents(price)), vat);
    lr(b, sum);
    R.total += sum;
    R.vat[vat] += sum;
    R.last = sum;
    R.last_vat = vat;
    R.has_last = 1;
    return 0;
}

/* iDAType 1: percent of the amount, 2: absolute; a negative amount is a discount, a positive one a surcharge */
static int da(int type, double amount, money base, money *d)
{
    if (type == 1) {
        if (fabs(amount) > 99.99) return -1;
        *d = llround(base * amount / 100.0);
    } else if (type == 2) *d = cents(amount);
    else return -2;
    return -*d > base ? -1 : 0;
}

int DiscountAdditionForItem(int type, double amount)
{
    money d;
    int r;
    if (P.state != FIS) return bad_state();
    if (!R.has_last) return 41;
    if ((r = da(type, amount, R.last, &d))) return r == -2 ? 30 : 29;
    lr(d < 0 ? "  DISCOUNT" : "  SURCHARGE", d);
    R.last += d;
    R.total += d;
    R.vat[R.last_vat] += d;
    return 0;
}

int DiscountAdditionForReceipt(int type, double amount)
{
    money d;
    int r;
    if (P.state != FIS) return bad_state();
    if (!R.nlines) return 40;
    if ((r = da(type, amount, R.total, &d))) return r == -2 ? 30 : 40;
    lr("SUBTOTAL", R.total);
    lr(d < 0 ? "RECEIPT DISCOUNT" : "RECEIPT SURCHARGE", d);
    R.adj += d;
    R.total += d;
    return 0;
}

int ItemReturn(const char *desc, double qty, double price, int vat, const char *dim, double pct, double abs_)
{
    char b[336];
    money sum;
    int i;
    (void)dim;
    if (P.state != FIS) return bad_state();
    if (qty <= 0) return 23;
    if (price < 0) return 24;
    if (vat < 0 || vat >= NVAT) return 25;
    cut(desc, b);
    for (i = 0; i < R.nlines; i++)
        if (!strcmp(R.l[i].desc, b) && R.l[i].vat == vat && R.l[i].price == cents(price) && R.l[i].qty >= qty) break;
    if (i == R.nlines) return 42;
    sum = cents(qty * price);
    sum += llround(sum * pct / 100.0) + cents(abs_);
    R.l[i].qty -= qty;
    out("VOID %s", b);
    lr("  ", -sum);
    R.total -= sum;
    R.vat[vat] -= sum;
    R.has_last = 0;
    return 0;
}

int PrintCommentLine(const char *s, int attr)
{
    char b[336];
    (void)attr;
    if (P.state != FIS && P.state != NONFIS) return bad_state();
    out("%s", cut(s, b));
    return 0;
}

int PrintNonFiscalLine(const char *s, int attr)
{
    char b[336];
    (void)attr;
    if (P.state != NONFIS) return bad_state();
    out("%s", cut(s, b));
    return 0;
}

int PrintBarCode(int sys, int height, const char *code)
{
    const unsigned char *c = (const unsigned char *)str(code);
    size_t n = strlen((const char *)c);
    if (P.state != FIS && P.state != NONFIS) return bad_state();
    if (sys < 0 || sys > 8) return 164;
    if (height < 1 || height > 255) return 166;
    if (n < 1 || n > 400) return 163;
    for (; *c; c++) if (*c < 0x20) return 165;
    out("[BARCODE %d] %s", sys, code);
    return 0;
}

/* ---- closing receipts ---- */

static void print_payments(const money *p)
{
    int i;
    char b[16];
    if (p[0]) lr("CASH", p[0]);
    for (i = 1; i < 9; i++) if (p[i]) { snprintf(b, sizeof b, "CREDIT %d", i); lr(b, p[i]); }
}

static void book(int sign, const money *p, money cash)
{
    int i;
    P.drawer += sign * cash;
    P.income[0] += sign * cash;
    for (i = 1; i < 9; i++) P.income[i] += sign * p[i];
    for (i = 0; i < NVAT; i++) P.vat[i] += sign * R.vat[i];
    P.turnover += sign * R.total;
    P.adj += sign * R.adj;
    P.fis_day++;
    P.day_open = 1;
}

static int close_fiscal(const double *pay, int ret)
{
    money p[9], credit = 0, change = 0;
    int i;
    if (P.state != FIS) return bad_state();
    if (R.is_return != ret) return ret ? 402 : 21;
    if (!R.nlines) return 41;
    for (i = 0; i < 9; i++) {
        if (pay[i] < 0) return 21;
        p[i] = cents(pay[i]);
        if (i) credit += p[i];
    }
    if (!ret) {
        if (credit > R.total) return 28;
        if (p[0] + credit < R.total) return 27;
        change = p[0] + credit - R.total;
    } else {
        if (p[0] + credit != R.total) return 49;
        if (p[0] > P.drawer) return 50;
    }
    lr(ret ? "TOTAL RETURNED" : "TOTAL", R.total);
    for (i = 0; i < NVAT; i++)
        if (R.vat[i]) {
            char b[32];
            snprintf(b, sizeof b, "  VAT %d %s%%", i, m(vat_rate[i]));
            lr(b, llround((double)R.vat[i] * vat_rate[i] / (10000.0 + vat_rate[i])));
        }
    print_payments(p);
    if (change) lr("CHANGE", change);
    book(ret ? -1 : 1, p, p[0] - change);
    end_doc(ret ? "RETURN RECEIPT" : "FISCAL RECEIPT");
    return 0;
}

int EndFiscalReceiptEx(double c, double c1, double c2, double c3, double c4, double c5, double c6, double c7, double c8)
{
    double p[9] = { c, c1, c2, c3, c4, c5, c6, c7, c8 };
    return close_fiscal(p, 0);
}

int GoodsReturnEx(double c, double c1, double c2, double c3, double c4, double c5, double c6, double c7, double c8)
{
    double p[9] = { c, c1, c2, c3, c4, c5, c6, c7, c8 };
    return close_fiscal(p, 1);
}

int EndFiscalReceiptCurr(double c, double c1, double c2, double c3, double c4, double cur1, double cur2, double cur3)
{
    double p[9] = { c, c1, c2, c3, c4, 0, 0, 0, 0 };
    if (P.state != FIS) return bad_state();
    if (cur1 || cur2 || cur3) return 70; /* no currency is set on this printer */
    return close_fiscal(p, 0);
}

int EndFiscalCacheReceipt(void) { return P.state == FIS ? 0 : bad_state(); }

int GoodsReturnCacheReceipt(void) { return P.state != FIS ? bad_state() : R.is_return ? 0 : 402; }

int EndPreReceipt(void)
{
    int i;
    if (P.state != FIS) return bad_state();
    if (R.is_return) return 21;
    if (!R.nlines) return 41;
    lr("TOTAL", R.total);
    out("%s", "*** NOT A FISCAL DOCUMENT ***");
    i = P.npre++ & 255;
    P.pre[i].no = P.next_doc;
    P.pre[i].total = R.total;
    end_doc("PRE-RECEIPT");
    return 0;
}

int LinkPreReceipt(const char *no, double amount)
{
    int i, n = atoi(str(no));
    if (P.state != FIS) return bad_state();
    if (amount < 0) return 21;
    for (i = 0; i < 256 && i < P.npre; i++)
        if (P.pre[i].no == n && n > 0) {
            char b[40];
            snprintf(b, sizeof b, "PRE-RECEIPT No %d", n);
            lr(b, cents(amount));
            return 0;
        }
    return 21;
}

int RefundReceiptInfo(const char *ecr, const char *receipt_no, const char *doc_no)
{
    if (P.state != FIS) return bad_state();
    if (R.nlines || R.is_return) return 21;
    if (!text_ok(receipt_no)) return 402;
    if (strcmp(str(ecr), SERIAL)) return 21;
    R.is_return = 1;
    out("%s", "RETURN");
    out("ECR %s  receipt No %s", ecr, receipt_no);
    out("Order No %s", str(doc_no));
    return 0;
}

/* ---- non-fiscal documents: deposits, tare ---- */

static int funds(const char *desc, double qty, double price, money *acc, const char *title)
{
    char b[336];
    money sum;
    if (P.state == FIS && R.is_return) return 400;
    if (P.state != NONFIS) return bad_state();
    if (!text_ok(desc)) return 21;
    if (qty <= 0) return 23;
    if (price < 0) return 24;
    sum = cents(qty * price);
    if (acc == &R.dep_refund && P.drawer + R.dep_cash - R.dep_refund - R.tare < sum) return 50;
    out("%s", title);
    out("%s", cut(desc, b));
    snprintf(b, sizeof b, "  %.3f x %s", qty, m(cents(price)));
    lr(b, sum);
    *acc += sum;
    return 0;
}

int PrintDepositReceive(const char *d, double q, double p) { return funds(d, q, p, &R.dep_cash, "FUNDS RECEIVED (CASH)"); }
int PrintDepositReceiveCredit(const char *d, double q, double p) { return funds(d, q, p, &R.dep_credit, "FUNDS RECEIVED (CREDIT)"); }
int PrintDepositRefund(const char *d, double q, double p) { return funds(d, q, p, &R.dep_refund, "FUNDS REPAID"); }

int PrintTareItem(const char *desc, double qty, double price)
{
    char b[336];
    money sum;
    if (P.state != NONFIS) return bad_state();
    if (!text_ok(desc)) return 21;
    if (qty <= 0) return 73;
    if (price < 0) return 24;
    sum = cents(qty * price);
    if (P.drawer + R.dep_cash - R.dep_refund - R.tare < sum) return 50;
    out("TARE %s", cut(desc, b));
    snprintf(b, sizeof b, "  %.3f x %s", qty, m(cents(price)));
    lr(b, -sum);
    R.tare += sum;
    return 0;
}

static int close_nonfiscal(money cash, money credit1)
{
    money net = cash - R.dep_refund - R.tare;
    if (R.dep_cash || R.dep_credit || R.dep_refund || R.tare) {
        lr("CASH", net);
        P.drawer += net;
        P.income[0] += net;
        P.income[1] += credit1;
        P.income[9] += R.dep_credit;
        P.day_open = 1;
    }
    end_doc("NON-FISCAL RECEIPT");
    return 0;
}

int EndNonFiscalReceipt(void)
{
    if (P.state != NONFIS) return bad_state();
    return close_nonfiscal(R.dep_cash, 0);
}

/* a non-fiscal receipt with payments: the funds received are paid in cash and credit slot 1 */
int EndRecPayment(double c, double c1, double c2, double c3, double c4, double cur1, double cur2, double cur3)
{
    money due, cash = cents(c), cr = cents(c1);
    if (P.state != NONFIS) return bad_state();
    if (c < 0 || c1 < 0) return 21;
    if (c2 || c3 || c4) return 21;
    if (cur1 || cur2 || cur3) return 70;
    due = R.dep_cash + R.dep_credit;
    if (cr > due) return 28;
    if (cash + cr < due) return 27;
    R.dep_cash = R.dep_credit = 0;
    if (cr) lr("CREDIT 1", cr);
    return close_nonfiscal(due - cr, cr);
}

/* ---- cash, drawer ---- */

static int money_move(double sum, int sign)
{
    money c = cents(sum);
    if (!idle()) return bad_state();
    if (c <= 0) return 21;
    if (sign < 0 && c > P.drawer) return 50;
    begin_doc(sign > 0 ? "CASH IN" : "CASH OUT");
    lr("SUM", c);
    P.drawer += sign * c;
    P.day_open = 1;
    lr("IN DRAWER", P.drawer);
    end_doc("DOCUMENT");
    return 0;
}

int MoneyIn(double sum) { return money_move(sum, 1); }
int MoneyOut(double sum) { return money_move(sum, -1); }

int OpenCashDrawer(void)
{
    out("%s", "<cash drawer opened>");
    return 0;
}

/* ---- reports ---- */

static void print_totals(const zrep *z)
{
    int i;
    char b[40];
    lr("TURNOVER", z->turnover);
    for (i = 0; i < NVAT; i++)
        if (z->vat[i]) { snprintf(b, sizeof b, "  VAT %d %s%%", i, m(vat_rate[i])); lr(b, z->vat[i]); }
    if (z->adj) lr("  RECEIPT DISCOUNTS/SURCHARGES", z->adj);
    lr("INCOME CASH", z->income[0]);
    for (i = 1; i < 9; i++) if (z->income[i]) { snprintf(b, sizeof b, "INCOME CREDIT %d", i); lr(b, z->income[i]); }
    if (z->income[9]) lr("FUNDS ON CREDIT", z->income[9]);
    out("FISCAL RECEIPTS %26d", z->receipts);
}

static zrep day(void)
{
    zrep z;
    memset(&z, 0, sizeof z);
    z.no = P.z_no + 1;
    z.ymd = today();
    z.receipts = P.fis_day;
    z.turnover = P.turnover;
    z.adj = P.adj;
    memcpy(z.income, P.income, sizeof z.income);
    memcpy(z.vat, P.vat, sizeof z.vat);
    return z;
}

int PrintXReport(void)
{
    zrep z = day();
    if (!idle()) return bad_state();
    begin_doc("X REPORT");
    print_totals(&z);
    lr("IN DRAWER", P.drawer);
    out("%s", "----------------------------------------");
    return 0;
}

int PrintZReport(void)
{
    zrep z = day();
    if (!idle()) return bad_state();
    begin_doc(NULL);
    out("Z REPORT No %d", z.no);
    print_totals(&z);
    lr("IN DRAWER", P.drawer);
    out("%s", "----------------------------------------");
    P.z[P.z_no++ & 511] = z;
    P.turnover = P.adj = 0;
    P.fis_day = 0;
    memset(P.income, 0, sizeof P.income);
    memset(P.vat, 0, sizeof P.vat);
    P.day_open = 0;
    P.state = ZIDLE;
    return 0;
}

int PrintCopyOfLastReceipt(void)
{
    FILE *f;
    if (!idle()) return bad_state();
    if (!last_doc[0]) return 21;
    if ((f = fopen(journal_path(), "a"))) { fprintf(f, "*** COPY ***\n%s", last_doc); fclose(f); }
    return 0;
}

/* prints the Z reports whose number (by_date 0) or date (by_date 1) lies in [from, until] */
static int periodic(int from, int until, int by_date, int sum, const char *title)
{
    zrep t;
    int i, n = 0, k;
    if (!idle()) return bad_state();
    if (from > until || (!by_date && (from < 1 || until > P.z_no))) return 171;
    memset(&t, 0, sizeof t);
    begin_doc(title);
    for (i = P.z_no > 512 ? P.z_no - 512 : 0; i < P.z_no; i++) {
        zrep *z = &P.z[i & 511];
        if ((by_date ? z->ymd : z->no) < from || (by_date ? z->ymd : z->no) > until) continue;
        n++;
        if (!sum) { out("Z REPORT No %d  %d", z->no, z->ymd); print_totals(z); continue; }
        t.receipts += z->receipts; t.turnover += z->turnover; t.adj += z->adj;
        for (k = 0; k < 10; k++) t.income[k] += z->income[k];
        for (k = 0; k < NVAT; k++) t.vat[k] += z->vat[k];
    }
    if (sum) { out("Z REPORTS: %d", n); print_totals(&t); }
    else if (!n) out("%s", "NO Z REPORTS IN RANGE");
    out("%s", "----------------------------------------");
    return 0;
}

/* yyyy.MM.dd or yyyyMMdd to yyyymmdd; 0 when it is not a date */
static int ymd(const char *s)
{
    int v = 0, n = 0;
    for (s = str(s); *s; s++) {
        if (*s >= '0' && *s <= '9') { v = v * 10 + (*s - '0'); n++; }
        else if (*s != '.' && *s != '-') return 0;
    }
    return n == 8 && v / 100 % 100 >= 1 && v / 100 % 100 <= 12 && v % 100 >= 1 && v % 100 <= 31 ? v : 0;
}

static int by_dates(const char *a, const char *b, int sum, const char *title)
{
    int f = ymd(a), u = ymd(b);
    if (!f || !u) return idle() ? 37 : bad_state();
    return periodic(f, u, 1, sum, title);
}

int PrintPeriodicReport(const char *a, const char *b) { return by_dates(a, b, 0, "PERIODIC REPORT"); }
int PrintSumPeriodicReport(const char *a, const char *b) { return by_dates(a, b, 1, "SUMMARY PERIODIC REPORT"); }
int PrintPeriodicReportByNumber(int a, int b) { return periodic(a, b, 0, 0, "PERIODIC REPORT"); }
int PrintSumPeriodicReportByNumber(int a, int b) { return periodic(a, b, 0, 1, "SUMMARY PERIODIC REPORT"); }

/* ---- information ---- */

int GetFiscalInfo(int type, char **result)
{
    char *b;
    if (!result) return 21;
    *result = NULL;
    if (type < 0 || type > 255) return 21;
    b = info_buf[type];
    switch (type) {
    case 0: sprintf(b, "%ld", P.started); break;
    case 1: strcpy(b, m(P.turnover)); break;
    case 2: sprintf(b, "%d", P.next_doc); break;
    case 3: strcpy(b, SERIAL); break;
    case 4: strcpy(b, "1.0 (stand-in)"); break;
    case 5: stamp(b, 160, "%Y.%m.%d"); break;
    case 6: stamp(b, 160, "%H:%M:%S"); break;
    case 7: sprintf(b, "%d", P.z_no); break;
    case 8: sprintf(b, "%d", P.fis_day); break;
    case 9: strcpy(b, state_names[P.state]); break;
    case 50: strcpy(b, m(P.drawer)); break;
    case 130: strcpy(b, m(P.income[0])); break;
    default:
        if (type >= 40 && type < 40 + NVAT) sprintf(b, "%d\x1C%s", type - 40, m(vat_rate[type - 40]));
        else if (type >= 140 && type <= 148) strcpy(b, m(P.income[type - 139]));
        else return 21;
    }
    *result = b;
    return 0;
}

/* ---- exports the plug-in never calls ---- */

#define UNSUPPORTED(name, ...) int name(__VA_ARGS__) { return 16; }
UNSUPPORTED(SetPrinterType, int a)
UNSUPPORTED(SetCompressionMode, int a)
UNSUPPORTED(SetTillImpulse, int a, int b)
UNSUPPORTED(SetHeader, void *a, void *b, void *c, void *d)
UNSUPPORTED(SetFooter, int a, void *b, int c, void *d, int e, void *f, int g, void *h)
UNSUPPORTED(SetVat, int a, double b)
UNSUPPORTED(SetCurrency, int a, void *b, double c)
UNSUPPORTED(SetCredit, int a, void *b)
UNSUPPORTED(EnableFooter, int a)
UNSUPPORTED(CloseECRDay, void)
UNSUPPORTED(ForceCloseECRDay, void)
UNSUPPORTED(InitializeECR, void)
UNSUPPORTED(PrintECRReport, void)
UNSUPPORTED(FiscalizationRegistration, void *a, void *b, void *c)
UNSUPPORTED(PrintVatTable, void)
UNSUPPORTED(PrintCredits, void)
UNSUPPORTED(PrintCurrencyTable, void)
UNSUPPORTED(GetCardTrackData, void *a, void *b)
UNSUPPORTED(MoneyInCurr, int a, double b)
UNSUPPORTED(MoneyInCurr2, int a, double b)
UNSUPPORTED(MoneyOutCurr, int a, double b)
UNSUPPORTED(MoneyOutCurr2, int a, double b)
UNSUPPORTED(PrintMiniXReport, void)
UNSUPPORTED(CustomerDisplayPro, void *a)
UNSUPPORTED(CustomerDisplay, int a, void *b, void *c)
UNSUPPORTED(CustomerDisplay2, void *a, void *b)
UNSUPPORTED(SetCustomerContact, void *a)
UNSUPPORTED(PrintDepositReceiveVoid, void *a, double b, double c)
UNSUPPORTED(PrintTareItemVoid, void *a, double b, double c)
UNSUPPORTED(EndFiscalReceipt, double a, double b, double c, double d, double e)
UNSUPPORTED(EndRecPaymentEx, double a, double b, double c, double d, double e, double f, double g, double h, double i)
UNSUPPORTED(GoodsReturn, double a, double b, double c, double d, double e)
UNSUPPORTED(GoodsReturnCurr, double a, double b, double c, double d, double e, double f, double g, double h)
UNSUPPORTED(PrintRecItemEx, void *a, double b, double c, int d, void *e, void *f)
UNSUPPORTED(ItemReturnEx, void *a, double b, double c, int d, void *e, void *f, double g, double h)
UNSUPPORTED(PrintCopyOfReceipt, int a, int b)
UNSUPPORTED(GetCopyOfReceipt, int a, int b, void *c)
UNSUPPORTED(CopyJournal, int a, void *b)
UNSUPPORTED(COMConnect, void)
UNSUPPORTED(COMDisconnect, void)
