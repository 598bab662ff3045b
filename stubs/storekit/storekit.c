/* Stand-in for libEvrizaStoreKit, the native StoreKit 2 bridge that abonnement.cs (StoreAbonnement) calls.
 * This machine has no App Store: the stand-in knows one product, com.evriza.drop.year, answers that there
 * is no active subscription, offers the product with a name, price and period, lets every purchase end
 * unpaid and every restore find nothing. Only a test's own call to fbsk_toets_zet_actief can make it
 * answer "subscribed".
 * Built to libEvrizaStoreKit.so beside the program by EvrizaDrop.csproj where cc is present.
 * Every answer is a JSON string that goes back to fbsk_vrij.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define PRODUCT "com.evriza.drop.year"

static int actief;          /* set only by fbsk_toets_zet_actief */
static void (*luisteraar)(void);

static char *kopie(const char *s) {
    char *p = malloc(strlen(s) + 1);
    if (p) strcpy(p, s);
    return p;
}

static int onbekend(const char *product) { return !product || strcmp(product, PRODUCT) != 0; }

/* {"actief":false}, or with an active subscription its end date a year from now. */
static char *stand(void) {
    if (!actief) return kopie("{\"actief\":false}");
    char tot[32], uit[96];
    time_t over = time(NULL) + 365L * 24 * 3600;
    strftime(tot, sizeof tot, "%Y-%m-%dT%H:%M:%SZ", gmtime(&over));
    snprintf(uit, sizeof uit, "{\"actief\":true,\"tot\":\"%s\",\"proef\":false}", tot);
    return kopie(uit);
}

char *fbsk_stand(const char *product) {
    if (onbekend(product)) return kopie("{\"fout\":\"unknown product\"}");
    return stand();
}

char *fbsk_product(const char *product) {
    if (onbekend(product)) return kopie("{\"fout\":\"unknown product\"}");
    return kopie("{\"naam\":\"Evriza Drag & Drop Pro (yearly)\",\"prijs\":\"\xE2\x82\xAC 29,99\","
                 "\"periode\":{\"eenheid\":\"jaar\",\"aantal\":1},"
                 "\"intro\":{\"recht\":true,\"betaalwijze\":\"gratis\",\"periode\":{\"eenheid\":\"week\",\"aantal\":1}}}");
}

/* There is no App Store to pay in here: the purchase ends unpaid. */
char *fbsk_koop(const char *product) {
    if (onbekend(product)) return kopie("{\"uitkomst\":\"fout\",\"fout\":\"unknown product\"}");
    return kopie("{\"uitkomst\":\"fout\",\"fout\":\"No App Store on this computer: nothing was paid.\"}");
}

char *fbsk_herstel(const char *product) {
    if (onbekend(product)) return kopie("{\"fout\":\"unknown product\"}");
    return stand();
}

void fbsk_luister(void (*terug)(void)) { luisteraar = terug; }

void fbsk_vrij(void *p) { free(p); }

/* Test-only: a test sets the subscription state itself; a listener hears of the change. */
void fbsk_toets_zet_actief(int ja) {
    actief = ja != 0;
    if (luisteraar) luisteraar();
}
