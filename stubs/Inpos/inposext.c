/*
 * Stand-in for the In-Pos cash register library inposext.dll (a device; not the vendor's code).
 * Written from its only caller, src/Ecr/InposEcr.cs: the same entry points, arguments and struct
 * layouts (EcrKalem, EcrToplam, EcrKdvVeri, EcrFisNo in src/Ecr/EcrNativeErrors.cs), return codes
 * as EcrHata, register states as EcrDurum, sale states as SatisDurum (src/Ecr/SatisDurum.cs).
 * Built by stubs/Inpos/Inpos.targets as libinposext.so beside CyvoDor.exe; Mono finds it for
 * [DllImport("inposext.dll")] on its own (it also tries the name without ".dll", with "lib" and ".so").
 *
 * It acts as one connected register, in the process: inposext_initialize "connects" to the
 * EcrIp/EcrPort address it is given (a valid IPv4 address other than 0.0.0.0 and a port other than
 * 0; else ECR_ERROR_CONNECTION), the cashier logs in, a sale takes items, payments and its end,
 * and the receipt it was sent is kept: its number, totals and VAT per rate are given back by
 * sale_state / receipt_data / vat_data_of_sale, and, when INPOSEXT_GUNLUK names a file, the
 * receipt text is appended there (the "printed" receipt).
 * Sections (kısım) 1..8 carry VAT 20, 10, 1, 0, 20, 20, 20, 20 %. Line = unit price x quantity/1000
 * rounded to the kuruş, minus its discount; prices include VAT.
 * Environment (all optional):
 *   INPOSEXT_GUNLUK      file the receipts are appended to
 *   INPOSEXT_KART_MS     how long a card payment takes to be approved (ms, default 1500)
 *   INPOSEXT_KART_RED=1  card payments are refused (state SALE_WITH_CARD_PAYMENT_CANCELED)
 *   INPOSEXT_KAGIT_YOK=1 check_printer_paper answers NO_PRINTER_PAPER
 *   INPOSEXT_LIMIT       sale limit in kuruş (default 10000000); an item past it is refused
 * Error detail codes (inposext_error_detail, the last error's): 0 none yet, 101 not connected, 102 not logged in,
 * 103 wrong register state, 104 undefined section, 105 no items, 106 bad amount, 107 limit,
 * 108 unknown receipt, 109 bad argument, 110 card refused.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <arpa/inet.h>

#define EXPORT __attribute__((visibility("default")))

/* EcrHata */
enum { OK = 0, NOT_INITIALIZED = 1, CONNECTION = 2, NULL_ARGUMENT = 3, INVALID_ARGUMENT = 4,
       INVALID_ECR_STATE = 6, INVALID_SALE_STATE = 7, INVALID_OPERATION = 8, NO_PRINTER_PAPER = 9 };
/* EcrDurum */
enum { ST_INITIALIZATION = 0, ST_IDLE = 1, ST_LOGIN = 4, ST_SALE = 5, ST_MAIN_MENU = 7,
       ST_PAYMENT_APPLICATION_ACTIVE = 12, ST_SALE_WITH_CARD_PAYMENT_CANCELED = 13 };
/* SatisDurum */
enum { SS_IDLE = 0, SS_WAITING_FOR_INPUT = 1, SS_WAITING_FOR_TRANSACTION_COMPLETED = 6,
       SS_LIMIT_REACHED_WITH_LAST_ITEM = 7, SS_UNDEFINED_SECTION = 12, SS_INVALID_AMOUNT = 14,
       SS_DATA_FINALIZED = 15 };
/* EcrOdemeTipi */
enum { PAY_CREDIT_CARD = 0, PAY_CASH = 1, PAY_OPEN_ACCOUNT = 5 };

/* Layouts as the [StructLayout(Sequential, Pack = 8)] structs of EcrNativeErrors.cs. */
typedef struct {
    uint64_t unitPrice;
    uint32_t multiplier;
    int32_t discountRate;
    uint64_t discountAmount;
    char name[97];
    uint8_t section;
    int32_t unit;
} ecr_item;

typedef struct {
    uint64_t totalAmount;
    uint64_t totalVat;
    uint64_t amountToPay;
    uint64_t cashPaymentAmount;
    uint64_t creditCardPaymentAmount;
    uint32_t itemCount;
} ecr_totals;

typedef struct {
    uint32_t vatRates[8];
    uint64_t vatAmounts[8];
    uint64_t amounts[8];
} ecr_vat_data;

typedef struct {
    uint32_t receiptNo;
    uint32_t zNo;
    uint32_t eruNo;
    uint32_t dateTime;
} ecr_receipt;

_Static_assert(sizeof(ecr_item) == 128, "EcrKalem");
_Static_assert(sizeof(ecr_totals) == 48, "EcrToplam");
_Static_assert(sizeof(ecr_vat_data) == 160, "EcrKdvVeri");
_Static_assert(sizeof(ecr_receipt) == 16, "EcrFisNo");

#define KISIM_SAYISI 8
static const uint32_t kisim_kdv[KISIM_SAYISI] = { 20, 10, 1, 0, 20, 20, 20, 20 };

#define EN_COK_SATIR 500
typedef struct { char ad[97]; uint64_t birim; uint32_t milli; uint64_t indirim; int kisim; int64_t tutar; } satir_t;

typedef struct { ecr_receipt no; ecr_totals toplam; ecr_vat_data kdv; } fis_t;
#define ARSIV 64

static pthread_mutex_t kilit = PTHREAD_MUTEX_INITIALIZER;
static int bagli, girisli, ecr_durum = ST_INITIALIZATION, satis_durum = SS_IDLE, detay;
static char adres[64], kasiyer[97];
static unsigned port_no;
static satir_t satirlar[EN_COK_SATIR];
static int satir_sayisi;
static uint64_t nakit, kart, diger;
static int64_t kart_bekleyen;       /* card amount awaiting approval */
static long long kart_bitis_ms;     /* when the pending card payment is decided */
static uint32_t sonraki_fis = 1, z_no = 1;
static fis_t arsiv[ARSIV];
static int arsiv_sayisi;
static fis_t son;                   /* last finished receipt */
static int son_var;

static long long simdi_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static long long ortam_sayi(const char *ad, long long varsayilan)
{
    const char *d = getenv(ad);
    return d && *d ? atoll(d) : varsayilan;
}

/* The detail of the last error stays until the next error (a later successful call keeps it). */
static int hata(int kod, int d) { if (kod != OK) detay = d; return kod; }

static int64_t toplam_tutar(void)
{
    int64_t t = 0;
    for (int i = 0; i < satir_sayisi; i++) t += satirlar[i].tutar;
    return t;
}

static void kdv_hesapla(ecr_vat_data *v, uint64_t *toplam_kdv)
{
    int64_t tutar[KISIM_SAYISI] = { 0 };
    memset(v, 0, sizeof *v);
    for (int i = 0; i < satir_sayisi; i++) tutar[satirlar[i].kisim - 1] += satirlar[i].tutar;
    /* One column per distinct rate, in section order. */
    int kolon = 0;
    *toplam_kdv = 0;
    for (int k = 0; k < KISIM_SAYISI; k++) {
        if (tutar[k] == 0) continue;
        int j = 0;
        while (j < kolon && v->vatRates[j] != kisim_kdv[k]) j++;
        if (j == kolon) { v->vatRates[kolon++] = kisim_kdv[k]; }
        v->amounts[j] += (uint64_t)(tutar[k] > 0 ? tutar[k] : 0);
    }
    for (int j = 0; j < kolon; j++) {
        uint64_t r = v->vatRates[j];
        v->vatAmounts[j] = (v->amounts[j] * r * 2 + (100 + r)) / ((100 + r) * 2);
        *toplam_kdv += v->vatAmounts[j];
    }
}

static void toplam_doldur(ecr_totals *t)
{
    ecr_vat_data v;
    int64_t top = toplam_tutar();
    uint64_t odenen = nakit + kart + diger;
    memset(t, 0, sizeof *t);
    t->totalAmount = (uint64_t)(top > 0 ? top : 0);
    kdv_hesapla(&v, &t->totalVat);
    t->amountToPay = t->totalAmount > odenen ? t->totalAmount - odenen : 0;
    t->cashPaymentAmount = nakit;
    t->creditCardPaymentAmount = kart;
    for (int i = 0; i < satir_sayisi; i++) if (satirlar[i].birim > 0) t->itemCount++;
}

static void satis_temizle(void)
{
    satir_sayisi = 0;
    nakit = kart = diger = 0;
    kart_bekleyen = 0;
    kart_bitis_ms = 0;
}

static void gunluge_yaz(const fis_t *f)
{
    const char *yol = getenv("INPOSEXT_GUNLUK");
    if (!yol || !*yol) return;
    FILE *g = fopen(yol, "a");
    if (!g) return;
    time_t t = (time_t)f->no.dateTime;
    char zaman[32];
    strftime(zaman, sizeof zaman, "%d.%m.%Y %H:%M:%S", localtime(&t));
    fprintf(g, "=== MALİ FİŞ  No %u  Z %u  %s  %s:%u ===\n", f->no.receiptNo, f->no.zNo, zaman, adres, port_no);
    if (kasiyer[0]) fprintf(g, "KASİYER: %s\n", kasiyer);
    for (int i = 0; i < satir_sayisi; i++) {
        const satir_t *s = &satirlar[i];
        if (s->birim > 0)
            fprintf(g, "%-32s %u.%03u x %llu.%02llu  K%d %%%u  %lld.%02lld\n", s->ad, s->milli / 1000, s->milli % 1000,
                    (unsigned long long)(s->birim / 100), (unsigned long long)(s->birim % 100), s->kisim,
                    kisim_kdv[s->kisim - 1], (long long)(s->tutar / 100), (long long)llabs(s->tutar % 100));
        else
            fprintf(g, "%-32s  -%llu.%02llu\n", s->ad, (unsigned long long)(s->indirim / 100), (unsigned long long)(s->indirim % 100));
    }
    fprintf(g, "TOPLAM %llu.%02llu  KDV %llu.%02llu\n", (unsigned long long)(f->toplam.totalAmount / 100),
            (unsigned long long)(f->toplam.totalAmount % 100), (unsigned long long)(f->toplam.totalVat / 100),
            (unsigned long long)(f->toplam.totalVat % 100));
    for (int j = 0; j < 8; j++)
        if (f->kdv.amounts[j] != 0)
            fprintf(g, "  KDV %%%u  matrah+KDV %llu.%02llu  KDV %llu.%02llu\n", f->kdv.vatRates[j],
                    (unsigned long long)(f->kdv.amounts[j] / 100), (unsigned long long)(f->kdv.amounts[j] % 100),
                    (unsigned long long)(f->kdv.vatAmounts[j] / 100), (unsigned long long)(f->kdv.vatAmounts[j] % 100));
    fprintf(g, "NAKİT %llu.%02llu  KART %llu.%02llu  DİĞER %llu.%02llu\n\n", (unsigned long long)(nakit / 100),
            (unsigned long long)(nakit % 100), (unsigned long long)(kart / 100), (unsigned long long)(kart % 100),
            (unsigned long long)(diger / 100), (unsigned long long)(diger % 100));
    fclose(g);
}

/* The receipt is printed: it gets its number, goes to the archive, the register returns to its menu. */
static void fisi_kapat(void)
{
    fis_t f;
    memset(&f, 0, sizeof f);
    f.no.receiptNo = sonraki_fis++;
    f.no.zNo = z_no;
    f.no.eruNo = 1;
    f.no.dateTime = (uint32_t)time(NULL);
    toplam_doldur(&f.toplam);
    kdv_hesapla(&f.kdv, &f.toplam.totalVat);
    gunluge_yaz(&f);
    son = f;
    son_var = 1;
    arsiv[arsiv_sayisi % ARSIV] = f;
    arsiv_sayisi++;
    satis_temizle();
    ecr_durum = ST_MAIN_MENU;
    satis_durum = SS_DATA_FINALIZED;
}

static void odeme_tamamsa_kapat(void)
{
    if (kart_bekleyen == 0 && nakit + kart + diger >= (uint64_t)toplam_tutar()) fisi_kapat();
}

/* A pending card payment is decided once its time has come; every state query moves it on. */
static void ilerle(void)
{
    if (kart_bekleyen == 0 || simdi_ms() < kart_bitis_ms) return;
    if (ortam_sayi("INPOSEXT_KART_RED", 0) == 1) {
        kart_bekleyen = 0;
        ecr_durum = ST_SALE_WITH_CARD_PAYMENT_CANCELED;
        satis_durum = SS_WAITING_FOR_INPUT;
        detay = 110;
        return;
    }
    kart += (uint64_t)kart_bekleyen;
    kart_bekleyen = 0;
    ecr_durum = ST_SALE;
    satis_durum = SS_WAITING_FOR_INPUT;
    odeme_tamamsa_kapat();
}

static int odeme_al(int tip, uint64_t tutar)
{
    if (tip == PAY_CREDIT_CARD) {
        kart_bekleyen = (int64_t)tutar;
        kart_bitis_ms = simdi_ms() + ortam_sayi("INPOSEXT_KART_MS", 1500);
        ecr_durum = ST_PAYMENT_APPLICATION_ACTIVE;
        satis_durum = SS_WAITING_FOR_TRANSACTION_COMPLETED;
        ilerle();
    } else {
        if (tip == PAY_CASH) nakit += tutar; else diger += tutar;
        odeme_tamamsa_kapat();
    }
    return OK;
}

static int satista_mi(void)
{
    if (!bagli) return hata(CONNECTION, 101);
    if (ecr_durum != ST_SALE) return hata(INVALID_ECR_STATE, 103);
    return OK;
}

#define KILITLE pthread_mutex_lock(&kilit)
#define BIRAK(x) do { int r_ = (x); pthread_mutex_unlock(&kilit); return r_; } while (0)

EXPORT const char *inposext_version(void) { return "inposext stand-in 1.0 (CyvoDor stubs/Inpos)"; }

EXPORT int inposext_initialize(uint32_t applicationNo, const char *ecrSerialNo, const char *address, uint16_t port, uint32_t timeout)
{
    struct in_addr a;
    (void)timeout;
    KILITLE;
    if (!ecrSerialNo || !address) BIRAK(hata(NULL_ARGUMENT, 109));
    if (applicationNo == 0 || strlen(ecrSerialNo) != 12) BIRAK(hata(INVALID_ARGUMENT, 109));
    if (inet_pton(AF_INET, address, &a) != 1 || a.s_addr == 0 || port == 0) { bagli = 0; BIRAK(hata(CONNECTION, 101)); }
    snprintf(adres, sizeof adres, "%s", address);
    port_no = port;
    bagli = 1;
    if (ecr_durum == ST_INITIALIZATION || ecr_durum == ST_IDLE) ecr_durum = girisli ? ST_MAIN_MENU : ST_LOGIN;
    BIRAK(hata(OK, 0));
}

EXPORT void inposext_close(void) { KILITLE; bagli = 0; pthread_mutex_unlock(&kilit); }

EXPORT void inposext_close_all(void) { KILITLE; bagli = 0; pthread_mutex_unlock(&kilit); }

EXPORT int inposext_login(uint32_t timeout)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (ecr_durum != ST_LOGIN) BIRAK(hata(INVALID_ECR_STATE, 103));
    girisli = 1;
    ecr_durum = ST_MAIN_MENU;
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_logout(uint32_t timeout)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (ecr_durum != ST_MAIN_MENU) BIRAK(hata(INVALID_ECR_STATE, 103));
    girisli = 0;
    ecr_durum = ST_LOGIN;
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_set_cashier_name(uint32_t timeout, const char *name)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (!name) BIRAK(hata(NULL_ARGUMENT, 109));
    snprintf(kasiyer, sizeof kasiyer, "%s", name);
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_ecr_state(uint32_t timeout, int32_t *ecrState)
{
    (void)timeout;
    KILITLE;
    if (!ecrState) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) { *ecrState = ST_INITIALIZATION; BIRAK(hata(CONNECTION, 101)); }
    ilerle();
    *ecrState = ecr_durum;
    BIRAK(OK);
}

EXPORT int inposext_ecr_sale_state(uint32_t timeout, int32_t *ecrState, int32_t *saleState)
{
    (void)timeout;
    KILITLE;
    if (!ecrState || !saleState) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) { *ecrState = ST_INITIALIZATION; *saleState = SS_IDLE; BIRAK(hata(CONNECTION, 101)); }
    ilerle();
    *ecrState = ecr_durum;
    *saleState = satis_durum;
    BIRAK(OK);
}

EXPORT int inposext_start_sale(uint32_t timeout)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (ecr_durum == ST_LOGIN) BIRAK(hata(INVALID_ECR_STATE, 102));
    if (ecr_durum != ST_MAIN_MENU && ecr_durum != ST_IDLE) BIRAK(hata(INVALID_ECR_STATE, 103));
    satis_temizle();
    ecr_durum = ST_SALE;
    satis_durum = SS_WAITING_FOR_INPUT;
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_add_sale_item(uint32_t timeout, ecr_item *item, ecr_totals *totals)
{
    (void)timeout;
    KILITLE;
    if (!item || !totals) BIRAK(hata(NULL_ARGUMENT, 109));
    int r = satista_mi();
    if (r != OK) BIRAK(r);
    if (kart_bekleyen != 0 || nakit + kart + diger > 0) BIRAK(hata(INVALID_SALE_STATE, 103));
    if (item->section < 1 || item->section > KISIM_SAYISI) { satis_durum = SS_UNDEFINED_SECTION; BIRAK(hata(INVALID_ARGUMENT, 104)); }
    if (satir_sayisi >= EN_COK_SATIR) BIRAK(hata(INVALID_OPERATION, 109));
    int64_t brut = (int64_t)((item->unitPrice * (uint64_t)item->multiplier + 500) / 1000);
    int64_t tutar = brut - (int64_t)item->discountAmount;
    if (item->multiplier == 0 || toplam_tutar() + tutar < 0 || (item->unitPrice > 0 && tutar < 0)) {
        satis_durum = SS_INVALID_AMOUNT;
        BIRAK(hata(INVALID_ARGUMENT, 106));
    }
    if (toplam_tutar() + tutar > ortam_sayi("INPOSEXT_LIMIT", 10000000LL)) {
        satis_durum = SS_LIMIT_REACHED_WITH_LAST_ITEM;
        BIRAK(hata(INVALID_SALE_STATE, 107));
    }
    satir_t *s = &satirlar[satir_sayisi++];
    memcpy(s->ad, item->name, sizeof s->ad);
    s->ad[96] = 0;
    s->birim = item->unitPrice;
    s->milli = item->multiplier;
    s->indirim = item->discountAmount;
    s->kisim = item->section;
    s->tutar = tutar;
    satis_durum = SS_WAITING_FOR_INPUT;
    toplam_doldur(totals);
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_add_payment(int32_t paymentType, uint64_t amount)
{
    KILITLE;
    int r = satista_mi();
    if (r != OK) BIRAK(r);
    if (satir_sayisi == 0) BIRAK(hata(INVALID_OPERATION, 105));
    if (paymentType < PAY_CREDIT_CARD || paymentType > PAY_OPEN_ACCOUNT || amount == 0) BIRAK(hata(INVALID_ARGUMENT, 106));
    if (kart_bekleyen != 0) BIRAK(hata(INVALID_SALE_STATE, 103));
    BIRAK(odeme_al(paymentType, amount));
}

EXPORT int inposext_end_sale(int32_t paymentType)
{
    KILITLE;
    int r = satista_mi();
    if (r != OK) BIRAK(r);
    if (satir_sayisi == 0) BIRAK(hata(INVALID_OPERATION, 105));
    if (paymentType < PAY_CREDIT_CARD || paymentType > PAY_OPEN_ACCOUNT) BIRAK(hata(INVALID_ARGUMENT, 109));
    if (kart_bekleyen != 0) BIRAK(hata(INVALID_SALE_STATE, 103));
    uint64_t top = (uint64_t)toplam_tutar(), odenen = nakit + kart + diger;
    if (odenen >= top) { fisi_kapat(); BIRAK(hata(OK, 0)); }
    BIRAK(odeme_al(paymentType, top - odenen));
}

EXPORT int inposext_cancel_sale(uint32_t timeout)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (ecr_durum != ST_SALE && ecr_durum != ST_PAYMENT_APPLICATION_ACTIVE && ecr_durum != ST_SALE_WITH_CARD_PAYMENT_CANCELED)
        BIRAK(hata(INVALID_ECR_STATE, 103));
    satis_temizle();
    ecr_durum = ST_MAIN_MENU;
    satis_durum = SS_IDLE;
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_sale_state(uint32_t timeout, int32_t *saleState, ecr_totals *totals, ecr_receipt *receipt)
{
    (void)timeout;
    KILITLE;
    if (!saleState || !totals || !receipt) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    ilerle();
    *saleState = satis_durum;
    if (satis_durum == SS_DATA_FINALIZED && son_var) { *totals = son.toplam; *receipt = son.no; }
    else { toplam_doldur(totals); memset(receipt, 0, sizeof *receipt); }
    BIRAK(OK);
}

EXPORT int inposext_receipt_data(uint32_t timeout, ecr_receipt *receipt, ecr_totals *totals)
{
    (void)timeout;
    KILITLE;
    if (!receipt || !totals) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (!son_var) BIRAK(hata(INVALID_OPERATION, 108));
    if (receipt->receiptNo == 0) { *receipt = son.no; *totals = son.toplam; BIRAK(hata(OK, 0)); }
    int n = arsiv_sayisi < ARSIV ? arsiv_sayisi : ARSIV;
    for (int i = 0; i < n; i++)
        if (arsiv[i].no.receiptNo == receipt->receiptNo) { *receipt = arsiv[i].no; *totals = arsiv[i].toplam; BIRAK(hata(OK, 0)); }
    BIRAK(hata(INVALID_ARGUMENT, 108));
}

EXPORT int inposext_vat_data_of_sale(uint32_t timeout, ecr_vat_data *vatData)
{
    uint64_t kdv;
    (void)timeout;
    KILITLE;
    if (!vatData) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (ecr_durum == ST_SALE || !son_var) kdv_hesapla(vatData, &kdv);
    else *vatData = son.kdv;
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_section_data(uint32_t timeout, ecr_item *item)
{
    (void)timeout;
    KILITLE;
    if (!item) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    if (item->section < 1 || item->section > KISIM_SAYISI) BIRAK(hata(INVALID_ARGUMENT, 104));
    memset(item->name, 0, sizeof item->name);
    snprintf(item->name, sizeof item->name, "KISIM %u %%%u", item->section, kisim_kdv[item->section - 1]);
    item->multiplier = kisim_kdv[item->section - 1];
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_block_ecr_keys(void) { KILITLE; BIRAK(bagli ? hata(OK, 0) : hata(CONNECTION, 101)); }

EXPORT int inposext_unblock_ecr_keys(void) { KILITLE; BIRAK(bagli ? hata(OK, 0) : hata(CONNECTION, 101)); }

EXPORT int inposext_sale_limit(uint32_t timeout, uint64_t *limit)
{
    (void)timeout;
    KILITLE;
    if (!limit) BIRAK(hata(NULL_ARGUMENT, 109));
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    *limit = (uint64_t)ortam_sayi("INPOSEXT_LIMIT", 10000000LL);
    BIRAK(hata(OK, 0));
}

EXPORT int inposext_check_printer_paper(uint32_t timeout)
{
    (void)timeout;
    KILITLE;
    if (!bagli) BIRAK(hata(CONNECTION, 101));
    BIRAK(ortam_sayi("INPOSEXT_KAGIT_YOK", 0) == 1 ? hata(NO_PRINTER_PAPER, 0) : hata(OK, 0));
}

EXPORT int inposext_error_detail(void) { return detay; }
