/*
 * Stand-in for MDI.dll, the native measuring-device library that MdiLibCSharp.MdiLib wraps.
 * It is not that library and talks to no gauge: it simulates the gauges listed in the text file
 * named by the environment variable MDI_DEVICES, one a line, "subtype;name;serial;firmware;values"
 * (lines that are empty or start with # are skipped). values is a space-separated list, each a
 * number, E (the gauge reports a device error) or - (the gauge does not answer); each reading
 * takes the gauge's next value, and the list starts over at its end. Devices are numbered from 1.
 * Build: cc -shared -fPIC -o libMDI.dll.so mdi_stub.c -lpthread
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NO_VAL (-999999999.0)
#define MDI_FAILURE (-1)
#define MDI_INVALID_DEVNO (-2)
#define WM_USER 0x400
#define WM_MDI_Tick (WM_USER + 0xBB9)
#define WM_MDI_NewMeasVal (WM_USER + 0xBBA)
#define WM_MDI_NoRequestAnswer (WM_USER + 0xBBC)
#define WM_MDI_DeviceError (WM_USER + 0xBBD)
#define ERR_DeviceError1 1

typedef struct
{
    int DevNo;
    char DeviceName[40];
    char Serial[12];
    char FwVersion[32];
    int IndicatorSubType;
} sMdiDevice;

typedef struct
{
    int major, minor, micro, nano;
} libVersion;

typedef struct
{
    libVersion MdiLib, FtdiLib;
} sMdiVersion;

typedef void (*MdiDataCallback)(int numDevices, unsigned *pDevNoArray, double *pData, void *context);
typedef void (*MdiMsgCallback)(int msg, unsigned DeviceNo, int param);

/* One simulated gauge: its description, its values (kind 'n' a number, 'E' or '-') and its last value. */
typedef struct
{
    sMdiDevice dev;
    char *kinds;
    double *values;
    int count, next;
    double last;
} Gauge;

typedef struct
{
    int msg;
    unsigned devNo;
    int param;
} Message;

enum { IDLE, RUNNING, STOPPING };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static int initialised, requesting = IDLE;
static Gauge *gauges;
static unsigned numGauges, requestInterval;
static pthread_t requester;
static MdiDataCallback dataCallback;
static unsigned *dataDevices; /* NULL: all devices */
static int numDataDevices;
static void *dataContext;
static MdiMsgCallback msgCallback;

static void copyField(char *dst, size_t size, const char *src)
{
    strncpy(dst, src, size - 1);
    dst[size - 1] = 0;
}

/* Reads the device file into gauges; 0 when it can't be read. */
static int loadGauges(void)
{
    const char *path = getenv("MDI_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024], *field[5], *tok, *save;
    int i;
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f))
    {
        Gauge *g;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line || *line == '#')
            continue;
        field[0] = line;
        for (i = 1; i < 5 && (tok = strchr(field[i - 1], ';')); i++)
        {
            *tok = 0;
            field[i] = tok + 1;
        }
        if (i < 5 || !(g = realloc(gauges, (numGauges + 1) * sizeof *gauges)))
            continue;
        gauges = g;
        g += numGauges++;
        memset(g, 0, sizeof *g);
        g->dev.DevNo = (int)numGauges;
        g->dev.IndicatorSubType = atoi(field[0]);
        copyField(g->dev.DeviceName, sizeof g->dev.DeviceName, field[1]);
        copyField(g->dev.Serial, sizeof g->dev.Serial, field[2]);
        copyField(g->dev.FwVersion, sizeof g->dev.FwVersion, field[3]);
        g->last = NO_VAL;
        g->kinds = malloc(strlen(field[4]) + 1);
        g->values = malloc((strlen(field[4]) + 1) * sizeof *g->values);
        for (tok = strtok_r(field[4], " \t", &save); tok; tok = strtok_r(NULL, " \t", &save), g->count++)
        {
            g->kinds[g->count] = strcmp(tok, "E") && strcmp(tok, "-") ? 'n' : *tok;
            g->values[g->count] = strtod(tok, NULL);
        }
    }
    fclose(f);
    return 1;
}

/* MDI_INVALID_DEVNO when a device number is unknown, else 1; called with the lock held. */
static int checkDevices(int n, const unsigned *devNos)
{
    int i;
    for (i = 0; i < n; i++)
        if (devNos[i] < 1 || devNos[i] > numGauges)
            return MDI_INVALID_DEVNO;
    return 1;
}

/* Drops the data callback and its device list; called with the lock held. */
static void dropDataCallback(void)
{
    free(dataDevices);
    dataDevices = NULL;
    numDataDevices = 0;
    dataCallback = NULL;
}

static int registered(unsigned devNo)
{
    int i;
    for (i = 0; i < numDataDevices && dataDevices[i] != devNo; i++)
        ;
    return !dataDevices || i < numDataDevices;
}

/* One reading of the given devices, or of all after a tick, then its messages and data callback.
   Called with the lock held; releases it before any callback runs. */
static int readGauges(int n, const unsigned *devNos, int tick)
{
    Message *msgs;
    unsigned *answered;
    double *values;
    int numMsgs = 0, numAnswered = 0, i, result = !initialised ? MDI_FAILURE : tick ? 1 : checkDevices(n, devNos);
    MdiMsgCallback onMsg = msgCallback;
    MdiDataCallback onData = dataCallback;
    void *context = dataContext;
    if (result < 1)
    {
        pthread_mutex_unlock(&lock);
        return result;
    }
    n = tick ? (int)numGauges : n;
    msgs = malloc((n + 1) * sizeof *msgs);
    answered = malloc((n + 1) * sizeof *answered);
    values = malloc((n + 1) * sizeof *values);
    if (tick)
        msgs[numMsgs++] = (Message){ WM_MDI_Tick, 0, (int)numGauges };
    for (i = 0; i < n; i++)
    {
        unsigned devNo = tick ? (unsigned)i + 1 : devNos[i];
        Gauge *g = &gauges[devNo - 1];
        char kind = g->count ? g->kinds[g->next] : '-';
        if (kind == 'n')
            msgs[numMsgs++] = (Message){ WM_MDI_NewMeasVal, devNo, 0 }, g->last = g->values[g->next];
        else if (kind == 'E')
            msgs[numMsgs++] = (Message){ WM_MDI_DeviceError, devNo, ERR_DeviceError1 }, g->last = NO_VAL;
        else
            msgs[numMsgs++] = (Message){ WM_MDI_NoRequestAnswer, devNo, (int)devNo };
        if (g->count)
            g->next = (g->next + 1) % g->count;
        if (kind != '-' && onData && registered(devNo))
        {
            answered[numAnswered] = devNo;
            values[numAnswered++] = g->last;
        }
    }
    pthread_mutex_unlock(&lock);
    for (i = 0; i < numMsgs && onMsg; i++)
        onMsg(msgs[i].msg, msgs[i].devNo, msgs[i].param);
    if (numAnswered)
        onData(numAnswered, answered, values, context);
    free(msgs);
    free(answered);
    free(values);
    return 1;
}

static void *requestLoop(void *unused)
{
    struct timespec due;
    (void)unused;
    clock_gettime(CLOCK_REALTIME, &due);
    pthread_mutex_lock(&lock);
    while (requesting == RUNNING)
    {
        due.tv_nsec += (long)(requestInterval % 1000) * 1000000L;
        due.tv_sec += requestInterval / 1000 + due.tv_nsec / 1000000000L;
        due.tv_nsec %= 1000000000L;
        while (requesting == RUNNING && pthread_cond_timedwait(&wake, &lock, &due) != ETIMEDOUT)
            ;
        if (requesting != RUNNING)
            break;
        readGauges(0, NULL, 1);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

static int initialize(unsigned *NumDevices)
{
    int result = MDI_FAILURE;
    pthread_mutex_lock(&lock);
    if (!initialised && loadGauges())
        initialised = result = 1;
    *NumDevices = result > 0 ? numGauges : 0;
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiInitializeLibrary(unsigned *NumDevices)
{
    return initialize(NumDevices);
}

/* There are no windows here: messages reach the registered message callback, as for MdiInitializeLibrary. */
int MdiInitializeLibraryForWinForms(unsigned *NumDevices)
{
    return initialize(NumDevices);
}

int MdiStopContinuousRequestAllData(void)
{
    pthread_t thread;
    int running;
    pthread_mutex_lock(&lock);
    running = initialised && requesting == RUNNING;
    if (running)
    {
        thread = requester;
        requesting = STOPPING;
        pthread_cond_broadcast(&wake);
    }
    pthread_mutex_unlock(&lock);
    if (!running)
        return MDI_FAILURE;
    pthread_join(thread, NULL);
    pthread_mutex_lock(&lock);
    requesting = IDLE;
    pthread_mutex_unlock(&lock);
    return 1;
}

int MdiStartContinuousRequestAllData(unsigned interval, int par)
{
    int result = MDI_FAILURE;
    (void)par;
    pthread_mutex_lock(&lock);
    if (initialised && requesting == IDLE && interval > 0)
    {
        requestInterval = interval;
        requesting = RUNNING;
        if (pthread_create(&requester, NULL, requestLoop, NULL) == 0)
            result = 1;
        else
            requesting = IDLE;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiFreeLibrary(void)
{
    unsigned i;
    MdiStopContinuousRequestAllData();
    pthread_mutex_lock(&lock);
    if (!initialised)
    {
        pthread_mutex_unlock(&lock);
        return MDI_FAILURE;
    }
    for (i = 0; i < numGauges; i++)
    {
        free(gauges[i].kinds);
        free(gauges[i].values);
    }
    free(gauges);
    gauges = NULL;
    numGauges = 0;
    dropDataCallback();
    msgCallback = NULL;
    initialised = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int MdiGetDevice(unsigned DevNo, sMdiDevice *pDevice)
{
    int result;
    pthread_mutex_lock(&lock);
    result = initialised ? checkDevices(1, &DevNo) : MDI_FAILURE;
    if (result > 0)
        *pDevice = gauges[DevNo - 1].dev;
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiGetVersion(sMdiVersion *pVersion)
{
    static const sMdiVersion version = { { 1, 2, 3, 4 }, { 0, 0, 0, 0 } };
    int result;
    pthread_mutex_lock(&lock);
    result = initialised ? 1 : MDI_FAILURE;
    if (initialised)
        *pVersion = version;
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiPollData(int numDevices, const unsigned *pDevNoArray, double *pData)
{
    int i, result;
    pthread_mutex_lock(&lock);
    result = initialised ? checkDevices(numDevices, pDevNoArray) : MDI_FAILURE;
    for (i = 0; result > 0 && i < numDevices; i++)
        pData[i] = gauges[pDevNoArray[i] - 1].last;
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiRequestData(int numDevices, const unsigned *pDevNoArray)
{
    pthread_mutex_lock(&lock);
    return readGauges(numDevices > 0 ? numDevices : 0, pDevNoArray, 0);
}

int MdiRegisterDataCallback(MdiDataCallback callback_func, int numDevices, const unsigned *pDevNoArray, void *pContext)
{
    int result = MDI_FAILURE;
    pthread_mutex_lock(&lock);
    if (initialised && !dataCallback && callback_func)
        result = pDevNoArray ? checkDevices(numDevices, pDevNoArray) : 1;
    if (result > 0 && pDevNoArray && numDevices > 0)
    {
        dataDevices = malloc(numDevices * sizeof *dataDevices);
        memcpy(dataDevices, pDevNoArray, numDevices * sizeof *dataDevices);
        numDataDevices = numDevices;
    }
    if (result > 0)
    {
        dataCallback = callback_func;
        dataContext = pContext;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiUnregisterDataCallback(MdiDataCallback callback_func)
{
    int result = MDI_FAILURE;
    pthread_mutex_lock(&lock);
    if (initialised && dataCallback && callback_func == dataCallback)
    {
        dropDataCallback();
        result = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiRegisterMsgCallback(MdiMsgCallback callback_func)
{
    int result = MDI_FAILURE;
    pthread_mutex_lock(&lock);
    if (initialised && !msgCallback && callback_func)
    {
        msgCallback = callback_func;
        result = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MdiUnregisterMsgCallback(void)
{
    int result = MDI_FAILURE;
    pthread_mutex_lock(&lock);
    if (initialised && msgCallback)
    {
        msgCallback = NULL;
        result = 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
