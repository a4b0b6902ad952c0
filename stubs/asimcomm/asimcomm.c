/*
 * Stand-in for asimcomm.dll, the native serial-bus driver, and for the detectors on the bus.
 * Built as libasimcomm.so, which Mono loads for DllImport("asimcomm.dll"). It holds only the
 * entry points that ELMEVOCommDLL's callers use, and simulates detectors that answer the
 * flash-loader protocol. It is set by environment variables, read when a port is opened:
 *   ASIMCOMM_PORTS      COM numbers offered, e.g. "1,3" (unset: "1", empty: none)
 *   ASIMCOMM_DETECTORS  "address:hwid:fldid:codekeyid,...", e.g. "3:0x1230:2:0,5:0x1240:2:0"
 *   ASIMCOMM_DROP       a packet number the detectors miss the first time it is sent
 *   ASIMCOMM_FLASH      a folder; at RUNPROGRAM each erased detector writes <address>.txt there
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ELMEVO_ERR_PORT -4
#define ELMEVO_ERR_MEM -10
#define ELMEVO_ERR_CHKSUM -21
#define ELMEVO_ERR_RECVTIMEOUT -24

#define CMD_CHECKFLD 0x01
#define CMD_ERASE 0x02
#define CMD_SENDDATA 0x03
#define CMD_CHECKFRAMES 0x04
#define CMD_RUNPROGRAM 0x05

#define MEMSIZE 0x1000000 /* the frames carry a 3-byte offset */
#define MAXPACKETS 0x10000 /* and a 2-byte packet number */

typedef struct {
    int address;
    unsigned hwid, fldid, codekeyid;
    int erased;
    unsigned char *image; /* MEMSIZE bytes */
    unsigned char *held; /* MEMSIZE flags: the byte was written */
    long low, high; /* the written range, empty when low > high */
    unsigned char received[MAXPACKETS];
} Detector;

static Detector *detectors[256];
static int detectorCount;
static long dropPacket = -1;

static unsigned portMask(void)
{
    const char *ports = getenv("ASIMCOMM_PORTS");
    unsigned mask = 0;
    char *end;
    if (ports == NULL)
        ports = "1";
    while (*ports) {
        long n = strtol(ports, &end, 10);
        if (end == ports) {
            ports++;
            continue;
        }
        if (n >= 1 && n <= 32)
            mask |= 1u << (n - 1);
        ports = end;
    }
    return mask;
}

static void freeBus(void)
{
    int i;
    for (i = 0; i < detectorCount; i++) {
        free(detectors[i]->image);
        free(detectors[i]->held);
        free(detectors[i]);
    }
    detectorCount = 0;
}

static void loadBus(void)
{
    const char *s = getenv("ASIMCOMM_DETECTORS");
    const char *drop = getenv("ASIMCOMM_DROP");
    char *end;
    freeBus();
    dropPacket = (drop && *drop) ? strtol(drop, NULL, 0) : -1;
    while (s && *s && detectorCount < 256) {
        unsigned v[4];
        int i;
        for (i = 0; i < 4; i++) {
            v[i] = (unsigned)strtoul(s, &end, 0);
            s = (*end == ':') ? end + 1 : end;
        }
        Detector *d = calloc(1, sizeof(Detector));
        d->address = v[0];
        d->hwid = v[1];
        d->fldid = v[2];
        d->codekeyid = v[3];
        detectors[detectorCount++] = d;
        while (*s && *s != ',')
            s++;
        if (*s == ',')
            s++;
    }
}

/* The CRC that FlashLoaderFrame uses: key 0x8003, two zero bytes put in at the end. */
static unsigned short crc(const unsigned char *data, int len)
{
    unsigned short code = 0;
    int i, j;
    for (i = 0; i < len + 2; i++) {
        unsigned short entry = (unsigned short)(((code >> 8) ^ (i < len ? data[i] : 0)) << 8);
        for (j = 0; j < 8; j++)
            entry = (unsigned short)((entry & 0x8000) ? (entry << 1) ^ 0x8003 : entry << 1);
        code = (unsigned short)((code << 8) ^ entry);
    }
    return code;
}

/* A frame is 0xFF, address, command, payload size, payload, then one checksum byte
   (ElmevoFrame) or two (FlashLoaderFrame). */
static int checkFrame(const unsigned char *f, int len)
{
    int i;
    if (len < 5 || f[0] != 0xFF)
        return 0;
    if (len == 4 + f[3] + 1) {
        unsigned char sum = 0xFF;
        for (i = 1; i < len - 1; i++)
            sum += f[i];
        return sum == f[len - 1];
    }
    if (len == 4 + f[3] + 2) {
        unsigned short c = crc(f + 2, len - 4);
        return f[len - 2] == (c >> 8) && f[len - 1] == (c & 0xFF);
    }
    return 0;
}

static int reply(const Detector *d, unsigned char command, const unsigned char *payload, int size,
                 unsigned char *buf, int bufLen)
{
    unsigned short c;
    if (6 + size > bufLen)
        return ELMEVO_ERR_MEM;
    buf[0] = 0xFF;
    buf[1] = (unsigned char)d->address;
    buf[2] = command;
    buf[3] = (unsigned char)size;
    memcpy(buf + 4, payload, size);
    c = crc(buf + 2, size + 2);
    buf[4 + size] = (unsigned char)(c >> 8);
    buf[5 + size] = (unsigned char)c;
    return 6 + size;
}

static int erase(Detector *d)
{
    if (d->image == NULL) {
        d->image = calloc(MEMSIZE, 1);
        d->held = calloc(MEMSIZE, 1);
        if (d->image == NULL || d->held == NULL)
            return ELMEVO_ERR_MEM;
    }
    else if (d->low <= d->high)
        memset(d->held + d->low, 0, d->high - d->low + 1);
    d->low = MEMSIZE;
    d->high = -1;
    memset(d->received, 0, sizeof d->received);
    d->erased = 1;
    return 0;
}

static void store(Detector *d, const unsigned char *p, int size)
{
    int packet = (p[0] << 8) | p[1];
    long offset = ((long)p[2] << 16) | (p[3] << 8) | p[4];
    int i;
    for (i = 5; i < size && offset < MEMSIZE; i++, offset++) {
        d->image[offset] = p[i];
        d->held[offset] = 1;
        if (offset < d->low)
            d->low = offset;
        if (offset > d->high)
            d->high = offset;
    }
    d->received[packet] = 1;
}

/* Writes what the detector holds in TI-Text form: "@hhhh", then up to 16 bytes a line. */
static void writeFlash(const Detector *d)
{
    const char *dir = getenv("ASIMCOMM_FLASH");
    char path[4096], tmp[4100];
    FILE *f;
    long a;
    int line = 0, inBlock = 0;
    if (dir == NULL || *dir == 0)
        return;
    snprintf(path, sizeof path, "%s/%d.txt", dir, d->address);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    f = fopen(tmp, "w");
    if (f == NULL)
        return;
    for (a = d->low; a <= d->high; a++) {
        if (!d->held[a]) {
            inBlock = 0;
            continue;
        }
        if (!inBlock) {
            if (line)
                fputc('\n', f);
            fprintf(f, "@%04lX\n", a);
            line = 0;
            inBlock = 1;
        }
        if (line == 16) {
            fputc('\n', f);
            line = 0;
        }
        fprintf(f, line ? " %02X" : "%02X", d->image[a]);
        line++;
    }
    if (line)
        fputc('\n', f);
    fputs("q\n", f);
    fclose(f);
    rename(tmp, path); /* the file appears whole */
}

/* Hands one frame to the detectors; a detector that answers writes its reply to buf. */
static int transfer(const unsigned char *f, int len, unsigned char *buf, int bufLen)
{
    int address, command, size, i, result = ELMEVO_ERR_RECVTIMEOUT;
    const unsigned char *p;
    if (!checkFrame(f, len))
        return ELMEVO_ERR_CHKSUM;
    address = f[1];
    command = f[2];
    size = f[3];
    p = f + 4;
    if (len == 4 + size + 1)
        return 0; /* ElmevoFrame: Init */
    if (command == CMD_SENDDATA && size >= 5 && dropPacket == ((p[0] << 8) | p[1])) {
        dropPacket = -1; /* missed once */
        return 0;
    }
    for (i = 0; i < detectorCount; i++) {
        Detector *d = detectors[i];
        if (address != 0 && address != d->address)
            continue;
        switch (command) {
        case CMD_CHECKFLD:
            if (address != 0 && buf != NULL) {
                unsigned char id[4] = { (unsigned char)(d->hwid >> 8), (unsigned char)d->hwid,
                                        (unsigned char)d->fldid, (unsigned char)d->codekeyid };
                result = reply(d, CMD_CHECKFLD, id, 4, buf, bufLen);
            }
            break;
        case CMD_ERASE:
            if (erase(d) < 0)
                return ELMEVO_ERR_MEM;
            break;
        case CMD_SENDDATA:
            if (d->erased && size >= 5)
                store(d, p, size);
            break;
        case CMD_CHECKFRAMES:
            if (address != 0 && size >= 2 && buf != NULL) {
                /* The count of packets below n that it holds, then the missing ones; as many
                   as fit the caller's buffer, at most 126. */
                unsigned char out[254];
                int n = (p[0] << 8) | p[1], count = 0, listed = 0, k;
                int most = (bufLen - 8) / 2 < 126 ? (bufLen - 8) / 2 : 126;
                for (k = 0; k < n; k++) {
                    if (d->received[k])
                        count++;
                    else if (listed < most) {
                        out[2 + 2 * listed] = (unsigned char)(k >> 8);
                        out[3 + 2 * listed] = (unsigned char)k;
                        listed++;
                    }
                }
                out[0] = (unsigned char)(count >> 8);
                out[1] = (unsigned char)count;
                result = reply(d, CMD_CHECKFRAMES, out, 2 + 2 * listed, buf, bufLen);
            }
            break;
        case CMD_RUNPROGRAM:
            if (d->erased)
                writeFlash(d);
            break;
        default: /* WAIT, STOPWATCHDOG */
            break;
        }
    }
    return (buf == NULL) ? 0 : result;
}

void AC_EnumPorts(unsigned *ports, unsigned *inuse)
{
    *ports = portMask();
    *inuse = 0;
}

int AC_OpenPort(int *portHandle, int portNumber, int inbuf, int outbuf, int baudRate, int rts,
                int parity)
{
    if (portNumber < 1 || portNumber > 32 || !(portMask() & (1u << (portNumber - 1))))
        return ELMEVO_ERR_PORT;
    loadBus();
    *portHandle = portNumber;
    return 0;
}

int AC_ClosePort(int portHandle)
{
    return 0;
}

int AC_send(int portHandle, const unsigned char *sendBuf, int sendBufLen, int sendTimeout)
{
    int r = transfer(sendBuf, sendBufLen, NULL, 0);
    return r < 0 ? r : sendBufLen;
}

int AC_sendrecv(int portHandle, const unsigned char *sendBuf, int sendBufLen, unsigned char *recvBuf,
                int recvBufLen, int sendTimeout, int recvTimeout)
{
    return transfer(sendBuf, sendBufLen, recvBuf, recvBufLen);
}
