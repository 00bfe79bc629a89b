/*
 * Stand-in for LANLAVAN.DLL, the native field-bus library, which can't be had here; nor can the
 * drives behind it. This small replacement simulates the hardware: one bus plugin "SIM" with two
 * buses, "SIM1" and "SIM2", and one simulated drive for each node address. The calls really change
 * that state; no answer is canned. What it must do is in ../shared/standin.md; the layouts follow
 * src/LanlaVan/API.cs. Built by gcc into libLANLAVAN.DLL.so (see src/LanlaVan.csproj).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define API __attribute__((visibility("default")))

typedef uint32_t u32;
typedef uint16_t wch; /* UTF-16 code unit, as the managed side marshals strings */

/* ---------------------------------------------------------------- result codes (Result.cs) */
#define OK 0u
#define PENDING 0x20000001u
#define E_BADPARAM 0xE0000001u
#define E_OVERFLOW 0xE0000004u
#define E_OSAPI 0xE0000005u
#define E_ALREADYOPEN 0xE0001001u
#define E_CLOSED 0xE0001002u
#define E_NOMOREITEMS 0xE0001004u
#define E_INVALIDSTATE 0xE0001006u
#define E_NOTFOUND 0xE0001007u
#define L_INVALIDPARAMNUMBER 0xE0022001u
#define L_CANNOTBECHANGED 0xE0022002u
#define L_OUTOFBOUNDS 0xE0022003u
#define L_INDEXCORRUPTED 0xE0022004u
#define L_NOTANARRAY 0xE0022005u
#define L_WRONGDATATYPE 0xE0022006u
#define L_NOTAVAILABLE 0xE0022007u
#define L_FILEDOESNOTEXIST 0xE002200Au

/* ---------------------------------------------------------------- enumerations (API.cs, Param.cs, Request.cs) */
enum
{
    T_INVALID = 0, T_BOOL = 1, T_INT8 = 2, T_INT16 = 3, T_INT32 = 4, T_UINT8 = 5, T_UINT16 = 6,
    T_UINT32 = 7, T_FLOAT = 8, T_TEXT = 9, T_BYTES = 10, T_TODWITHDATE = 12, T_TIMEDIFF = 13,
    T_N2 = 33, T_N4 = 34, T_V2 = 35, T_DATE = 50, T_TODWITHOUTDATE = 52, T_TDWITHDATE = 53,
    T_TDWITHOUTDATE = 54, T_BYTE = 65, T_WORD = 66, T_DWORD = 67
};
enum { N_PROGRESS = 0, N_COMPLETE = 1, N_BUSCREATED = 8192 };
enum { NF_PARTIAL = 1, NF_COMPLETION = 2 };
enum
{
    R_PARAMREAD = 1, R_PARAMWRITE = 2, R_PTREAD = 3, R_PTWRITE = 4, R_FILEREAD = 5,
    R_REFRESHNODES = 7, R_CHECKNODE = 8, R_REFRESHPCD = 9, R_WRITEPCD = 10, R_PARAMINFO = 11
};
#define STATUS_COMPLETED 4u
#define PROGRESS_COMPLETE 2000000u
#define PINFO_ALL 0x1FFu
#define MAX_ADDRESS 32

typedef struct { uint16_t hour, minute, second, milliseconds; } Time;
typedef struct { uint16_t year, month, dayOfWeek, day; } Date;
typedef struct { Date date; Time time; } DateTime;
typedef struct { u32 vMajor, vMinor, vRevision, vBuild; } VersionInfo;
typedef struct
{
    wch busTypeName[260], busTypeDesc[260], provider[260], copyright[260], protocol[260], bus[260];
    VersionInfo version;
    int supportsPnP;
    u32 capabilities;
} BusPluginDesc;
typedef void (*NotifyFn)(int code, void *param1, void *param2, void *context);

/* ---------------------------------------------------------------- values */
typedef struct
{
    u32 type;
    u32 u;          /* integer types (sign-extended), float bits, time difference */
    uint16_t days;  /* time difference days */
    Date date;
    Time time;      /* hour shifted left by 4 bits, as the managed wrappers expect */
    uint8_t *buf;   /* text (UTF-16 units) or bytes */
    u32 len;        /* bytes in buf */
} Value;

static int int_width(u32 t)
{
    switch (t)
    {
    case T_BOOL: case T_INT8: case T_UINT8: case T_BYTE: return 1;
    case T_INT16: case T_UINT16: case T_N2: case T_V2: case T_WORD: return 2;
    case T_INT32: case T_UINT32: case T_N4: case T_DWORD: return 4;
    default: return 0;
    }
}

static int is_signed(u32 t)
{
    return t == T_INT8 || t == T_INT16 || t == T_INT32 || t == T_N2 || t == T_N4;
}

static int is_timediff(u32 t)
{
    return t == T_TIMEDIFF || t == T_TDWITHDATE || t == T_TDWITHOUTDATE;
}

/* Cuts an integer to its type's width; signed types are kept sign-extended. */
static u32 norm(u32 t, u32 v)
{
    switch (int_width(t))
    {
    case 1: return t == T_BOOL ? (v != 0) : is_signed(t) ? (u32)(int8_t)v : (uint8_t)v;
    case 2: return is_signed(t) ? (u32)(int16_t)v : (uint16_t)v;
    default: return v;
    }
}

static u32 value_size(const Value *v)
{
    if (int_width(v->type))
        return int_width(v->type);
    switch (v->type)
    {
    case T_FLOAT: return 4;
    case T_TEXT: case T_BYTES: return v->len;
    case T_TODWITHOUTDATE: return sizeof(Time);
    case T_TODWITHDATE: case T_DATE: return sizeof(DateTime);
    default: return is_timediff(v->type) ? 6 : 0;
    }
}

/* The value's bytes as the native side lays them out (little endian); dst holds value_size. */
static void value_bytes(const Value *v, uint8_t *dst)
{
    DateTime dt = { v->date, v->time };
    if (int_width(v->type) || v->type == T_FLOAT || is_timediff(v->type))
    {
        memcpy(dst, &v->u, int_width(v->type) ? int_width(v->type) : 4);
        if (is_timediff(v->type))
            memcpy(dst + 4, &v->days, 2);
    }
    else if (v->type == T_TEXT || v->type == T_BYTES)
        memcpy(dst, v->buf, v->len);
    else if (v->type == T_TODWITHOUTDATE)
        memcpy(dst, &v->time, sizeof(Time));
    else if (v->type == T_TODWITHDATE || v->type == T_DATE)
        memcpy(dst, &dt, sizeof dt);
}

static void value_set_buf(Value *v, const void *data, u32 len)
{
    uint8_t *copy = malloc(len ? len : 1);
    memcpy(copy, data, len);
    free(v->buf);
    v->buf = copy;
    v->len = len;
}

static void value_copy(Value *dst, const Value *src)
{
    uint8_t *keep = dst->buf;
    *dst = *src;
    dst->buf = keep;
    dst->len = 0;
    value_set_buf(dst, src->buf, src->len);
}

/* ---------------------------------------------------------------- UTF-16 and UTF-8 text */
static u32 wlen(const wch *w)
{
    u32 n = 0;
    while (w && w[n])
        n++;
    return n;
}

/* A caller's UTF-16 text as a new UTF-8 string (NULL gives ""). */
static char *w2u(const wch *w)
{
    u32 n = wlen(w), i;
    char *s = malloc(3 * n + 1), *p = s;
    for (i = 0; i < n; i++)
    {
        wch c = w[i];
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return s;
}

/* UTF-8 to UTF-16 units; returns the count, writing them when dst is given. */
static u32 u2w(const char *s, wch *dst)
{
    const unsigned char *p = (const unsigned char *)s;
    u32 n = 0;
    while (*p)
    {
        wch c;
        if (*p < 0x80)
            c = *p++;
        else if (*p < 0xE0 && p[1])
        {
            c = (wch)((p[0] & 0x1F) << 6 | (p[1] & 0x3F));
            p += 2;
        }
        else if (p[1] && p[2])
        {
            c = (wch)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F));
            p += 3;
        }
        else
            break;
        if (dst)
            dst[n] = c;
        n++;
    }
    return n;
}

/* Copies UTF-8 text into a caller's buffer of size chars; too small for it and its terminator:
   Overflow, nothing written. */
static u32 put_text(wch *dst, u32 size, const char *s)
{
    u32 n = u2w(s, NULL);
    if (!dst || size < n + 1)
        return E_OVERFLOW;
    u2w(s, dst);
    dst[n] = 0;
    return OK;
}

static u32 put_bytes(uint8_t *dst, u32 size, const void *src, u32 len, u32 *count)
{
    if (!dst || size < len)
        return E_OVERFLOW;
    memcpy(dst, src, len);
    if (count)
        *count = len;
    return OK;
}

/* ---------------------------------------------------------------- configuration strings */
/* A configuration is Name=Value pairs joined by ';'. Finds name's value and its length. */
static const char *cfg_find(const char *cfg, const char *name, size_t *vlen)
{
    size_t nlen = strlen(name);
    const char *p = cfg;
    while (p && *p)
    {
        const char *end = strchr(p, ';'), *eq = strchr(p, '=');
        if (!end)
            end = p + strlen(p);
        if (eq && eq < end && (size_t)(eq - p) == nlen && !strncmp(p, name, nlen))
        {
            *vlen = (size_t)(end - eq - 1);
            return eq + 1;
        }
        p = *end ? end + 1 : end;
    }
    return NULL;
}

/* A new configuration with name set to value (appended when missing), or dropped when value is
   NULL. */
static char *cfg_with(const char *cfg, const char *name, const char *value)
{
    size_t nlen = strlen(name);
    char *out = malloc(strlen(cfg) + nlen + (value ? strlen(value) : 0) + 3), *o = out;
    const char *p = cfg;
    int done = 0;
    while (*p)
    {
        const char *end = strchr(p, ';'), *eq = strchr(p, '=');
        if (!end)
            end = p + strlen(p);
        int match = eq && eq < end && (size_t)(eq - p) == nlen && !strncmp(p, name, nlen);
        if (end > p && (!match || (value && !done)))
        {
            if (o > out)
                *o++ = ';';
            if (match)
            {
                o += sprintf(o, "%s=%s", name, value);
                done = 1;
            }
            else
            {
                memcpy(o, p, (size_t)(end - p));
                o += end - p;
            }
        }
        p = *end ? end + 1 : end;
    }
    if (value && !done)
        o += sprintf(o, "%s%s=%s", o > out ? ";" : "", name, value);
    *o = 0;
    return out;
}

/* ---------------------------------------------------------------- state */
typedef struct Sub { NotifyFn fn; void *ctx; struct Sub *next; } Sub;

#define NPARAMS 7
typedef struct
{
    u32 type, elements;
    int readOnly, hasLimits;
    int32_t lower, upper;
    int physicalSize;
    const char *name, *description;
} ParamDef;

/* The simulated drive's parameters, numbers 1 to 7. */
static const ParamDef paramDefs[NPARAMS] = {
    { T_TEXT, 1, 1, 0, 0, 0, 0, "Drive type", "Type name of the simulated drive" },
    { T_UINT16, 1, 0, 1, 0, 1500, 11, "Motor speed", "Speed reference of the motor in rpm" },
    { T_INT32, 1, 0, 1, -1000, 1000, 0, "Speed offset", "Offset added to the speed reference" },
    { T_FLOAT, 1, 0, 0, 0, 0, 28, "Base frequency", "Nominal frequency of the motor in Hz" },
    { T_UINT8, 4, 0, 1, 0, 100, 24, "Preset reference", "Preset speed references in percent" },
    { T_TODWITHOUTDATE, 1, 0, 0, 0, 0, 4, "Start time", "Time of day at which the drive starts" },
    { T_BYTES, 1, 0, 0, 0, 0, 0, "Option code", "Option code bytes of the drive" },
};

typedef struct Drive
{
    char address[3 * MAX_ADDRESS];
    Value values[NPARAMS][4];
    u32 pcd[4];
    struct Drive *next;
} Drive;

typedef struct
{
    const char *id;
    const wch *wid;
    int open, announced, passthrough;
    char *cfg;
    char **nodes;
    u32 nodeCount;
    uint8_t *queue;
    u32 queued;
    Drive *drives;
    Sub *subs;
} Bus;

static const wch widSIM1[] = { 'S', 'I', 'M', '1', 0 }, widSIM2[] = { 'S', 'I', 'M', '2', 0 };
static Bus buses[2] = { { "SIM1", widSIM1 }, { "SIM2", widSIM2 } };
static const char *busStartCfg = "Nodes=1,2", *nodeStartCfg = "";

/* Every handle is an object whose first member is its kind. */
enum { K_BUS = 1, K_NODE, K_PARAM, K_PINFO, K_REQ };
typedef struct { int kind; Bus *bus; } BusHandle;
typedef struct { int kind; Bus *bus; Drive *drive; char *cfg; u32 view[4]; double stamp; } Node;
typedef struct { int kind; Value v; u32 number, index, cc; } Param;
typedef struct { int kind; u32 number, index, mask; } ParamInfo;
typedef struct
{
    int kind;
    u32 type, cc, progress, refs;
    void *args, *ctx, *h;
    Bus *bus;
} Req;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int inited;
static u32 memPolicy, logLevel = 20;
static uint16_t langID = 0x0409;
static Sub *globalSubs;

/* Handles are 1 + the slot; slots are never reused, so a released handle stays unknown. */
static void **objs;
static size_t objCount, objCap;

static void *new_handle(void *o)
{
    if (objCount == objCap)
    {
        objCap = objCap ? 2 * objCap : 64;
        objs = realloc(objs, objCap * sizeof *objs);
    }
    objs[objCount++] = o;
    return (void *)(uintptr_t)objCount;
}

static void *get(void *h, int kind)
{
    uintptr_t i = (uintptr_t)h;
    if (i == 0 || i > objCount || !objs[i - 1] || *(int *)objs[i - 1] != kind)
        return NULL;
    return objs[i - 1];
}

static void free_object(void *o)
{
    switch (*(int *)o)
    {
    case K_NODE: free(((Node *)o)->cfg); break;
    case K_PARAM: free(((Param *)o)->v.buf); break;
    case K_REQ: free(((Req *)o)->args); break;
    }
    free(o);
}

static void drop(void *h)
{
    uintptr_t i = (uintptr_t)h;
    free_object(objs[i - 1]);
    objs[i - 1] = NULL;
}

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

/* ---------------------------------------------------------------- locking and notifications */
typedef struct { NotifyFn fn; int code; void *p1, *p2, *ctx; } Note;
static Note *notes;
static size_t noteCount, noteCap;

static void queue_notes(Sub *s, int code, void *p1, void *p2)
{
    for (; s; s = s->next)
    {
        if (noteCount == noteCap)
        {
            noteCap = noteCap ? 2 * noteCap : 16;
            notes = realloc(notes, noteCap * sizeof *notes);
        }
        notes[noteCount++] = (Note){ s->fn, code, p1, p2, s->ctx };
    }
}

/* Ends a call: unlocks, then sends the notifications it queued, with no lock held. */
static u32 done(u32 rc)
{
    Note *q = notes;
    size_t n = noteCount, i;
    notes = NULL;
    noteCount = noteCap = 0;
    pthread_mutex_unlock(&mu);
    for (i = 0; i < n; i++)
        q[i].fn(q[i].code, q[i].p1, q[i].p2, q[i].ctx);
    free(q);
    return rc;
}

#define LOCK() pthread_mutex_lock(&mu)
#define ENTER() do { LOCK(); if (!inited) return done(E_INVALIDSTATE); } while (0)

static u32 subscribe(Sub **list, NotifyFn fn, void *ctx)
{
    Sub *s;
    if (!fn)
        return E_BADPARAM;
    s = malloc(sizeof *s);
    *s = (Sub){ fn, ctx, *list };
    *list = s;
    return OK;
}

static u32 unsubscribe(Sub **list, NotifyFn fn, void *ctx)
{
    for (; *list; list = &(*list)->next)
        if ((*list)->fn == fn && (*list)->ctx == ctx)
        {
            Sub *s = *list;
            *list = s->next;
            free(s);
            return OK;
        }
    return E_NOTFOUND;
}

static void free_subs(Sub **list)
{
    while (*list)
    {
        Sub *s = *list;
        *list = s->next;
        free(s);
    }
}

/* ---------------------------------------------------------------- requests */
/* A request of an async call: the work is done at once, so it is created completed. */
static Req *req_new(u32 type, Bus *bus, void *ctx, size_t argsSize)
{
    Req *r = calloc(1, sizeof *r);
    r->kind = K_REQ;
    r->type = type;
    r->refs = 1;
    r->ctx = ctx;
    r->bus = bus;
    r->args = calloc(1, argsSize);
    r->h = new_handle(r);
    return r;
}

static void req_notify(Req *r, int code)
{
    queue_notes(r->bus->subs, code, r->h, r->ctx);
    queue_notes(globalSubs, code, r->h, r->ctx);
}

/* Completes an async call: the request gets the work's result, subscribers hear of it, and the
   call answers Pending. */
static u32 req_finish(Req *r, u32 cc, void **phRequest)
{
    r->cc = cc;
    r->progress = PROGRESS_COMPLETE;
    req_notify(r, N_COMPLETE);
    *phRequest = r->h;
    return done(PENDING);
}

static void free_drive(Drive *d)
{
    int p, e;
    for (p = 0; p < NPARAMS; p++)
        for (e = 0; e < 4; e++)
            free(d->values[p][e].buf);
    free(d);
}

/* ---------------------------------------------------------------- library */
static void init_bus(Bus *b)
{
    b->cfg = strdup(busStartCfg);
}

static void free_bus(Bus *b)
{
    u32 i;
    for (i = 0; i < b->nodeCount; i++)
        free(b->nodes[i]);
    free(b->nodes);
    free(b->cfg);
    free(b->queue);
    while (b->drives)
    {
        Drive *d = b->drives;
        b->drives = d->next;
        free_drive(d);
    }
    free_subs(&b->subs);
    *b = (Bus){ b->id, b->wid };
}

API u32 LanlaVanInitializeEx(u32 policy)
{
    int i;
    LOCK();
    if (inited)
        return done(E_ALREADYOPEN);
    for (i = 0; i < 2; i++)
        init_bus(&buses[i]);
    memPolicy = policy;
    inited = 1;
    return done(OK);
}

API u32 LanlaVanInitialize(void)
{
    return LanlaVanInitializeEx(0);
}

API u32 LanlaVanGetMemoryPolicy(void)
{
    ENTER();
    return done(memPolicy);
}

API int LanlaVanIsInitialized(void)
{
    LOCK();
    return (int)done((u32)inited);
}

API u32 LanlaVanTerminate(void)
{
    size_t i;
    ENTER();
    for (i = 0; i < objCount; i++)
        if (objs[i])
        {
            free_object(objs[i]);
            objs[i] = NULL;
        }
    for (i = 0; i < 2; i++)
        free_bus(&buses[i]);
    free_subs(&globalSubs);
    inited = 0;
    return done(OK);
}

API u32 LanlaVanShowConfigurationUI(void *hwndParent, u32 uiFlags, int *uiResult)
{
    ENTER();
    (void)hwndParent;
    (void)uiFlags;
    *uiResult = 0; /* no dialog: UIResult.OK */
    return done(OK);
}

API u32 LanlaVanLogSetLevel(u32 level)
{
    u32 old;
    ENTER();
    old = logLevel;
    logLevel = level;
    return done(old);
}

API u32 LanlaVanLogStop(void)
{
    return LanlaVanLogSetLevel(0);
}

API u32 LanlaVanLogGetLevel(void)
{
    ENTER();
    return done(logLevel);
}

API u32 LanlaVanSetLocale(const uint16_t *localeInfo)
{
    ENTER();
    langID = *localeInfo;
    return done(OK);
}

API u32 LanlaVanGetLocale(uint16_t *localeInfo)
{
    ENTER();
    *localeInfo = langID;
    return done(OK);
}

API u32 LanlaVanGetVersionInfo(VersionInfo *versionInfo)
{
    *versionInfo = (VersionInfo){ 1, 0, 0, 0 };
    return OK;
}

API u32 LanlaVanGetCopyrightInfo(wch *copyright, u32 size)
{
    return put_text(copyright, size, "LANLAVAN.DLL stand-in: a simulated field bus, not the native library");
}

API u32 LanlaVanSubscribeNotification(NotifyFn fn, void *context)
{
    ENTER();
    return done(subscribe(&globalSubs, fn, context));
}

API u32 LanlaVanUnsubscribeNotification(NotifyFn fn, void *context)
{
    ENTER();
    return done(unsubscribe(&globalSubs, fn, context));
}

/* ---------------------------------------------------------------- plugins and buses */
API u32 LanlaVanRefreshPluginList(void)
{
    int i;
    ENTER();
    for (i = 0; i < 2; i++)
        if (!buses[i].announced)
        {
            buses[i].announced = 1;
            queue_notes(globalSubs, N_BUSCREATED, (void *)buses[i].wid, NULL);
        }
    return done(OK);
}

API u32 LanlaVanGetPluginCount(u32 *count)
{
    ENTER();
    *count = 1;
    return done(OK);
}

static void plugin_desc(BusPluginDesc *d)
{
    memset(d, 0, sizeof *d);
    put_text(d->busTypeName, 260, "SIM");
    put_text(d->busTypeDesc, 260, "Simulated field bus");
    put_text(d->provider, 260, "LANLAVAN.DLL stand-in");
    put_text(d->copyright, 260, "Stand-in of the native library, for tests");
    put_text(d->protocol, 260, "Loopback simulation");
    put_text(d->bus, 260, "SIM1, SIM2");
    d->version = (VersionInfo){ 1, 0, 0, 0 };
    d->supportsPnP = 0;
    d->capabilities = 2 | 4 | 8; /* UI configuration, UI node configuration, passthrough IO */
}

API u32 LanlaVanEnumeratePlugins(u32 index, BusPluginDesc *desc)
{
    ENTER();
    if (index > 0)
        return done(E_NOMOREITEMS);
    plugin_desc(desc);
    return done(OK);
}

API u32 LanlaVanGetBusCount(u32 *count)
{
    ENTER();
    *count = 2;
    return done(OK);
}

API u32 LanlaVanEnumerateBuses(u32 index, wch *busId, u32 size)
{
    ENTER();
    if (index >= 2)
        return done(E_NOMOREITEMS);
    return done(put_text(busId, size, buses[index].id));
}

API u32 LanlaVanBusGetHandle(const wch *busId, void **hBus)
{
    char *id;
    int i;
    ENTER();
    id = w2u(busId);
    for (i = 0; i < 2 && strcmp(id, buses[i].id); i++)
        ;
    free(id);
    if (i == 2)
        return done(E_NOTFOUND);
    BusHandle *bh = malloc(sizeof *bh);
    *bh = (BusHandle){ K_BUS, &buses[i] };
    *hBus = new_handle(bh);
    return done(OK);
}

static Bus *bus_of(void *h)
{
    BusHandle *bh = get(h, K_BUS);
    return bh ? bh->bus : NULL;
}

/* The bus of a handle, which must be open. */
static u32 open_bus(void *h, Bus **b)
{
    *b = bus_of(h);
    return !*b ? E_BADPARAM : !(*b)->open ? E_INVALIDSTATE : OK;
}

API u32 LanlaVanBusReleaseHandle(void *hBus)
{
    ENTER();
    if (!bus_of(hBus))
        return done(E_BADPARAM);
    drop(hBus);
    return done(OK);
}

API u32 LanlaVanBusGetDescription(void *hBus, BusPluginDesc *desc, wch *busId, u32 size)
{
    Bus *b;
    ENTER();
    if (!(b = bus_of(hBus)))
        return done(E_BADPARAM);
    if (busId && put_text(busId, size, b->id))
        return done(E_OVERFLOW);
    plugin_desc(desc);
    return done(OK);
}

API u32 LanlaVanBusOpen(void *hBus)
{
    Bus *b;
    ENTER();
    if (!(b = bus_of(hBus)))
        return done(E_BADPARAM);
    if (b->open)
        return done(E_ALREADYOPEN);
    b->open = 1;
    return done(OK);
}

API u32 LanlaVanBusClose(void *hBus)
{
    Bus *b;
    ENTER();
    if (!(b = bus_of(hBus)))
        return done(E_BADPARAM);
    if (!b->open)
        return done(E_CLOSED);
    b->open = 0;
    b->passthrough = 0;
    return done(OK);
}

API u32 LanlaVanBusSubscribeNotification(void *hBus, NotifyFn fn, void *context)
{
    Bus *b;
    ENTER();
    if (!(b = bus_of(hBus)))
        return done(E_BADPARAM);
    return done(subscribe(&b->subs, fn, context));
}

API u32 LanlaVanBusUnsubscribeNotification(void *hBus, NotifyFn fn, void *context)
{
    Bus *b;
    ENTER();
    if (!(b = bus_of(hBus)))
        return done(E_BADPARAM);
    return done(unsubscribe(&b->subs, fn, context));
}

API u32 LanlaVanBusCancelAllRequests(void *hBus)
{
    ENTER();
    return done(bus_of(hBus) ? OK : E_BADPARAM); /* nothing is ever pending */
}

/* ---------------------------------------------------------------- configuration */
enum { C_SET, C_GET, C_RESET, C_SETATTR, C_GETATTR, C_RESETATTR };

/* One configuration call on a bus (node 0) or node (node 1) handle. */
static u32 config_call(void *h, int node, int op, const wch *name, const wch *value, wch *dst, u32 size)
{
    char **cfg, *n, *v, *next = NULL;
    const char *start, *found;
    size_t len;
    u32 rc = OK;
    if (node)
    {
        Node *nd = get(h, K_NODE);
        if (!nd)
            return E_BADPARAM;
        if (!nd->bus->open)
            return E_INVALIDSTATE;
        cfg = &nd->cfg;
        start = nodeStartCfg;
    }
    else
    {
        Bus *b = bus_of(h);
        if (!b)
            return E_BADPARAM;
        cfg = &b->cfg;
        start = busStartCfg;
    }
    n = w2u(name);
    v = w2u(value);
    switch (op)
    {
    case C_SET: next = strdup(v); break;
    case C_GET: rc = put_text(dst, size, *cfg); break;
    case C_RESET: next = strdup(start); break;
    case C_SETATTR: next = cfg_with(*cfg, n, v); break;
    case C_GETATTR:
        if (!(found = cfg_find(*cfg, n, &len)))
            rc = E_NOTFOUND;
        else
        {
            char *text = strndup(found, len);
            rc = put_text(dst, size, text);
            free(text);
        }
        break;
    case C_RESETATTR:
        found = cfg_find(start, n, &len);
        if (found)
        {
            char *text = strndup(found, len);
            next = cfg_with(*cfg, n, text);
            free(text);
        }
        else if (cfg_find(*cfg, n, &len))
            next = cfg_with(*cfg, n, NULL);
        else
            rc = E_NOTFOUND;
        break;
    }
    if (next)
    {
        free(*cfg);
        *cfg = next;
    }
    free(n);
    free(v);
    return rc;
}

API u32 LanlaVanBusSetConfiguration(void *hBus, const wch *config)
{
    ENTER();
    return done(config_call(hBus, 0, C_SET, NULL, config, NULL, 0));
}

API u32 LanlaVanBusGetConfiguration(void *hBus, wch *config, u32 size)
{
    ENTER();
    return done(config_call(hBus, 0, C_GET, NULL, NULL, config, size));
}

API u32 LanlaVanBusGetTransferableConfiguration(void *hBus, wch *config, u32 size)
{
    return LanlaVanBusGetConfiguration(hBus, config, size); /* the whole string transfers */
}

API u32 LanlaVanBusResetConfiguration(void *hBus)
{
    ENTER();
    return done(config_call(hBus, 0, C_RESET, NULL, NULL, NULL, 0));
}

API u32 LanlaVanBusSetConfigurationAttribute(void *hBus, const wch *name, const wch *value)
{
    ENTER();
    return done(config_call(hBus, 0, C_SETATTR, name, value, NULL, 0));
}

API u32 LanlaVanBusGetConfigurationAttribute(void *hBus, const wch *name, wch *value, u32 size)
{
    ENTER();
    return done(config_call(hBus, 0, C_GETATTR, name, NULL, value, size));
}

API u32 LanlaVanBusResetConfigurationAttribute(void *hBus, const wch *name)
{
    ENTER();
    return done(config_call(hBus, 0, C_RESETATTR, name, NULL, NULL, 0));
}

API u32 LanlaVanBusShowConfigurationUI(void *hBus, void *hwndParent, u32 uiFlags, int *uiResult, const wch *defaultConfig)
{
    u32 rc = OK;
    ENTER();
    (void)hwndParent;
    (void)uiFlags;
    if (!bus_of(hBus))
        return done(E_BADPARAM);
    if (wlen(defaultConfig)) /* no dialog: the default is taken as if confirmed */
        rc = config_call(hBus, 0, C_SET, NULL, defaultConfig, NULL, 0);
    *uiResult = 0;
    return done(rc);
}

API u32 LanlaVanNodeSetConfigurationW(void *hNode, const wch *config)
{
    ENTER();
    return done(config_call(hNode, 1, C_SET, NULL, config, NULL, 0));
}

API u32 LanlaVanNodeGetConfigurationW(void *hNode, wch *config, u32 size)
{
    ENTER();
    return done(config_call(hNode, 1, C_GET, NULL, NULL, config, size));
}

API u32 LanlaVanNodeResetConfiguration(void *hNode)
{
    ENTER();
    return done(config_call(hNode, 1, C_RESET, NULL, NULL, NULL, 0));
}

API u32 LanlaVanNodeSetConfigurationAttribute(void *hNode, const wch *name, const wch *value)
{
    ENTER();
    return done(config_call(hNode, 1, C_SETATTR, name, value, NULL, 0));
}

API u32 LanlaVanNodeGetConfigurationAttributeW(void *hNode, const wch *name, wch *value, u32 size)
{
    ENTER();
    return done(config_call(hNode, 1, C_GETATTR, name, NULL, value, size));
}

API u32 LanlaVanNodeResetConfigurationAttribute(void *hNode, const wch *name)
{
    ENTER();
    return done(config_call(hNode, 1, C_RESETATTR, name, NULL, NULL, 0));
}

/* ---------------------------------------------------------------- node list */
/* Whether address is one of the comma separated addresses of the bus's Nodes attribute; with
   list, the node list becomes those addresses. */
static int scan_nodes(Bus *b, const char *address, int list)
{
    size_t len = 0;
    const char *p = cfg_find(b->cfg, "Nodes", &len), *end = p ? p + len : NULL;
    int found = 0;
    if (list)
    {
        while (b->nodeCount)
            free(b->nodes[--b->nodeCount]);
    }
    while (p && p < end)
    {
        const char *comma = memchr(p, ',', (size_t)(end - p)), *q = comma ? comma : end, *s = p;
        while (s < q && *s == ' ')
            s++;
        while (q > s && q[-1] == ' ')
            q--;
        if (q > s)
        {
            if (address && strlen(address) == (size_t)(q - s) && !strncmp(address, s, (size_t)(q - s)))
                found = 1;
            if (list)
            {
                b->nodes = realloc(b->nodes, (b->nodeCount + 1) * sizeof *b->nodes);
                b->nodes[b->nodeCount++] = strndup(s, (size_t)(q - s));
            }
        }
        p = comma ? comma + 1 : end;
    }
    return found;
}

API u32 LanlaVanBusRefreshNodeListWait(void *hBus, int priority, u32 timeoutMs)
{
    Bus *b;
    u32 rc;
    ENTER();
    (void)priority;
    (void)timeoutMs;
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    scan_nodes(b, NULL, 1);
    return done(OK);
}

API u32 LanlaVanBusRefreshNodeListAsync(void *hBus, int priority, void **hRequest, void *context)
{
    Bus *b;
    Req *r;
    u32 rc;
    ENTER();
    (void)priority;
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    scan_nodes(b, NULL, 1);
    r = req_new(R_REFRESHNODES, b, context, sizeof(void *));
    *(void **)r->args = hBus;
    return req_finish(r, OK, hRequest);
}

API u32 LanlaVanBusGetNodeCount(void *hBus, u32 *count)
{
    Bus *b;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    *count = b->nodeCount;
    return done(OK);
}

API u32 LanlaVanBusGetNodeListSize(void *hBus, u32 *count)
{
    return LanlaVanBusGetNodeCount(hBus, count);
}

API u32 LanlaVanBusEnumerateNodes(void *hBus, u32 index, wch *address, u32 size)
{
    Bus *b;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    if (index >= b->nodeCount)
        return done(E_NOMOREITEMS);
    return done(put_text(address, size, b->nodes[index]));
}

typedef struct { wch address[MAX_ADDRESS]; int *pisConnected; int isConnected; } ArgsNodeConnected;

/* Checks an address against the Nodes attribute; with hRequest, as an async request. */
static u32 check_node(void *hBus, const wch *address, int *isConnected, void **hRequest, void *context)
{
    Bus *b;
    char *a;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    a = w2u(address);
    *isConnected = scan_nodes(b, a, 0);
    free(a);
    if (!hRequest)
        return done(OK);
    Req *r = req_new(R_CHECKNODE, b, context, sizeof(ArgsNodeConnected));
    ArgsNodeConnected *args = r->args;
    memcpy(args->address, address, sizeof args->address);
    args->isConnected = *isConnected;
    args->pisConnected = &args->isConnected;
    return req_finish(r, OK, hRequest);
}

API u32 LanlaVanBusCheckNodeConnectionWait(void *hBus, int priority, const wch *address, int *isConnected, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return check_node(hBus, address, isConnected, NULL, NULL);
}

API u32 LanlaVanBusCheckNodeConnectionAsync(void *hBus, int priority, const wch *address, int *isConnected, void **hRequest, void *context)
{
    (void)priority;
    return check_node(hBus, address, isConnected, hRequest, context);
}

/* ---------------------------------------------------------------- nodes */
static Drive *new_drive(const char *address)
{
    Drive *d = calloc(1, sizeof *d);
    static const wch text[] = { 'S', 'I', 'M', ' ', 'd', 'r', 'i', 'v', 'e' };
    static const uint8_t option[] = { 1, 2 };
    float base = 50.0f;
    int p, e;
    snprintf(d->address, sizeof d->address, "%s", address);
    for (p = 0; p < NPARAMS; p++)
        for (e = 0; e < 4; e++)
            d->values[p][e].type = paramDefs[p].type;
    value_set_buf(&d->values[0][0], text, sizeof text);
    memcpy(&d->values[3][0].u, &base, 4);
    d->values[5][0].time = (Time){ 6 << 4, 30, 0, 0 };
    value_set_buf(&d->values[6][0], option, sizeof option);
    return d;
}

API u32 LanlaVanNodeOpen(void *hBus, const wch *address, void **hNode)
{
    Bus *b;
    Drive *d;
    char *a;
    u32 rc, i;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    a = w2u(address);
    for (i = 0; i < b->nodeCount && strcmp(a, b->nodes[i]); i++)
        ;
    if (i == b->nodeCount)
    {
        free(a);
        return done(E_NOTFOUND);
    }
    for (d = b->drives; d && strcmp(d->address, a); d = d->next)
        ;
    if (!d)
    {
        d = new_drive(a);
        d->next = b->drives;
        b->drives = d;
    }
    free(a);
    Node *n = calloc(1, sizeof *n);
    *n = (Node){ K_NODE, b, d, strdup(nodeStartCfg), { 0 }, now_ms() };
    *hNode = new_handle(n);
    return done(OK);
}

API u32 LanlaVanNodeClose(void *hNode)
{
    ENTER();
    if (!get(hNode, K_NODE))
        return done(E_BADPARAM);
    drop(hNode);
    return done(OK);
}

/* The node of a handle, whose bus must be open. */
static u32 node_of(void *h, Node **n)
{
    *n = get(h, K_NODE);
    return !*n ? E_BADPARAM : !(*n)->bus->open ? E_INVALIDSTATE : OK;
}

/* ---------------------------------------------------------------- parameter handles */
static Param *param_of(void *h)
{
    return get(h, K_PARAM);
}

API u32 LanlaVanParamAllocate(u32 type, void **hParam)
{
    Param *p;
    ENTER();
    p = calloc(1, sizeof *p);
    p->kind = K_PARAM;
    p->v.type = type;
    *hParam = new_handle(p);
    return done(OK);
}

API u32 LanlaVanParamRelease(void *hParam)
{
    ENTER();
    if (!param_of(hParam))
        return done(E_BADPARAM);
    drop(hParam);
    return done(OK);
}

API u32 LanlaVanParamSetId(void *hParam, u32 number, u32 index)
{
    Param *p;
    ENTER();
    if (!(p = param_of(hParam)))
        return done(E_BADPARAM);
    p->number = number;
    p->index = index;
    return done(OK);
}

API u32 LanlaVanParamGetId(void *hParam, u32 *number, u32 *index)
{
    Param *p;
    ENTER();
    if (!(p = param_of(hParam)))
        return done(E_BADPARAM);
    *number = p->number;
    *index = p->index;
    return done(OK);
}

API u32 LanlaVanParamGetType(void *hParam, u32 *type)
{
    Param *p;
    ENTER();
    if (!(p = param_of(hParam)))
        return done(E_BADPARAM);
    *type = p->v.type;
    return done(OK);
}

API u32 LanlaVanParamGetSize(void *hParam, u32 *size)
{
    Param *p;
    ENTER();
    if (!(p = param_of(hParam)))
        return done(E_BADPARAM);
    *size = value_size(&p->v);
    return done(OK);
}

API u32 LanlaVanParamGetCompletionCode(void *hParam, u32 *code)
{
    Param *p;
    ENTER();
    if (!(p = param_of(hParam)))
        return done(E_BADPARAM);
    *code = p->cc;
    return done(OK);
}

/* The value of a handle whose type is one of the given ones (a zero ends the list). */
static u32 typed(void *h, Value **v, u32 t1, u32 t2, u32 t3)
{
    Param *p = param_of(h);
    if (!p)
        return E_BADPARAM;
    *v = &p->v;
    return (p->v.type == t1 || (t2 && p->v.type == t2) || (t3 && p->v.type == t3)) ? OK : L_WRONGDATATYPE;
}

static u32 set_int(void *h, u32 type, u32 value)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, type, 0, 0)))
        v->u = norm(type, value);
    return done(rc);
}

static u32 get_int(void *h, u32 type, u32 *value)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, type, 0, 0)))
        *value = v->u;
    return done(rc);
}

#define SETTER(name, ctype, type) \
    API u32 LanlaVanParamSetValue##name(void *h, ctype value) { return set_int(h, type, (u32)value); }
#define GETTER(name, ctype, type) \
    API u32 LanlaVanParamGetValue##name(void *h, ctype *value) \
    { \
        u32 u = 0, rc = get_int(h, type, &u); \
        if (!rc) \
            *value = (ctype)u; \
        return rc; \
    }
SETTER(Bool, int, T_BOOL)
SETTER(Byte, uint8_t, T_BYTE)
SETTER(Word, uint16_t, T_WORD)
SETTER(DWord, u32, T_DWORD)
SETTER(Int8, int8_t, T_INT8)
SETTER(Int16, int16_t, T_INT16)
SETTER(Int32, int32_t, T_INT32)
SETTER(UInt8, uint8_t, T_UINT8)
SETTER(UInt16, uint16_t, T_UINT16)
SETTER(UInt32, u32, T_UINT32)
SETTER(N2, uint16_t, T_N2)
SETTER(N4, u32, T_N4)
SETTER(V2, uint16_t, T_V2)
GETTER(Bool, int, T_BOOL)
GETTER(Byte, uint8_t, T_BYTE)
GETTER(Word, uint16_t, T_WORD)
GETTER(DWord, u32, T_DWORD)
GETTER(Int8, int8_t, T_INT8)
GETTER(Int16, int16_t, T_INT16)
GETTER(Int32, int32_t, T_INT32)
GETTER(UInt8, uint8_t, T_UINT8)
GETTER(UInt16, uint16_t, T_UINT16)
GETTER(UInt32, u32, T_UINT32)
GETTER(N2, uint16_t, T_N2)
GETTER(N4, u32, T_N4)
GETTER(V2, uint16_t, T_V2)

API u32 LanlaVanParamSetValueFloat(void *h, float value)
{
    u32 bits;
    memcpy(&bits, &value, 4);
    return set_int(h, T_FLOAT, bits);
}

API u32 LanlaVanParamGetValueFloat(void *h, float *value)
{
    u32 bits = 0, rc = get_int(h, T_FLOAT, &bits);
    if (!rc)
        memcpy(value, &bits, 4);
    return rc;
}

API u32 LanlaVanParamSetValueAsDWord(void *h, u32 value, u32 type)
{
    Param *p;
    ENTER();
    if (!(p = param_of(h)))
        return done(E_BADPARAM);
    if (!int_width(type))
        return done(L_WRONGDATATYPE);
    p->v.type = type;
    p->v.u = norm(type, value);
    return done(OK);
}

API u32 LanlaVanParamGetValueAsDWord(void *h, u32 *value)
{
    Param *p;
    ENTER();
    if (!(p = param_of(h)))
        return done(E_BADPARAM);
    if (!int_width(p->v.type))
        return done(L_WRONGDATATYPE);
    *value = p->v.u;
    return done(OK);
}

API u32 LanlaVanParamSetValueText(void *h, const wch *text)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_TEXT, 0, 0)))
        value_set_buf(v, text, 2 * wlen(text));
    return done(rc);
}

API u32 LanlaVanParamGetValueText(void *h, wch *text, u32 size)
{
    Value *v;
    u32 rc;
    ENTER();
    if ((rc = typed(h, &v, T_TEXT, 0, 0)))
        return done(rc);
    if (!text || size < v->len / 2 + 1)
        return done(E_OVERFLOW);
    memcpy(text, v->buf, v->len);
    text[v->len / 2] = 0;
    return done(OK);
}

API u32 LanlaVanParamSetValueBytes(void *h, const uint8_t *bytes, u32 count)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_BYTES, 0, 0)))
        value_set_buf(v, bytes, count);
    return done(rc);
}

API u32 LanlaVanParamGetValueBytes(void *h, uint8_t *bytes, u32 size, u32 *count)
{
    Value *v;
    u32 rc;
    ENTER();
    if ((rc = typed(h, &v, T_BYTES, 0, 0)))
        return done(rc);
    return done(put_bytes(bytes, size, v->buf, v->len, count));
}

/* Time of day without a date, or with one where date is given. */
API u32 LanlaVanParamSetValueTime(void *h, const Time *time, const Date *date)
{
    Value *v;
    u32 rc;
    ENTER();
    rc = date ? typed(h, &v, T_TODWITHDATE, T_DATE, 0) : typed(h, &v, T_TODWITHOUTDATE, 0, 0);
    if (!rc)
    {
        v->time = *time;
        if (date)
            v->date = *date;
    }
    return done(rc);
}

API u32 LanlaVanParamGetValueTime(void *h, Time *time, Date *date)
{
    Value *v;
    u32 rc;
    ENTER();
    rc = date ? typed(h, &v, T_TODWITHDATE, T_DATE, 0) : typed(h, &v, T_TODWITHOUTDATE, 0, 0);
    if (!rc)
    {
        *time = v->time;
        if (date)
            *date = v->date;
    }
    return done(rc);
}

API u32 LanlaVanParamSetValueDateTime(void *h, const DateTime *value)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_TODWITHDATE, T_DATE, 0)))
    {
        v->date = value->date;
        v->time = value->time;
    }
    return done(rc);
}

API u32 LanlaVanParamGetValueDateTime(void *h, DateTime *value)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_TODWITHDATE, T_DATE, 0)))
        *value = (DateTime){ v->date, v->time };
    return done(rc);
}

API u32 LanlaVanParamSetValueTimeDiff(void *h, u32 value, uint16_t days)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_TIMEDIFF, T_TDWITHDATE, T_TDWITHOUTDATE)))
    {
        v->u = value;
        v->days = days;
    }
    return done(rc);
}

API u32 LanlaVanParamGetValueTimeDiff(void *h, u32 *value, uint16_t *days)
{
    Value *v;
    u32 rc;
    ENTER();
    if (!(rc = typed(h, &v, T_TIMEDIFF, T_TDWITHDATE, T_TDWITHOUTDATE)))
    {
        *value = v->u;
        if (days)
            *days = v->days;
    }
    return done(rc);
}

/* ---------------------------------------------------------------- reading and writing parameters */
/* Reads or writes one handle on the drive; the result is the handle's completion code. */
static u32 param_io_one(Drive *d, Param *p, int write)
{
    const ParamDef *def;
    Value *stored;
    u32 ht = p->v.type;
    if (p->number < 1 || p->number > NPARAMS)
        return L_INVALIDPARAMNUMBER;
    def = &paramDefs[p->number - 1];
    if (def->elements == 1 && p->index > 0)
        return L_NOTANARRAY;
    if (p->index >= def->elements)
        return L_INDEXCORRUPTED;
    if (write && def->readOnly)
        return L_CANNOTBECHANGED;
    if (ht != def->type && !(int_width(def->type) && (ht == T_BYTE || ht == T_WORD || ht == T_DWORD)))
        return L_WRONGDATATYPE;
    stored = &d->values[p->number - 1][p->index];
    if (!write)
    {
        value_copy(&p->v, stored);
        return OK;
    }
    if (int_width(def->type))
    {
        int64_t x = is_signed(def->type) ? (int64_t)(int32_t)p->v.u : (int64_t)p->v.u;
        if (def->hasLimits && (x < def->lower || x > def->upper))
            return L_OUTOFBOUNDS;
        stored->u = norm(def->type, (u32)x);
        return OK;
    }
    value_copy(stored, &p->v);
    return OK;
}

typedef struct { void *hNode; void **phParamList; u32 paramCount, unused; } ArgsParamIO;

/* Reads or writes count contiguous handles; with hRequest, as an async request. */
static u32 param_io(void *hNode, void **list, u32 count, int write, void **hRequest, void *context)
{
    Node *n;
    u32 rc, i, first = OK;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    if (!list || !count)
        return done(E_BADPARAM);
    for (i = 0; i < count; i++)
        if (!param_of(list[i]))
            return done(E_BADPARAM);
    for (i = 0; i < count; i++)
    {
        Param *p = param_of(list[i]);
        p->cc = param_io_one(n->drive, p, write);
        if (p->cc && !first)
            first = p->cc;
    }
    if (!hRequest)
        return done(first);
    Req *r = req_new(write ? R_PARAMWRITE : R_PARAMREAD, n->bus, context, sizeof(ArgsParamIO) + count * sizeof(void *));
    ArgsParamIO *args = r->args;
    args->hNode = hNode;
    args->phParamList = (void **)(args + 1);
    args->paramCount = count;
    memcpy(args->phParamList, list, count * sizeof(void *));
    return req_finish(r, first, hRequest);
}

API u32 LanlaVanNodeReadParamWait(void *hNode, int priority, void **hParam, u32 count, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return param_io(hNode, hParam, count, 0, NULL, NULL);
}

API u32 LanlaVanNodeReadParamAsync(void *hNode, int priority, void **hParam, u32 count, void **hRequest, void *context)
{
    (void)priority;
    return param_io(hNode, hParam, count, 0, hRequest, context);
}

API u32 LanlaVanNodeWriteParamWait(void *hNode, int priority, void **hParam, u32 count, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return param_io(hNode, hParam, count, 1, NULL, NULL);
}

API u32 LanlaVanNodeWriteParamAsync(void *hNode, int priority, void **hParam, u32 count, void **hRequest, void *context)
{
    (void)priority;
    return param_io(hNode, hParam, count, 1, hRequest, context);
}

/* ---------------------------------------------------------------- parameter descriptions */
typedef struct { void *hNode; u32 paramNumber, paramIndex, maskRequested, maskObtained; void *hParamInfo; } ArgsParamInfo;

/* Makes a description handle; with hRequest, as an async request. */
static u32 read_param_info(void *hNode, u32 number, u32 index, u32 mask, u32 *obtained, void **hInfo, void **hRequest, void *context)
{
    Node *n;
    ParamInfo *pi;
    void *h = NULL;
    u32 rc = OK;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    if (number < 1 || number > NPARAMS)
        rc = L_INVALIDPARAMNUMBER;
    else
    {
        pi = malloc(sizeof *pi);
        *pi = (ParamInfo){ K_PINFO, number, index, mask & PINFO_ALL };
        h = new_handle(pi);
    }
    if (obtained)
        *obtained = h ? mask & PINFO_ALL : 0;
    if (hInfo)
        *hInfo = h;
    if (!hRequest)
        return done(rc);
    Req *r = req_new(R_PARAMINFO, n->bus, context, sizeof(ArgsParamInfo));
    *(ArgsParamInfo *)r->args = (ArgsParamInfo){ hNode, number, index, mask, h ? mask & PINFO_ALL : 0, h };
    return req_finish(r, rc, hRequest);
}

API u32 LanlaVanNodeReadParamInfoWait(void *hNode, int priority, u32 number, u32 index, u32 mask, u32 *obtained, void **hInfo, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return read_param_info(hNode, number, index, mask, obtained, hInfo, NULL, NULL);
}

API u32 LanlaVanNodeReadParamInfoAsync(void *hNode, int priority, u32 number, u32 index, u32 mask, void **hRequest, void *context)
{
    (void)priority;
    return read_param_info(hNode, number, index, mask, NULL, NULL, hRequest, context);
}

API u32 LanlaVanNodeReadParamInfoAsync2(void *hNode, int priority, u32 number, u32 index, u32 mask, void **hInfo, void **hRequest, void *context)
{
    (void)priority;
    return read_param_info(hNode, number, index, mask, NULL, hInfo, hRequest, context);
}

/* The description of a handle with the attribute obtained; locks, and unlocks on failure. */
static const ParamDef *info_of(void *h, u32 attribute, u32 *rc)
{
    ParamInfo *pi;
    LOCK();
    *rc = !inited ? E_INVALIDSTATE : !(pi = get(h, K_PINFO)) ? E_BADPARAM : !(pi->mask & attribute) ? L_NOTAVAILABLE : OK;
    if (*rc)
    {
        done(*rc);
        return NULL;
    }
    return &paramDefs[pi->number - 1];
}

API u32 LanlaVanParamInfoGetInfoMask(void *h, u32 *mask)
{
    ParamInfo *pi;
    ENTER();
    if (!(pi = get(h, K_PINFO)))
        return done(E_BADPARAM);
    *mask = pi->mask;
    return done(OK);
}

API u32 LanlaVanParamInfoGetBasicInfo(void *h, u32 *type, uint16_t *flags)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x1, &rc);
    if (!d)
        return rc;
    *type = d->type;
    *flags = (uint16_t)(d->readOnly | (d->elements > 1) << 1);
    return done(OK);
}

API u32 LanlaVanParamInfoGetNoOfElements(void *h, uint16_t *elements)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x2, &rc);
    if (!d)
        return rc;
    *elements = (uint16_t)d->elements;
    return done(OK);
}

API u32 LanlaVanParamInfoGetSizeAndUnits(void *h, int8_t *conversionIndex, int *physicalSize)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x4, &rc);
    if (!d)
        return rc;
    *conversionIndex = 0;
    *physicalSize = d->physicalSize;
    return done(OK);
}

API u32 LanlaVanParamInfoGetNameW(void *h, wch *name, u32 size)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x8, &rc);
    return d ? done(put_text(name, size, d->name)) : rc;
}

API u32 LanlaVanParamInfoGetLowerLimit(void *h, u32 *limit)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x10, &rc);
    if (!d)
        return rc;
    *limit = (u32)d->lower;
    return done(OK);
}

API u32 LanlaVanParamInfoGetUpperLimit(void *h, u32 *limit)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x20, &rc);
    if (!d)
        return rc;
    *limit = (u32)d->upper;
    return done(OK);
}

API u32 LanlaVanParamInfoGetDefaultValue(void *h, uint8_t *value, u32 size, u32 *len)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x40, &rc);
    if (!d)
        return rc;
    Drive *start = new_drive(""); /* a new drive holds the start values */
    Value *v = &start->values[d - paramDefs][0];
    uint8_t bytes[64];
    value_bytes(v, bytes);
    rc = put_bytes(value, size, bytes, value_size(v), len);
    free_drive(start);
    return done(rc);
}

API u32 LanlaVanParamInfoGetExtraInfo(void *h, u32 *extra)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x80, &rc);
    if (!d)
        return rc;
    *extra = (u32)(d - paramDefs + 1) / 100;
    return done(OK);
}

API u32 LanlaVanParamInfoGetDescriptionW(void *h, wch *description, u32 size)
{
    u32 rc;
    const ParamDef *d = info_of(h, 0x100, &rc);
    return d ? done(put_text(description, size, d->description)) : rc;
}

API u32 LanlaVanParamInfoRelease(void *h)
{
    ENTER();
    if (!get(h, K_PINFO))
        return done(E_BADPARAM);
    drop(h);
    return done(OK);
}

/* ---------------------------------------------------------------- process data (PCD) */
typedef struct { void *hNode; } ArgsPCDRefresh;
typedef struct { void *hNode; u32 pcdIndex, pcdValue; } ArgsPCDWrite;

/* Sets the drive's word at pcdIndex (echoed as a status word); with hRequest, as an async request. */
static u32 write_control_word(void *hNode, u32 pcdIndex, u32 word, void **hRequest, void *context)
{
    Node *n;
    u32 rc;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    if (pcdIndex > 3)
        return done(E_BADPARAM);
    n->drive->pcd[pcdIndex] = word;
    if (!hRequest)
        return done(OK);
    Req *r = req_new(R_WRITEPCD, n->bus, context, sizeof(ArgsPCDWrite));
    *(ArgsPCDWrite *)r->args = (ArgsPCDWrite){ hNode, pcdIndex, word };
    return req_finish(r, OK, hRequest);
}

API u32 LanlaVanNodeWriteControlWordWait(void *hNode, u32 pcdIndex, int priority, u32 word, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return write_control_word(hNode, pcdIndex, word, NULL, NULL);
}

API u32 LanlaVanNodeWriteControlWordAsync(void *hNode, u32 pcdIndex, int priority, u32 word, void **hRequest, void *context)
{
    (void)priority;
    return write_control_word(hNode, pcdIndex, word, hRequest, context);
}

/* Copies the drive's words to the node's view; with hRequest, as an async request. */
static u32 refresh_pcd(void *hNode, void **hRequest, void *context)
{
    Node *n;
    u32 rc;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    memcpy(n->view, n->drive->pcd, sizeof n->view);
    n->stamp = now_ms();
    if (!hRequest)
        return done(OK);
    Req *r = req_new(R_REFRESHPCD, n->bus, context, sizeof(ArgsPCDRefresh));
    ((ArgsPCDRefresh *)r->args)->hNode = hNode;
    return req_finish(r, OK, hRequest);
}

API u32 LanlaVanNodeRefreshPCDWait(void *hNode, int priority, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return refresh_pcd(hNode, NULL, NULL);
}

API u32 LanlaVanNodeRefreshPCDAsync(void *hNode, int priority, void **hRequest, void *context)
{
    (void)priority;
    return refresh_pcd(hNode, hRequest, context);
}

API u32 LanlaVanNodeGetPCDWord(void *hNode, u32 pcdIndex, u32 *word, u32 *age)
{
    Node *n;
    u32 rc;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    if (pcdIndex > 3)
        return done(E_BADPARAM);
    *word = n->view[pcdIndex];
    *age = (u32)(now_ms() - n->stamp);
    return done(OK);
}

/* ---------------------------------------------------------------- passthrough */
typedef struct { void *hNode; uint8_t *pRxTxBuffer; u32 size; u32 *pNumBytes; u32 numBytes; } ArgsPassthrough;

API u32 LanlaVanBusPassthroughEnter(void *hBus)
{
    Bus *b;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    if (b->passthrough)
        return done(E_ALREADYOPEN);
    b->passthrough = 1;
    return done(OK);
}

API u32 LanlaVanBusPassthroughLeave(void *hBus)
{
    Bus *b;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    if (!b->passthrough)
        return done(E_INVALIDSTATE);
    b->passthrough = 0;
    return done(OK);
}

API u32 LanlaVanBusPassthroughFlush(void *hBus, int flags)
{
    Bus *b;
    u32 rc;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    if (flags & 3) /* FlushIn or FlushOut: the loopback has one queue */
        b->queued = 0;
    return done(OK);
}

/* The simulated bus loops back: writes queue bytes up, reads take up to size of them. With
   hRequest, as an async request. */
static u32 passthrough_io(void *hBus, uint8_t *buffer, u32 size, u32 *moved, int write, void **hRequest, void *context)
{
    Bus *b;
    u32 rc, n;
    ENTER();
    if ((rc = open_bus(hBus, &b)))
        return done(rc);
    if (!b->passthrough)
        return done(E_INVALIDSTATE);
    if (!buffer && size)
        return done(E_BADPARAM);
    if (write)
    {
        n = size;
        b->queue = realloc(b->queue, b->queued + n + 1);
        memcpy(b->queue + b->queued, buffer, n);
        b->queued += n;
    }
    else
    {
        n = size < b->queued ? size : b->queued;
        memcpy(buffer, b->queue, n);
        memmove(b->queue, b->queue + n, b->queued - n);
        b->queued -= n;
    }
    *moved = n;
    if (!hRequest)
        return done(OK);
    Req *r = req_new(write ? R_PTWRITE : R_PTREAD, b, context, sizeof(ArgsPassthrough) + size);
    ArgsPassthrough *args = r->args;
    args->pRxTxBuffer = (uint8_t *)(args + 1);
    memcpy(args->pRxTxBuffer, buffer, n);
    args->size = size;
    args->numBytes = n;
    args->pNumBytes = &args->numBytes;
    return req_finish(r, OK, hRequest);
}

API u32 LanlaVanBusPassthroughReadWait(void *hBus, int priority, uint8_t *buffer, u32 size, u32 *bytesRead, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return passthrough_io(hBus, buffer, size, bytesRead, 0, NULL, NULL);
}

API u32 LanlaVanBusPassthroughReadAsync(void *hBus, int priority, uint8_t *buffer, u32 size, u32 *bytesRead, u32 timeoutMs, void **hRequest, void *context)
{
    (void)priority;
    (void)timeoutMs;
    return passthrough_io(hBus, buffer, size, bytesRead, 0, hRequest, context);
}

API u32 LanlaVanBusPassthroughWriteWait(void *hBus, int priority, uint8_t *buffer, u32 size, u32 *bytesWritten, u32 timeoutMs)
{
    (void)priority;
    (void)timeoutMs;
    return passthrough_io(hBus, buffer, size, bytesWritten, 1, NULL, NULL);
}

API u32 LanlaVanBusPassthroughWriteAsync(void *hBus, int priority, uint8_t *buffer, u32 size, u32 *bytesWritten, u32 timeoutMs, void **hRequest, void *context)
{
    (void)priority;
    (void)timeoutMs;
    return passthrough_io(hBus, buffer, size, bytesWritten, 1, hRequest, context);
}

/* ---------------------------------------------------------------- files on the drive */
typedef struct { void *hNode; wch *driveFilePath, *localFilePath; } ArgsFileIO;

/* Copies a file of LANLAVAN_DRIVE_DIR to a local path, at most fileSize bytes where fileSize > 0,
   under a request that sends the notifications flags ask for. */
static u32 copy_drive_file(Req *r, const char *drivePath, const char *localPath, u32 fileSize, u32 flags)
{
    const char *dir = getenv("LANLAVAN_DRIVE_DIR");
    char *path, chunk[4096];
    FILE *in, *out;
    struct stat st;
    u32 total, copied = 0, rc = OK;
    if (!dir || !*drivePath)
        return L_FILEDOESNOTEXIST;
    path = malloc(strlen(dir) + strlen(drivePath) + 2);
    sprintf(path, "%s/%s", dir, drivePath);
    in = stat(path, &st) || !S_ISREG(st.st_mode) ? NULL : fopen(path, "rb");
    free(path);
    if (!in)
        return L_FILEDOESNOTEXIST;
    if (!(out = fopen(localPath, "wb")))
    {
        fclose(in);
        return E_OSAPI;
    }
    total = fileSize > 0 && fileSize < (u32)st.st_size ? fileSize : (u32)st.st_size;
    while (copied < total)
    {
        size_t want = total - copied < sizeof chunk ? total - copied : sizeof chunk;
        size_t got = fread(chunk, 1, want, in);
        if (!got || fwrite(chunk, 1, got, out) != got)
        {
            rc = E_OSAPI;
            break;
        }
        copied += (u32)got;
        r->progress = (u32)((uint64_t)copied * PROGRESS_COMPLETE / total);
        if (flags & NF_PARTIAL)
            req_notify(r, N_PROGRESS);
    }
    fclose(in);
    if (fclose(out))
        rc = E_OSAPI;
    return rc;
}

static u32 read_file(void *hNode, const wch *driveFilePath, const wch *localFilePath, u32 fileSize, u32 flags, void **hRequest, void *context)
{
    Node *n;
    char *drive, *local;
    u32 rc;
    ENTER();
    if ((rc = node_of(hNode, &n)))
        return done(rc);
    drive = w2u(driveFilePath);
    local = w2u(localFilePath);
    u32 driveLen = u2w(drive, NULL) + 1, localLen = u2w(local, NULL) + 1;
    Req *r = req_new(R_FILEREAD, n->bus, context, sizeof(ArgsFileIO) + (driveLen + localLen) * sizeof(wch));
    ArgsFileIO *args = r->args; /* zeroed, so the UTF-16 paths end in their terminators */
    args->hNode = hNode;
    args->driveFilePath = (wch *)(args + 1);
    args->localFilePath = args->driveFilePath + driveLen;
    u2w(drive, args->driveFilePath);
    u2w(local, args->localFilePath);
    rc = copy_drive_file(r, drive, local, fileSize, flags);
    free(drive);
    free(local);
    r->cc = rc;
    r->progress = PROGRESS_COMPLETE;
    if (flags & NF_COMPLETION)
        req_notify(r, N_COMPLETE);
    if (hRequest)
    {
        *hRequest = r->h;
        return done(PENDING);
    }
    rc = done(rc);
    LOCK(); /* the wait form's request lives only while its notifications are sent */
    if (get(r->h, K_REQ) == r)
        drop(r->h);
    return done(rc);
}

API u32 LanlaVanNodeReadFileWaitW(void *hNode, int priority, const wch *driveFilePath, const wch *localFilePath, u32 fileSize, u32 timeoutMs, u32 flags)
{
    (void)priority;
    (void)timeoutMs;
    return read_file(hNode, driveFilePath, localFilePath, fileSize, flags, NULL, NULL);
}

API u32 LanlaVanNodeReadFileAsyncW(void *hNode, int priority, const wch *driveFilePath, const wch *localFilePath, u32 fileSize, void **hRequest, void *context, u32 flags)
{
    (void)priority;
    return read_file(hNode, driveFilePath, localFilePath, fileSize, flags, hRequest, context);
}

/* ---------------------------------------------------------------- requests */
static u32 req_of(void *h, Req **r)
{
    LOCK();
    if (!inited)
        return E_INVALIDSTATE;
    *r = get(h, K_REQ);
    return *r ? OK : E_BADPARAM;
}

#define REQ_ENTER(h, r) \
    Req *r; \
    u32 rc_ = req_of(h, &r); \
    if (rc_) \
        return done(rc_)

API u32 LanlaVanRequestGetPending(void *h, int *pending)
{
    REQ_ENTER(h, r);
    *pending = 0;
    return done(OK);
}

API u32 LanlaVanRequestGetStatus(void *h, u32 *status)
{
    REQ_ENTER(h, r);
    *status = STATUS_COMPLETED;
    return done(OK);
}

API u32 LanlaVanRequestGetType(void *h, u32 *type)
{
    REQ_ENTER(h, r);
    *type = r->type;
    return done(OK);
}

API u32 LanlaVanRequestGetCompletionCode(void *h, u32 *code)
{
    REQ_ENTER(h, r);
    *code = r->cc;
    return done(OK);
}

API u32 LanlaVanRequestGetProgressStatus(void *h, u32 *progress)
{
    REQ_ENTER(h, r);
    *progress = r->progress;
    return done(OK);
}

API u32 LanlaVanRequestGetArgs(void *h, void **args)
{
    REQ_ENTER(h, r);
    *args = r->args;
    return done(OK);
}

API u32 LanlaVanRequestCancel(void *h)
{
    REQ_ENTER(h, r);
    return done(E_INVALIDSTATE); /* every request is completed at once */
}

API u32 LanlaVanRequestAddRef(void *h)
{
    REQ_ENTER(h, r);
    r->refs++;
    return done(OK);
}

API u32 LanlaVanRequestRelease(void *h)
{
    REQ_ENTER(h, r);
    if (--r->refs == 0)
        drop(h);
    return done(OK);
}

API u32 LanlaVanRequestWait(void *h, u32 timeoutMs)
{
    REQ_ENTER(h, r);
    (void)timeoutMs;
    return done(OK);
}

API u32 LanlaVanRequestWaitMultiple(void **list, u32 count, u32 timeoutMs, u32 *indexSignaled)
{
    u32 i;
    (void)timeoutMs;
    ENTER();
    if (!list || !count)
        return done(E_BADPARAM);
    for (i = 0; i < count; i++)
        if (!get(list[i], K_REQ))
            return done(E_BADPARAM);
    *indexSignaled = 0; /* all are completed: the first one is */
    return done(OK);
}
