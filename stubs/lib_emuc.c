/*
 * Stand-in for the EMUC CAN device and its library lib_emuc.dll, so that EMUC_Sample runs on
 * machines that have neither. It is not the vendor's library: it holds only the functions that
 * Program.cs calls, written from their callers.
 *
 * The device sits on the port named by the environment variable EMUC_PORT; with it unset no port
 * opens. Its two channels are wired to one bus: a frame sent on one channel goes into the other
 * channel's receive FIFO.
 *
 * Build: gcc -shared -fPIC -pthread -o lib_emuc.dll.so lib_emuc.c
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define FIFO_SIZE 64

typedef struct
{
    char fw[16];
    char api[16];
} VER_INFO;

typedef struct
{
    int com_port;
    int channel;
    int mod;
    int rtr;
    int dlc;
    unsigned char id[4];
    unsigned char data[8];
} DATA_INFO;

static int open_port = 0;

/* receive FIFO of channel 1 and channel 2; a frame sent to a full FIFO is lost */
static DATA_INFO fifo[2][FIFO_SIZE];
static int head[2];
static int count[2];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;

int EMUCOpenDevice(int port)
{
    const char *dev = getenv("EMUC_PORT");

    if (dev == NULL || atoi(dev) != port)
        return 1;
    open_port = port;
    return 0;
}

void EMUCCloseDevice(int port)
{
    if (port == open_port)
        open_port = 0;
}

int EMUCShowVer(int port, VER_INFO *ver)
{
    if (port != open_port)
        return 1;
    strcpy(ver->fw, "STUB FW 1.0");
    strcpy(ver->api, "STUB API 1.0");
    return 0;
}

int EMUCSend(DATA_INFO *info)
{
    int to;

    if (info->com_port != open_port || info->channel < 1 || info->channel > 2)
        return 1;

    /* channel 1 feeds channel 2's FIFO (index 1) and channel 2 feeds channel 1's (index 0) */
    to = 2 - info->channel;
    pthread_mutex_lock(&lock);
    if (count[to] < FIFO_SIZE)
    {
        fifo[to][(head[to] + count[to]) % FIFO_SIZE] = *info;
        count[to]++;
        pthread_cond_broadcast(&arrived);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

int EMUCReceiveNonblock(DATA_INFO *info, int cnt, unsigned int interval)
{
    struct timespec until;
    DATA_INFO *frame;
    int from;
    int n = 0;

    if (info[0].com_port != open_port || info[0].channel < 1 || info[0].channel > 2)
        return 0;
    from = info[0].channel - 1;

    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += interval / 1000;
    until.tv_nsec += (long)(interval % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L)
    {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    while (count[from] == 0 && pthread_cond_timedwait(&arrived, &lock, &until) == 0)
        ;
    for (; n < cnt && count[from] > 0; n++)
    {
        frame = &fifo[from][head[from]];
        head[from] = (head[from] + 1) % FIFO_SIZE;
        count[from]--;

        /* only what the frame carries: bytes past dlc keep what the slot held */
        info[n].mod = frame->mod;
        info[n].rtr = frame->rtr;
        info[n].dlc = frame->dlc;
        memcpy(info[n].id, frame->id, sizeof frame->id);
        memcpy(info[n].data, frame->data, (unsigned)frame->dlc > 8 ? 8 : frame->dlc);
    }
    pthread_mutex_unlock(&lock);
    return n;
}
