/*
 * Stand-in for libdatachannel (the C API that Ice/RtcNative.cs imports), for the Linux build.
 * Not WebRTC: one peer connection carries one data channel over a plain TCP connection on this
 * machine. The offering side gathers an active candidate, the answering side listens and gathers
 * a passive one ("candidate:1 1 TCP <prio> 127.0.0.1 <port> typ host tcptype passive"); the
 * offerer connects to the passive candidates it is given, and both sides prove the ICE ufrags of
 * the exchanged descriptions before the connection counts. Frames on the wire:
 * [u32 LE length][u8 type][payload], type HELLO (ufrags), OPEN (channel label), DATA, CLOSE.
 * Callbacks come from the stand-in's own threads, never with its lock held, as in the real one.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define RTC_ERR_SUCCESS 0
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2
#define RTC_ERR_NOT_AVAIL -3
#define RTC_ERR_TOO_SMALL -4

enum { ST_NEW, ST_CONNECTING, ST_CONNECTED, ST_DISCONNECTED, ST_FAILED, ST_CLOSED };
enum { F_HELLO = 1, F_OPEN = 2, F_DATA = 3, F_CLOSE = 4 };
#define MAX_ENTRIES 1024
#define MAX_CANDS 16
#define MAX_MESSAGE (256 * 1024)

typedef void (*desc_cb)(int, const char *, const char *, void *);
typedef void (*state_cb)(int, int, void *);
typedef void (*dc_cb)(int, int, void *);
typedef void (*id_cb)(int, void *);
typedef void (*err_cb)(int, const char *, void *);
typedef void (*log_cb)(int, const char *);

typedef struct msg { struct msg *next; int type, size; unsigned char data[]; } msg;

typedef struct {
    int used, is_pc;
    /* peer connection */
    int offerer, closing, state, sock, lsock, lport, chan, negotiating;
    char lufrag[17], rufrag[64];
    char cands[MAX_CANDS][64]; int ncands, tried;
    pthread_t worker, writer; int has_worker, has_writer;
    char local_ep[64], remote_ep[64];
    msg *ohead, *otail;
    desc_cb on_desc, on_cand; state_cb on_state; dc_cb on_dc;
    /* data channel */
    int pc, open, closed, low_threshold;
    char label[64];
    long avail, buffered;
    msg *ihead, *itail;
    id_cb on_open, on_closed, on_avail, on_low; err_cb on_error;
} entry;

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cv = PTHREAD_COND_INITIALIZER;
static entry g_e[MAX_ENTRIES];
static log_cb g_log; static int g_level;

static void logf_(int level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void logf_(int level, const char *fmt, ...) {
    if (!g_log || level > g_level) return;
    char buf[256]; va_list ap; va_start(ap, fmt); vsnprintf(buf, sizeof buf, fmt, ap); va_end(ap);
    g_log(level, buf);
}

static entry *get(int id, int is_pc) {
    return id >= 0 && id < MAX_ENTRIES && g_e[id].used && g_e[id].is_pc == is_pc ? &g_e[id] : NULL;
}

/* Ids go round the table, so a deleted id is not handed out again soon. */
static int alloc_entry(int is_pc) {
    static int next;
    for (int k = 0; k < MAX_ENTRIES; k++) {
        int i = 1 + (next++ % (MAX_ENTRIES - 1));
        if (!g_e[i].used) {
            memset(&g_e[i], 0, sizeof g_e[i]);
            g_e[i].used = 1; g_e[i].is_pc = is_pc; g_e[i].sock = g_e[i].lsock = -1;
            return i;
        }
    }
    return RTC_ERR_FAILURE;
}

static void free_list(msg *m) { while (m) { msg *n = m->next; free(m); m = n; } }

static msg *new_msg(int type, const void *data, int size) {
    msg *m = malloc(sizeof(msg) + (size_t)size);
    if (!m) return NULL;
    m->next = NULL; m->type = type; m->size = size;
    if (size && data) memcpy(m->data, data, (size_t)size);
    return m;
}

/* ---- wire ---------------------------------------------------------------------------------- */

static int write_all(int s, const void *p, size_t n) {
    const char *c = p;
    while (n) { ssize_t w = send(s, c, n, MSG_NOSIGNAL); if (w <= 0) { if (w < 0 && errno == EINTR) continue; return -1; } c += w; n -= (size_t)w; }
    return 0;
}

static int read_all(int s, void *p, size_t n) {
    char *c = p;
    while (n) { ssize_t r = recv(s, c, n, 0); if (r <= 0) { if (r < 0 && errno == EINTR) continue; return -1; } c += r; n -= (size_t)r; }
    return 0;
}

static int write_frame(int s, int type, const void *data, int size) {
    unsigned char h[5]; uint32_t len = (uint32_t)size + 1;
    h[0] = len & 0xff; h[1] = (len >> 8) & 0xff; h[2] = (len >> 16) & 0xff; h[3] = len >> 24; h[4] = (unsigned char)type;
    return write_all(s, h, 5) || (size && write_all(s, data, (size_t)size)) ? -1 : 0;
}

/* Reads one frame into a new msg; NULL on end of stream or a frame past MAX_MESSAGE. */
static msg *read_frame(int s) {
    unsigned char h[5];
    if (read_all(s, h, 5)) return NULL;
    uint32_t len = h[0] | h[1] << 8 | h[2] << 16 | (uint32_t)h[3] << 24;
    if (len < 1 || len > MAX_MESSAGE + 1) return NULL;
    msg *m = new_msg(h[4], NULL, (int)len - 1);
    if (m && m->size && read_all(s, m->data, (size_t)m->size)) { free(m); return NULL; }
    return m;
}

static int wait_readable(int s, int ms) { struct pollfd p = { s, POLLIN, 0 }; return poll(&p, 1, ms); }

/* ---- callbacks without the lock ------------------------------------------------------------ */

static void fire_state(int pc, int st) {
    pthread_mutex_lock(&g_mu);
    entry *e = get(pc, 1); state_cb cb = NULL;
    if (e && e->state != st) { e->state = st; cb = e->on_state; }
    pthread_mutex_unlock(&g_mu);
    if (cb) cb(pc, st, NULL);
}

static void fire_id(int dc, size_t field) {
    pthread_mutex_lock(&g_mu);
    entry *e = get(dc, 0); id_cb cb = e ? *(id_cb *)((char *)e + field) : NULL;
    pthread_mutex_unlock(&g_mu);
    if (cb) cb(dc, NULL);
}

static void channel_closed(int dc) {
    pthread_mutex_lock(&g_mu);
    entry *e = get(dc, 0); int fire = e && !e->closed;
    if (fire) { e->closed = 1; e->open = 0; }
    pthread_cond_broadcast(&g_cv);
    pthread_mutex_unlock(&g_mu);
    if (fire) fire_id(dc, offsetof(entry, on_closed));
}

/* ---- threads ------------------------------------------------------------------------------- */

static void *writer_main(void *arg) {
    int pc = (int)(intptr_t)arg;
    for (;;) {
        pthread_mutex_lock(&g_mu);
        entry *p = get(pc, 1);
        while (p && !p->closing && !p->ohead) { pthread_cond_wait(&g_cv, &g_mu); p = get(pc, 1); }
        if (!p || p->closing) { pthread_mutex_unlock(&g_mu); return NULL; }
        msg *m = p->ohead; p->ohead = m->next; if (!p->ohead) p->otail = NULL;
        int s = p->sock, dc = p->chan;
        pthread_mutex_unlock(&g_mu);
        int bad = write_frame(s, m->type, m->data, m->size);
        pthread_mutex_lock(&g_mu);
        entry *c = get(dc, 0); int low = 0;
        if (c && m->type == F_DATA) {
            long before = c->buffered; c->buffered -= m->size;
            low = before > c->low_threshold && c->buffered <= c->low_threshold;
        }
        pthread_mutex_unlock(&g_mu);
        free(m);
        if (bad) { shutdown(s, SHUT_RDWR); return NULL; }
        if (low) fire_id(dc, offsetof(entry, on_low));
    }
}

static void emit_local(int pc) {
    char sdp[512], cand[128];
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1);
    if (!p) { pthread_mutex_unlock(&g_mu); return; }
    snprintf(sdp, sizeof sdp,
        "v=0\r\no=- %u 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0\r\n"
        "m=application 9 TCP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\n"
        "a=ice-ufrag:%s\r\na=ice-pwd:%s%s\r\na=setup:%s\r\n",
        (unsigned)rand(), p->lufrag, p->lufrag, p->lufrag, p->offerer ? "actpass" : "active");
    if (p->offerer) snprintf(cand, sizeof cand, "a=candidate:1 1 TCP 2128609279 127.0.0.1 9 typ host tcptype active");
    else snprintf(cand, sizeof cand, "a=candidate:1 1 TCP 2128609535 127.0.0.1 %d typ host tcptype passive", p->lport);
    desc_cb d = p->on_desc, c = p->on_cand; int offerer = p->offerer;
    pthread_mutex_unlock(&g_mu);
    if (d) d(pc, sdp, offerer ? "offer" : "answer", NULL);
    if (c) c(pc, cand, "0", NULL);
}

/* Offerer: connects to each passive candidate in turn until one proves the ufrags. */
static int connect_side(int pc) {
    for (;;) {
        char ep[64], hello[160];
        pthread_mutex_lock(&g_mu);
        entry *p = get(pc, 1);
        while (p && !p->closing && p->tried >= p->ncands) {
            struct timespec t; clock_gettime(CLOCK_REALTIME, &t); t.tv_nsec += 100000000;
            if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
            pthread_cond_timedwait(&g_cv, &g_mu, &t); p = get(pc, 1);
        }
        if (!p || p->closing) { pthread_mutex_unlock(&g_mu); return -1; }
        strcpy(ep, p->cands[p->tried++]);
        snprintf(hello, sizeof hello, "%s %s", p->rufrag, p->lufrag);
        pthread_mutex_unlock(&g_mu);
        fire_state(pc, ST_CONNECTING);
        char *colon = strrchr(ep, ':'); *colon = 0;
        struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons((uint16_t)atoi(colon + 1)) };
        if (inet_pton(AF_INET, ep, &a.sin_addr) != 1) continue;
        int s = socket(AF_INET, SOCK_STREAM, 0);
        msg *reply = NULL;
        if (s >= 0 && connect(s, (struct sockaddr *)&a, sizeof a) == 0
            && write_frame(s, F_HELLO, hello, (int)strlen(hello)) == 0
            && wait_readable(s, 3000) > 0 && (reply = read_frame(s)) && reply->type == F_HELLO) {
            pthread_mutex_lock(&g_mu);
            entry *q = get(pc, 1);
            int ok = q && reply->size == (int)strlen(q->lufrag) && !memcmp(reply->data, q->lufrag, (size_t)reply->size);
            pthread_mutex_unlock(&g_mu);
            free(reply);
            if (ok) return s;
        } else free(reply);
        logf_(3, "datachannel: aday %s:%s yanıt vermedi", ep, colon + 1);
        if (s >= 0) close(s);
    }
}

/* Answerer: accepts until a connection presents this side's ufrag. */
static int accept_side(int pc) {
    for (;;) {
        pthread_mutex_lock(&g_mu);
        entry *p = get(pc, 1); int ls = p && !p->closing ? p->lsock : -1;
        pthread_mutex_unlock(&g_mu);
        if (ls < 0) return -1;
        if (wait_readable(ls, 100) <= 0) continue;
        int s = accept(ls, NULL, NULL);
        if (s < 0) continue;
        msg *h = wait_readable(s, 3000) > 0 ? read_frame(s) : NULL;
        char want[160] = "";
        pthread_mutex_lock(&g_mu);
        if ((p = get(pc, 1))) snprintf(want, sizeof want, "%s %s", p->lufrag, p->rufrag);
        pthread_mutex_unlock(&g_mu);
        if (h && h->type == F_HELLO && h->size == (int)strlen(want) && !memcmp(h->data, want, (size_t)h->size)) {
            char *theirs = strchr(want, ' ') + 1;
            free(h);
            if (write_frame(s, F_HELLO, theirs, (int)strlen(theirs)) == 0) return s;
        } else {
            free(h);
            logf_(3, "datachannel: tanınmayan bağlantı reddedildi");
        }
        close(s);
    }
}

static void *worker_main(void *arg) {
    int pc = (int)(intptr_t)arg;
    emit_local(pc);
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1); int offerer = p ? p->offerer : 0;
    pthread_mutex_unlock(&g_mu);
    if (!p) return NULL;
    if (!offerer) fire_state(pc, ST_CONNECTING);
    int s = offerer ? connect_side(pc) : accept_side(pc);
    if (s < 0) return NULL;
    int one = 1; setsockopt(s, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    struct sockaddr_in l, r; socklen_t ll = sizeof l, rl = sizeof r;
    getsockname(s, (struct sockaddr *)&l, &ll); getpeername(s, (struct sockaddr *)&r, &rl);
    int dc;
    pthread_mutex_lock(&g_mu);
    p = get(pc, 1);
    if (!p || p->closing) { pthread_mutex_unlock(&g_mu); close(s); return NULL; }
    p->sock = s;
    char ip[32];
    snprintf(p->local_ep, sizeof p->local_ep, "%s:%d", inet_ntop(AF_INET, &l.sin_addr, ip, sizeof ip), ntohs(l.sin_port));
    snprintf(p->remote_ep, sizeof p->remote_ep, "%s:%d", inet_ntop(AF_INET, &r.sin_addr, ip, sizeof ip), ntohs(r.sin_port));
    p->has_writer = pthread_create(&p->writer, NULL, writer_main, (void *)(intptr_t)pc) == 0;
    dc = p->chan;
    entry *c = get(dc, 0);
    if (offerer && c) {
        msg *m = new_msg(F_OPEN, c->label, (int)strlen(c->label));
        if (m) { if (p->otail) p->otail->next = m; else p->ohead = m; p->otail = m; }
        c->open = 1;
        pthread_cond_broadcast(&g_cv);
    }
    pthread_mutex_unlock(&g_mu);
    fire_state(pc, ST_CONNECTED);
    if (offerer && dc > 0) fire_id(dc, offsetof(entry, on_open));

    for (msg *m; (m = read_frame(s));) {
        if (m->type == F_OPEN) {
            pthread_mutex_lock(&g_mu);
            int id = (p = get(pc, 1)) && !p->chan ? alloc_entry(0) : -1;
            dc_cb cb = NULL;
            if (id > 0) {
                entry *n = &g_e[id];
                n->pc = pc; n->open = 1;
                snprintf(n->label, sizeof n->label, "%.*s", m->size, (char *)m->data);
                p->chan = dc = id; cb = p->on_dc;
            }
            pthread_mutex_unlock(&g_mu);
            if (cb) cb(pc, id, NULL);
            free(m);
        } else if (m->type == F_DATA) {
            pthread_mutex_lock(&g_mu);
            entry *e = get(dc, 0);
            if (e && e->pc == pc && e->open) { if (e->itail) e->itail->next = m; else e->ihead = m; e->itail = m; e->avail += m->size; m = NULL; }
            pthread_mutex_unlock(&g_mu);
            free(m);
            fire_id(dc, offsetof(entry, on_avail));
        } else {
            free(m);
            if (dc > 0) channel_closed(dc);
        }
    }
    if (dc > 0) channel_closed(dc);
    pthread_mutex_lock(&g_mu);
    p = get(pc, 1); int closing = !p || p->closing;
    pthread_mutex_unlock(&g_mu);
    if (!closing) fire_state(pc, ST_DISCONNECTED);
    return NULL;
}

static void start_worker(entry *p, int pc) {
    if (p->negotiating) return;
    p->negotiating = 1;
    p->has_worker = pthread_create(&p->worker, NULL, worker_main, (void *)(intptr_t)pc) == 0;
}

/* ---- API ----------------------------------------------------------------------------------- */

void rtcInitLogger(int level, log_cb cb) { g_level = level; g_log = cb; }
void rtcPreload(void) {}

int rtcCreatePeerConnection(const void *config) {
    (void)config;
    pthread_mutex_lock(&g_mu);
    int pc = alloc_entry(1);
    if (pc > 0) {
        entry *p = &g_e[pc];
        static const char hex[] = "0123456789abcdef";
        unsigned char r[16] = {0};
        if (getrandom(r, sizeof r, 0) != sizeof r) for (int i = 0; i < 16; i++) r[i] = (unsigned char)rand();
        for (int i = 0; i < 16; i++) p->lufrag[i] = hex[r[i] & 15];
        p->lufrag[16] = 0;
    }
    pthread_mutex_unlock(&g_mu);
    return pc;
}

static void stop_pc(entry *p) {
    p->closing = 1;
    if (p->sock >= 0) shutdown(p->sock, SHUT_RDWR);
    pthread_cond_broadcast(&g_cv);
}

int rtcClosePeerConnection(int pc) {
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1);
    if (p) stop_pc(p);
    pthread_mutex_unlock(&g_mu);
    if (!p) return RTC_ERR_INVALID;
    fire_state(pc, ST_CLOSED);
    return RTC_ERR_SUCCESS;
}

int rtcDeletePeerConnection(int pc) {
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1);
    if (!p) { pthread_mutex_unlock(&g_mu); return RTC_ERR_INVALID; }
    stop_pc(p);
    p->on_desc = p->on_cand = NULL; p->on_state = NULL; p->on_dc = NULL;
    pthread_t w = p->worker, wr = p->writer; int hw = p->has_worker, hwr = p->has_writer;
    p->has_worker = p->has_writer = 0;
    pthread_mutex_unlock(&g_mu);
    if (hw) { if (pthread_equal(w, pthread_self())) pthread_detach(w); else pthread_join(w, NULL); }
    if (hwr) { if (pthread_equal(wr, pthread_self())) pthread_detach(wr); else pthread_join(wr, NULL); }
    pthread_mutex_lock(&g_mu);
    if (p->sock >= 0) close(p->sock);
    if (p->lsock >= 0) close(p->lsock);
    free_list(p->ohead);
    entry *c = get(p->chan, 0);
    if (c && c->pc == pc) { free_list(c->ihead); c->used = 0; }
    p->used = 0;
    pthread_mutex_unlock(&g_mu);
    return RTC_ERR_SUCCESS;
}

#define SETTER(name, type, field, is_pc)                                       \
    int name(int id, type cb) {                                                \
        pthread_mutex_lock(&g_mu);                                             \
        entry *e = get(id, is_pc);                                             \
        if (e) e->field = cb;                                                  \
        pthread_mutex_unlock(&g_mu);                                           \
        return e ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;                          \
    }
SETTER(rtcSetLocalDescriptionCallback, desc_cb, on_desc, 1)
SETTER(rtcSetLocalCandidateCallback, desc_cb, on_cand, 1)
SETTER(rtcSetStateChangeCallback, state_cb, on_state, 1)
SETTER(rtcSetDataChannelCallback, dc_cb, on_dc, 1)
SETTER(rtcSetOpenCallback, id_cb, on_open, 0)
SETTER(rtcSetClosedCallback, id_cb, on_closed, 0)
SETTER(rtcSetErrorCallback, err_cb, on_error, 0)
SETTER(rtcSetAvailableCallback, id_cb, on_avail, 0)
SETTER(rtcSetBufferedAmountLowCallback, id_cb, on_low, 0)
SETTER(rtcSetBufferedAmountLowThreshold, int, low_threshold, 0)

/* The offerer's one channel; creating it starts negotiation, as libdatachannel's auto-negotiation does. */
int rtcCreateDataChannel(int pc, const char *label) {
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1);
    int id = p && !p->chan && !p->negotiating ? alloc_entry(0) : RTC_ERR_INVALID;
    if (id > 0) {
        entry *c = &g_e[id];
        c->pc = pc;
        snprintf(c->label, sizeof c->label, "%s", label ? label : "");
        p->chan = id; p->offerer = 1;
        start_worker(p, pc);
    }
    pthread_mutex_unlock(&g_mu);
    return id;
}

int rtcSetRemoteDescription(int pc, const char *sdp, const char *type) {
    const char *u = sdp ? strstr(sdp, "a=ice-ufrag:") : NULL;
    if (!u || !type) return RTC_ERR_INVALID;
    u += strlen("a=ice-ufrag:");
    size_t n = strcspn(u, "\r\n");
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1); int rc = RTC_ERR_INVALID;
    if (p && n > 0 && n < sizeof p->rufrag && !strcmp(type, p->offerer ? "answer" : "offer")) {
        memcpy(p->rufrag, u, n); p->rufrag[n] = 0;
        if (!p->offerer) {
            /* The answerer listens for the offerer's connection before it answers. */
            struct sockaddr_in a = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
            socklen_t al = sizeof a;
            int s = socket(AF_INET, SOCK_STREAM, 0);
            if (s >= 0 && bind(s, (struct sockaddr *)&a, sizeof a) == 0 && listen(s, 4) == 0
                && getsockname(s, (struct sockaddr *)&a, &al) == 0) {
                p->lsock = s; p->lport = ntohs(a.sin_port);
                start_worker(p, pc);
                rc = RTC_ERR_SUCCESS;
            } else if (s >= 0) close(s);
        } else rc = RTC_ERR_SUCCESS;
    }
    pthread_mutex_unlock(&g_mu);
    return rc;
}

int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid) {
    (void)mid;
    if (!cand) return RTC_ERR_INVALID;
    if (!strncmp(cand, "a=", 2)) cand += 2;
    char transport[8], addr[48], typ[8], kind[8], tcptype[16] = "";
    int port;
    if (sscanf(cand, "candidate:%*s %*d %7s %*u %47s %d %7s %7s tcptype %15s", transport, addr, &port, typ, kind, tcptype) < 5
        || strcmp(typ, "typ") || port < 0 || port > 65535)
        return RTC_ERR_INVALID;
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1);
    if (p && !strcasecmp(transport, "TCP") && !strcmp(tcptype, "passive") && p->ncands < MAX_CANDS)
        snprintf(p->cands[p->ncands++], sizeof p->cands[0], "%s:%d", addr, port);
    pthread_cond_broadcast(&g_cv);
    pthread_mutex_unlock(&g_mu);
    return p ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

int rtcGetSelectedCandidatePair(int pc, char *local, int localSize, char *remote, int remoteSize) {
    pthread_mutex_lock(&g_mu);
    entry *p = get(pc, 1); int rc = RTC_ERR_NOT_AVAIL;
    if (p && p->local_ep[0]) {
        if (local) snprintf(local, (size_t)localSize, "%s", p->local_ep);
        if (remote) snprintf(remote, (size_t)remoteSize, "%s", p->remote_ep);
        rc = (int)strlen(p->local_ep) + 1;
    }
    pthread_mutex_unlock(&g_mu);
    return rc;
}

bool rtcIsOpen(int id) {
    pthread_mutex_lock(&g_mu);
    entry *e = get(id, 0); bool open = e && e->open;
    pthread_mutex_unlock(&g_mu);
    return open;
}

int rtcSendMessage(int id, const char *data, int size) {
    if (size < 0) size = data ? (int)strlen(data) : 0;
    if (size > MAX_MESSAGE) return RTC_ERR_INVALID;
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0), *p = c ? get(c->pc, 1) : NULL; int rc = RTC_ERR_FAILURE;
    msg *m = c && c->open && p && !p->closing ? new_msg(F_DATA, data, size) : NULL;
    if (m) {
        if (p->otail) p->otail->next = m; else p->ohead = m;
        p->otail = m; c->buffered += size; rc = RTC_ERR_SUCCESS;
        pthread_cond_broadcast(&g_cv);
    }
    pthread_mutex_unlock(&g_mu);
    return rc;
}

int rtcReceiveMessage(int id, char *buffer, int *size) {
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0); int rc;
    if (!c || !size) rc = RTC_ERR_INVALID;
    else if (!c->ihead) rc = RTC_ERR_NOT_AVAIL;
    else if (!buffer || *size < c->ihead->size) { *size = c->ihead->size; rc = RTC_ERR_TOO_SMALL; }
    else {
        msg *m = c->ihead; c->ihead = m->next; if (!c->ihead) c->itail = NULL;
        memcpy(buffer, m->data, (size_t)m->size); *size = m->size; c->avail -= m->size;
        free(m); rc = RTC_ERR_SUCCESS;
    }
    pthread_mutex_unlock(&g_mu);
    return rc;
}

int rtcGetAvailableAmount(int id) {
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0); int n = c ? (int)c->avail : RTC_ERR_INVALID;
    pthread_mutex_unlock(&g_mu);
    return n;
}

int rtcGetBufferedAmount(int id) {
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0); int n = c ? (int)c->buffered : RTC_ERR_INVALID;
    pthread_mutex_unlock(&g_mu);
    return n;
}

int rtcClose(int id) {
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0), *p = c ? get(c->pc, 1) : NULL;
    if (c && c->open && p && !p->closing) {
        msg *m = new_msg(F_CLOSE, NULL, 0);
        if (m) { if (p->otail) p->otail->next = m; else p->ohead = m; p->otail = m; pthread_cond_broadcast(&g_cv); }
    }
    pthread_mutex_unlock(&g_mu);
    if (!c) return RTC_ERR_INVALID;
    channel_closed(id);
    return RTC_ERR_SUCCESS;
}

int rtcDelete(int id) {
    pthread_mutex_lock(&g_mu);
    entry *c = get(id, 0), *p = c ? get(c->pc, 1) : NULL;
    if (p && p->chan == id) p->chan = 0;
    if (c) { free_list(c->ihead); c->ihead = c->itail = NULL; c->used = 0; }
    pthread_mutex_unlock(&g_mu);
    return c ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}
