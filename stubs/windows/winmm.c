/* Stand-in for Windows' winmm.dll (MCI) under Mono on machines without Windows: only mciSendStringW
   and only the commands src/ sends (Voice: the microphone; Services: playing a voice).
   Microphone: it hears the WAV file that SPIRIT_MIC_WAV names; without that setting there is no
   microphone and "open new type waveaudio" fails with an MCI error code, as on a PC without one.
   "save" writes what was heard to the file the program names.
   Speaker: "play" puts the opened file into the folder SPIRIT_SPEECH_OUT (no sound card here);
   without that setting playing fails and the program falls back to the system voice. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_HARDWARE 262
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_FILE_NOT_SAVED 286
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_WAVE_INPUTSUNSUITABLE 328

typedef struct { char alias[64]; char datei[4096]; int mikro; } Geraet;
static Geraet geraete[4];

/* Mono hands the command over as UTF-16; paths may hold any letter, so it becomes UTF-8. */
static void utf8(const uint16_t *w, char *aus, size_t n)
{
    size_t o = 0;
    while (*w && o + 5 < n) {
        uint32_t c = *w++;
        if (c >= 0xD800 && c < 0xDC00 && *w >= 0xDC00 && *w < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (*w++ - 0xDC00); }
        if (c < 0x80) { aus[o++] = (char)c; }
        else if (c < 0x800) { aus[o++] = (char)(0xC0 | c >> 6); aus[o++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { aus[o++] = (char)(0xE0 | c >> 12); aus[o++] = (char)(0x80 | (c >> 6 & 63)); aus[o++] = (char)(0x80 | (c & 63)); }
        else { aus[o++] = (char)(0xF0 | c >> 18); aus[o++] = (char)(0x80 | (c >> 12 & 63)); aus[o++] = (char)(0x80 | (c >> 6 & 63)); aus[o++] = (char)(0x80 | (c & 63)); }
    }
    aus[o] = 0;
}

/* Splits the command into words; a word in quotes may hold spaces. */
static int woerter(char *s, char **w, int max)
{
    int n = 0;
    while (*s && n < max) {
        while (*s == ' ') { s++; }
        if (!*s) { break; }
        if (*s == '"') { w[n++] = ++s; while (*s && *s != '"') { s++; } }
        else { w[n++] = s; while (*s && *s != ' ') { s++; } }
        if (*s) { *s++ = 0; }
    }
    return n;
}

static Geraet *finde(const char *alias)
{
    for (int i = 0; i < 4; i++) { if (geraete[i].alias[0] && strcasecmp(geraete[i].alias, alias) == 0) { return &geraete[i]; } }
    return NULL;
}

static int kopiere(const char *von, const char *nach)
{
    FILE *a = fopen(von, "rb"), *b = a ? fopen(nach, "wb") : NULL;
    char puffer[65536]; size_t n; int ok = b != NULL;
    while (ok && (n = fread(puffer, 1, sizeof puffer, a)) > 0) { ok = fwrite(puffer, 1, n, b) == n; }
    if (a) { fclose(a); }
    if (b) { fclose(b); }
    return ok;
}

static int oeffne(char **w, int n)
{
    const char *art = "", *alias = "";
    for (int i = 2; i + 1 < n; i++) {
        if (strcasecmp(w[i], "type") == 0) { art = w[i + 1]; }
        if (strcasecmp(w[i], "alias") == 0) { alias = w[i + 1]; }
    }
    if (!*alias || strlen(alias) >= sizeof geraete[0].alias) { return MCIERR_INVALID_DEVICE_NAME; }
    if (finde(alias)) { return MCIERR_DUPLICATE_ALIAS; }
    Geraet *g = NULL;
    for (int i = 0; i < 4 && !g; i++) { if (!geraete[i].alias[0]) { g = &geraete[i]; } }
    if (!g) { return MCIERR_HARDWARE; }
    const char *quelle = w[1];
    int mikro = strcasecmp(w[1], "new") == 0 && strcasecmp(art, "waveaudio") == 0;
    if (mikro) { quelle = getenv("SPIRIT_MIC_WAV"); if (!quelle || access(quelle, R_OK) != 0) { return MCIERR_WAVE_INPUTSUNSUITABLE; } }
    else if (access(quelle, R_OK) != 0) { return MCIERR_FILE_NOT_FOUND; }
    snprintf(g->alias, sizeof g->alias, "%s", alias);
    snprintf(g->datei, sizeof g->datei, "%s", quelle);
    g->mikro = mikro;
    return 0;
}

static int spiele(Geraet *g)
{
    const char *ordner = getenv("SPIRIT_SPEECH_OUT");
    if (!ordner || !*ordner || g->mikro) { return MCIERR_HARDWARE; }
    const char *name = strrchr(g->datei, '/');
    char ziel[8192];
    mkdir(ordner, 0777);
    snprintf(ziel, sizeof ziel, "%s/%s", ordner, name ? name + 1 : g->datei);
    return kopiere(g->datei, ziel) ? 0 : MCIERR_HARDWARE;
}

int mciSendStringW(const uint16_t *befehl, uint16_t *antwort, unsigned int laenge, void *fenster)
{
    char text[8192], *w[16];
    (void)antwort; (void)laenge; (void)fenster;
    if (!befehl) { return MCIERR_UNRECOGNIZED_COMMAND; }
    utf8(befehl, text, sizeof text);
    int n = woerter(text, w, 16);
    if (n < 2) { return MCIERR_UNRECOGNIZED_COMMAND; }
    if (strcasecmp(w[0], "open") == 0) { return oeffne(w, n); }
    Geraet *g = finde(w[1]);
    if (!g) { return MCIERR_INVALID_DEVICE_NAME; }
    if (strcasecmp(w[0], "close") == 0) { g->alias[0] = 0; return 0; }
    if (strcasecmp(w[0], "set") == 0 || strcasecmp(w[0], "stop") == 0) { return 0; }
    if (strcasecmp(w[0], "record") == 0) { return g->mikro ? 0 : MCIERR_UNRECOGNIZED_COMMAND; }
    if (strcasecmp(w[0], "save") == 0) { return n > 2 && g->mikro && kopiere(g->datei, w[2]) ? 0 : MCIERR_FILE_NOT_SAVED; }
    if (strcasecmp(w[0], "play") == 0) { return spiele(g); }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
