/*
 * Stand-in for the Windows spooler (winspool.drv), for running the agent under Mono on Linux.
 * Built as libwinspool.drv.so, it exports only the functions RawPrinter declares. Each RAW
 * document becomes a new file named after the printer in the folder RALTENIX_SPOOL
 * (default /tmp/raltenix-spool); AbortPrinter removes it. No printer status is reported.
 * Names arrive as UTF-16, as Mono marshals CharSet.Unicode strings.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    char nome[512];
    char arquivo[1024];
    FILE *saida;
} Impressora;

typedef struct { uint16_t *nome, *arquivo, *tipo; } DocInfo;

static unsigned documentos;

/* UTF-16 to UTF-8, with '/' and control characters made safe for a file name. */
static void utf8(const uint16_t *texto, char *destino, size_t tamanho) {
    size_t n = 0;
    for (; texto && *texto && n + 4 < tamanho; texto++) {
        uint32_t c = *texto;
        if (c >= 0xD800 && c < 0xDC00 && texto[1] >= 0xDC00 && texto[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++texto - 0xDC00);
        if (c == '/' || c < 0x20) c = '_';
        if (c < 0x80) destino[n++] = (char)c;
        else if (c < 0x800) { destino[n++] = 0xC0 | c >> 6; destino[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { destino[n++] = 0xE0 | c >> 12; destino[n++] = 0x80 | (c >> 6 & 0x3F); destino[n++] = 0x80 | (c & 0x3F); }
        else { destino[n++] = 0xF0 | c >> 18; destino[n++] = 0x80 | (c >> 12 & 0x3F); destino[n++] = 0x80 | (c >> 6 & 0x3F); destino[n++] = 0x80 | (c & 0x3F); }
    }
    destino[n] = 0;
}

int OpenPrinter(const uint16_t *nome, Impressora **handle, void *padroes) {
    (void)padroes;
    Impressora *p = calloc(1, sizeof *p);
    if (!p) { errno = ENOMEM; return 0; }
    utf8(nome, p->nome, sizeof p->nome);
    *handle = p;
    return 1;
}

uint32_t StartDocPrinter(Impressora *p, uint32_t nivel, DocInfo *info) {
    (void)nivel; (void)info;
    const char *pasta = getenv("RALTENIX_SPOOL");
    if (!pasta || !*pasta) pasta = "/tmp/raltenix-spool";
    mkdir(pasta, 0755);
    snprintf(p->arquivo, sizeof p->arquivo, "%s/%s-%ld-%d-%u.prn", pasta, p->nome, (long)time(NULL), (int)getpid(), ++documentos);
    p->saida = fopen(p->arquivo, "wb");
    return p->saida ? documentos : 0;
}

int StartPagePrinter(Impressora *p) { return p->saida != NULL; }

int WritePrinter(Impressora *p, const void *dados, int quantos, int *escritos) {
    *escritos = p->saida ? (int)fwrite(dados, 1, (size_t)quantos, p->saida) : 0;
    return p->saida && *escritos == quantos;
}

int EndPagePrinter(Impressora *p) { return p->saida != NULL; }

int EndDocPrinter(Impressora *p) {
    if (!p->saida) { errno = EBADF; return 0; }
    int ok = fclose(p->saida) == 0;
    p->saida = NULL;
    return ok;
}

int AbortPrinter(Impressora *p) {
    if (p->saida) { fclose(p->saida); p->saida = NULL; }
    return p->arquivo[0] && unlink(p->arquivo) == 0;
}

int ClosePrinter(Impressora *p) {
    if (p->saida) fclose(p->saida);
    free(p);
    return 1;
}

int GetPrinter(Impressora *p, uint32_t nivel, void *buffer, uint32_t tamanho, uint32_t *necessario) {
    (void)p; (void)nivel; (void)buffer; (void)tamanho;
    *necessario = 0;
    errno = ENOSYS;
    return 0;
}
