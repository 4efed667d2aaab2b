/*
 * Stand-in for the native session recorder of a Linux VDI desktop: the library the Linux agent
 * (006/007) calls through the P/Invoke declarations in SessionRecorderAPI.Helper. The recorder is
 * a device and is not rebuilt; this library reports one made-up session and, once the agent starts
 * recording it, plays the bytes of a file as SR_STREAM_DATA callbacks for each screen (the leading
 * MP4 boxes before the first 'mdat' as header data, possibly empty, the rest as media data), then the stream end
 * of each screen, after which the session logs off.
 *
 * Set through the environment, read by SR_Initialize:
 *   SR_STUB_FILE      the file to play (no file: the streams end at once)
 *   SR_STUB_SCREENS   number of screens (default 1)
 *   SR_STUB_USER, SR_STUB_DOMAIN, SR_STUB_LOCATION ("Internal" or "External"), SR_STUB_CLIENT
 *   SR_STUB_DELAY_MS  pause between media callbacks (default 0)
 * Build: cc -shared -fPIC -pthread -o libSessionRecorder.so SessionRecorder.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { SR_STREAM_DATA = 0, SR_STREAM_END = 1 };
enum { SR_DATA_HEADER = 0, SR_DATA_MEDIA = 1 };
#define SESSION_ID 1
#define PIECE 65536

typedef struct
{
    uint32_t dataType;
    int32_t op_code;
    uint32_t screenId;
    int32_t sessionId;
    uint32_t streamId;
    uint64_t dataBufferLen;
    const void *dataBuffer;
} SessionRecorderDataV1;

typedef struct
{
    int32_t streamEndCode;
} SessionRecorderDatav2Struct;

typedef struct
{
    uint32_t version;
    SessionRecorderDataV1 v1;
    SessionRecorderDatav2Struct v2;
} SessionRecorderDatav2;

typedef struct
{
    char Broker_GatewayHost[256];
    char IP_Address[256];
    char Machine_Name[256];
    char Type[256];
    char Broker_Farm_ID[256];
    char Broker_GatewayLocation[256];
    char Launch_ID[256];
    char Broker_UserName[256];
    char Broker_DomainName[256];
    char Launch_SessionType[256];
    int64_t BlastExtreme_PrimarySession_StartTime;
} BlastSessionInfo;

typedef void (*SR_StreamCallback)(const SessionRecorderDatav2 *data);

static SR_StreamCallback callback;
static BlastSessionInfo session;
static int loggedOn, recording, stopRequested, screens, delayMs;
static char file[4096];
static pthread_t player;

static const char *env(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value && *value ? value : fallback;
}

static void emit(int op, uint32_t type, uint32_t screen, const void *data, uint64_t len, int endCode)
{
    SessionRecorderDatav2 d;
    memset(&d, 0, sizeof d);
    d.version = 2;
    d.v1.dataType = type;
    d.v1.op_code = op;
    d.v1.screenId = screen;
    d.v1.sessionId = SESSION_ID;
    d.v1.dataBuffer = data;
    d.v1.dataBufferLen = len;
    d.v2.streamEndCode = endCode;
    callback(&d);
}

/* Length of the boxes before the first top-level 'mdat', or 0 when the file holds none. */
static long header_length(const unsigned char *buf, long len)
{
    long pos = 0;
    while (pos + 8 <= len)
    {
        uint64_t size = ((uint64_t)buf[pos] << 24) | (buf[pos + 1] << 16) | (buf[pos + 2] << 8) | buf[pos + 3];
        if (memcmp(buf + pos + 4, "mdat", 4) == 0)
            return pos;
        if (size == 1 && pos + 16 <= len)
        {
            size = 0;
            for (int i = 8; i < 16; i++)
                size = (size << 8) | buf[pos + i];
        }
        if (size < 8)
            return 0;
        pos += (long)size;
    }
    return 0;
}

static void *play(void *arg)
{
    (void)arg;
    unsigned char *buf = NULL;
    long len = 0;
    FILE *f = *file ? fopen(file, "rb") : NULL;
    if (f)
    {
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        fseek(f, 0, SEEK_SET);
        buf = malloc(len > 0 ? len : 1);
        len = (long)fread(buf, 1, len, f);
        fclose(f);
    }
    static const unsigned char none = 0;
    long header = header_length(buf, len);
    /* Every stream starts with its header, empty when the file has no MP4 boxes before 'mdat'. */
    for (int s = 0; s < screens; s++)
        emit(SR_STREAM_DATA, SR_DATA_HEADER, s, buf ? buf : &none, header, 0);
    for (long pos = header; pos < len && !stopRequested; pos += PIECE)
    {
        long n = len - pos < PIECE ? len - pos : PIECE;
        for (int s = 0; s < screens; s++)
            emit(SR_STREAM_DATA, SR_DATA_MEDIA, s, buf + pos, n, 0);
        if (delayMs > 0)
            usleep(delayMs * 1000);
    }
    int stopped = stopRequested;
    for (int s = 0; s < screens; s++)
        emit(SR_STREAM_END, SR_DATA_MEDIA, s, NULL, 0, stopped);
    free(buf);
    recording = 0;
    /* A stopped recording leaves the user logged on; a played one ends with the logoff. */
    if (!stopped)
        loggedOn = 0;
    return NULL;
}

int SR_Initialize(SR_StreamCallback cb)
{
    callback = cb;
    memset(&session, 0, sizeof session);
    snprintf(session.Broker_GatewayHost, 256, "%s", "broker.local");
    snprintf(session.IP_Address, 256, "%s", "127.0.0.1");
    snprintf(session.Machine_Name, 256, "%s", env("SR_STUB_CLIENT", "client"));
    snprintf(session.Type, 256, "%s", "Linux");
    snprintf(session.Broker_Farm_ID, 256, "%s", "pool");
    snprintf(session.Broker_GatewayLocation, 256, "%s", env("SR_STUB_LOCATION", "Internal"));
    snprintf(session.Launch_ID, 256, "%s", "desktop");
    snprintf(session.Broker_UserName, 256, "%s", env("SR_STUB_USER", "root"));
    snprintf(session.Broker_DomainName, 256, "%s", env("SR_STUB_DOMAIN", ""));
    snprintf(session.Launch_SessionType, 256, "%s", "DESKTOP");
    session.BlastExtreme_PrimarySession_StartTime = (int64_t)time(NULL);
    snprintf(file, sizeof file, "%s", env("SR_STUB_FILE", ""));
    screens = atoi(env("SR_STUB_SCREENS", "1"));
    delayMs = atoi(env("SR_STUB_DELAY_MS", "0"));
    loggedOn = 1;
    return 0;
}

int SR_GetSessions(int32_t *ids, int32_t max)
{
    if (!loggedOn || max < 1)
        return 0;
    ids[0] = SESSION_ID;
    return 1;
}

int SR_GetSessionInfo(int32_t sessionId, BlastSessionInfo *info)
{
    if (!loggedOn || sessionId != SESSION_ID)
        return -1;
    *info = session;
    return 0;
}

int SR_StartRecording(int32_t sessionId)
{
    if (!loggedOn || sessionId != SESSION_ID || recording || !callback)
        return -1;
    if (player)
        pthread_join(player, NULL);
    recording = 1;
    stopRequested = 0;
    return pthread_create(&player, NULL, play, NULL) == 0 ? 0 : -1;
}

int SR_StopRecording(int32_t sessionId)
{
    if (sessionId != SESSION_ID || !recording)
        return -1;
    stopRequested = 1;
    return 0;
}

void SR_Shutdown(void)
{
    stopRequested = 1;
    if (player)
        pthread_join(player, NULL);
    player = 0;
    callback = NULL;
}
