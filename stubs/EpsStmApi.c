/*
 * A plain stand-in for the device library EpsStmApiA64.dll, which is not on these machines.
 * Written from LibWrapper's declarations alone; it is not the maker's library.
 * It simulates one device per open handle. The port name is also the path of a file that
 * stands for the document inserted in the device: no such file, no document.
 * Every call returns the numbers of the C# ErrorCode.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum
{
    SUCCESS = 0, ERR_PARAM = -1, ERR_HANDLE = -2, ERR_OPENED = -3, ERR_LOCKED = -4,
    ERR_NOT_FOUND = -5, ERR_NO_DOCUMENT = -6, ERR_BUFFER = -7, ERR_FULL = -8, ERR_DISABLED = -9
};

/* Status word (BiGetStatus) and extended status (BiGetExtendStatus) */
#define ASB_DOCUMENT 0x01
#define ASB_LOCKED 0x02
#define ASB_ERROR 0x04
#define ASB_DRAWER_OPEN 0x08
#define ASB_POWER_OFF 0x10
#define EXT_PAPER_CHANGE 0x01
#define EXT_SHEET_PRESENTED 0x02

/* Counters, by the number that BiGetCounter and BiResetCounter take */
enum { CNT_PRINT = 1, CNT_STAMP, CNT_EJECT, CNT_DRAWER, CNT_MICR, CNT_SCAN, CNT_LAST };

/* Cartridges, by InkType */
enum { INK_BLACK = 1, INK_RED = 2 };
#define INK_NEAR_END 20

#define MAX_DEVICES 64

typedef int (*Callback)(int, const char *);
typedef short (*InkCallback)(short, const char *);
typedef int (*BatteryCallback)(uint8_t, uint8_t, const char *);
typedef int (*PresenterCallback)(uint8_t, const char *);

typedef struct
{
    int handle;
    char port[256];
    int locked, error, drawerOpen, paperChange, presented, powerOff;
    uint16_t monInterval[3], readWaitTimeout;
    uint8_t etherEchoCount, presenterTimeout, presenterOption, autoPowerOff, battery;
    uint32_t etherEchoTimeout;
    uint8_t ink[3];
    int counter[CNT_LAST];
    void *statusBack, *inkBack, *batteryBack, *presenterBack;
} Device;

static Device g_devices[MAX_DEVICES];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_lastHandle;
static uint8_t g_defaultEchoCount;
static uint16_t g_defaultEchoTimeout;

static Device *find(int handle)
{
    Device *found = NULL;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_DEVICES && handle > 0; i++)
    {
        if (g_devices[i].handle == handle)
        {
            found = &g_devices[i];
        }
    }
    pthread_mutex_unlock(&g_lock);
    return found;
}

#define DEVICE Device *d = find(iHandle); if (!d) return ERR_HANDLE

/* Reads a whole file; NULL when there is none. */
static uint8_t *readFile(const char *path, int *size)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    *size = (int)ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t *data = malloc(*size + 1);
    *size = (int)fread(data, 1, *size, f);
    data[*size] = 0;
    fclose(f);
    return data;
}

static int hasDocument(Device *d)
{
    int size;
    uint8_t *data = readFile(d->port, &size);
    free(data);
    return data != NULL;
}

static int status(Device *d)
{
    return (hasDocument(d) ? ASB_DOCUMENT : 0) | (d->locked ? ASB_LOCKED : 0) | (d->error ? ASB_ERROR : 0)
        | (d->drawerOpen ? ASB_DRAWER_OPEN : 0) | (d->powerOff ? ASB_POWER_OFF : 0);
}

/* A job that needs a document and finds none leaves the device in error. */
#define NEED_DOCUMENT if (!hasDocument(d)) { d->error = 1; return ERR_NO_DOCUMENT; }

/* Copies length bytes into a buffer of *room bytes: too small is an error; *room becomes what was written. */
static int copyOut(void *buffer, int *room, const void *data, int length)
{
    if (*room < length)
    {
        *room = 0;
        return ERR_BUFFER;
    }
    memcpy(buffer, data, length);
    *room = length;
    return SUCCESS;
}

/* The device answers what it is sent, with a null terminator when asked. */
static int answer(const uint8_t *sent, int length, int *readLen, void *readBuff, int nullTerminate)
{
    uint8_t *reply = malloc(length + 1);
    memcpy(reply, sent, length);
    reply[length] = 0;
    int ret = copyOut(readBuff, readLen, reply, length + (nullTerminate ? 1 : 0));
    free(reply);
    return ret;
}

static int forget(void **callback)
{
    if (!*callback)
    {
        return ERR_NOT_FOUND;
    }
    *callback = NULL;
    return SUCCESS;
}

int BiOpenMonPrinter(int nType, const char *pName)
{
    (void)nType;
    if (!pName || !*pName || strlen(pName) >= sizeof(g_devices[0].port))
    {
        return ERR_PARAM;
    }
    int ret = ERR_FULL;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_DEVICES; i++)
    {
        if (g_devices[i].handle && strcmp(g_devices[i].port, pName) == 0)
        {
            ret = ERR_OPENED;
            break;
        }
    }
    for (int i = 0; i < MAX_DEVICES && ret == ERR_FULL; i++)
    {
        Device *d = &g_devices[i];
        if (!d->handle)
        {
            memset(d, 0, sizeof(*d));
            d->handle = ret = ++g_lastHandle;
            strcpy(d->port, pName);
            d->ink[INK_BLACK] = d->ink[INK_RED] = d->battery = 100;
            d->etherEchoCount = g_defaultEchoCount;
            d->etherEchoTimeout = g_defaultEchoTimeout;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return ret;
}

int BiCloseMonPrinter(int iHandle)
{
    DEVICE;
    pthread_mutex_lock(&g_lock);
    d->handle = 0;
    pthread_mutex_unlock(&g_lock);
    return SUCCESS;
}

int BiLockPrinter(int iHandle, int timeout)
{
    DEVICE;
    (void)timeout;
    if (d->locked)
    {
        return ERR_LOCKED;
    }
    d->locked = 1;
    return SUCCESS;
}

int BiUnlockPrinter(int iHandle)
{
    DEVICE;
    d->locked = 0;
    return SUCCESS;
}

int BiSetMonInterval(int iHandle, uint16_t wNoPrnInterval, uint16_t wPrnInterval)
{
    DEVICE;
    d->monInterval[0] = wNoPrnInterval;
    d->monInterval[1] = wPrnInterval;
    return SUCCESS;
}

int BiSetMonEtherInterval(int iHandle, uint16_t wEtherInterval)
{
    DEVICE;
    d->monInterval[2] = wEtherInterval;
    return SUCCESS;
}

int BiDirectIOEx(int iHandle, int writeLen, const uint8_t *writeCmd, int *readLen, void *readBuff, int timeout,
    int nullTerminate, uint8_t option)
{
    DEVICE;
    (void)timeout;
    (void)option;
    if (writeLen < 0 || (writeLen && !writeCmd))
    {
        return ERR_PARAM;
    }
    return answer(writeCmd, writeLen, readLen, readBuff, nullTerminate);
}

int BiResetPrinter(int iHandle)
{
    DEVICE;
    d->error = d->paperChange = d->drawerOpen = 0;
    return SUCCESS;
}

int BiForceResetPrinter(int iHandle)
{
    DEVICE;
    d->locked = 0;
    return BiResetPrinter(iHandle);
}

int BiStampImprint(int iHandle)
{
    DEVICE;
    NEED_DOCUMENT;
    if (d->ink[INK_RED])
    {
        d->ink[INK_RED]--;
    }
    d->counter[CNT_STAMP]++;
    return SUCCESS;
}

int BiCancelError(int iHandle)
{
    DEVICE;
    d->error = 0;
    return SUCCESS;
}

int BiGetType(int iHandle, uint8_t *typeid, uint8_t *font, uint8_t *exrom, uint8_t *euspecial)
{
    DEVICE;
    *typeid = 0x2A;
    *font = 1;
    *exrom = 0;
    *euspecial = 0;
    return SUCCESS;
}

/* 0: online; 1: an error stops the device; 2: powered off */
int BiGetOfflineCode(int iHandle, uint8_t *offlinecode)
{
    DEVICE;
    *offlinecode = d->error ? 1 : d->powerOff ? 2 : 0;
    return SUCCESS;
}

int BiGetStatus(int iHandle, int *asb)
{
    DEVICE;
    *asb = status(d);
    return SUCCESS;
}

int BiGetExtendStatus(int iHandle, int16_t *extendasb)
{
    DEVICE;
    *extendasb = (d->paperChange ? EXT_PAPER_CHANGE : 0) | (d->presented ? EXT_SHEET_PRESENTED : 0);
    return SUCCESS;
}

int BiGetRealStatus(int iHandle, int *asb)
{
    return BiGetStatus(iHandle, asb);
}

int BiSetStatusBackFunctionEx(int iHandle, Callback callback)
{
    DEVICE;
    if (!callback)
    {
        return ERR_PARAM;
    }
    d->statusBack = (void *)callback;
    callback(status(d), d->port);
    return SUCCESS;
}

int BiCancelStatusBack(int iHandle)
{
    DEVICE;
    return forget(&d->statusBack);
}

/* The ink status is the level of the black cartridge, in percent. */
int BiGetInkStatus(int iHandle, int16_t *Status)
{
    DEVICE;
    *Status = d->ink[INK_BLACK];
    return SUCCESS;
}

/* The record as InkInfo lays it out: level, date[5], type, model[32], maker[32]; 71 bytes */
int BiGetInkInformation(int iHandle, uint8_t *pstInkInfo)
{
    DEVICE;
    uint8_t type = pstInkInfo[6];
    if (type != INK_BLACK && type != INK_RED)
    {
        return ERR_PARAM;
    }
    memset(pstInkInfo, 0, 71);
    pstInkInfo[0] = d->ink[type];
    strcpy((char *)pstInkInfo + 1, type == INK_BLACK ? "2609" : "2611");
    pstInkInfo[6] = type;
    strcpy((char *)pstInkInfo + 7, type == INK_BLACK ? "SI-CART-K" : "SI-CART-R");
    strcpy((char *)pstInkInfo + 39, "STAND-IN INK");
    return SUCCESS;
}

/* One byte a cartridge, black then red: 0 fine, 1 near its end, 2 empty */
int BiGetInkCartridgeStatus(int iHandle, uint8_t *pstInkStatus)
{
    DEVICE;
    for (int type = INK_BLACK; type <= INK_RED; type++)
    {
        pstInkStatus[type - 1] = d->ink[type] == 0 ? 2 : d->ink[type] < INK_NEAR_END ? 1 : 0;
    }
    return SUCCESS;
}

int BiSetInkStatusBackFunctionEx(int iHandle, InkCallback callback)
{
    DEVICE;
    if (!callback)
    {
        return ERR_PARAM;
    }
    d->inkBack = (void *)callback;
    callback(d->ink[INK_BLACK], d->port);
    return SUCCESS;
}

int BiCancelInkStatusBack(int iHandle)
{
    DEVICE;
    return forget(&d->inkBack);
}

/* Power status 1: on, 0: off; battery status: its charge in percent */
int BiGetBatteryStatus(int iHandle, uint8_t *lpbPowerStatus, uint8_t *lpbBatteryStatus)
{
    DEVICE;
    *lpbPowerStatus = !d->powerOff;
    *lpbBatteryStatus = d->battery;
    return SUCCESS;
}

int BiSetBatteryStatusBackFunctionEx(int iHandle, BatteryCallback callback)
{
    DEVICE;
    if (!callback)
    {
        return ERR_PARAM;
    }
    d->batteryBack = (void *)callback;
    callback(!d->powerOff, d->battery, d->port);
    return SUCCESS;
}

int BiCancelBatteryStatusBack(int iHandle)
{
    DEVICE;
    return forget(&d->batteryBack);
}

/* The presenter event is 1 while an ejected sheet waits in the presenter, else 0. */
int BiSetPresenterEventBackFunctionEx(int iHandle, PresenterCallback callback)
{
    DEVICE;
    if (!callback)
    {
        return ERR_PARAM;
    }
    d->presenterBack = (void *)callback;
    callback((uint8_t)d->presented, d->port);
    return SUCCESS;
}

int BiCancelPresenterEventBack(int iHandle)
{
    DEVICE;
    return forget(&d->presenterBack);
}

int BiSetPresenterTimeOut(int iHandle, uint8_t timeout, uint8_t option)
{
    DEVICE;
    d->presenterTimeout = timeout;
    d->presenterOption = option;
    return SUCCESS;
}

/* Mode 0 sets the time, mode 1 reads it back. */
int BiAutoPowerOffTime(int iHandle, uint8_t bMode, uint8_t *lpbTime)
{
    DEVICE;
    if (bMode > 1)
    {
        return ERR_PARAM;
    }
    if (bMode == 0)
    {
        d->autoPowerOff = *lpbTime;
    }
    *lpbTime = d->autoPowerOff;
    return SUCCESS;
}

int BiPowerOff(int iHandle)
{
    DEVICE;
    d->powerOff = 1;
    return SUCCESS;
}

/* Prints on the document with black ink; result 0 when printed, 1 when the cartridge is empty */
int BiCheckPrint(int iHandle, uint8_t *result)
{
    DEVICE;
    *result = 1;
    NEED_DOCUMENT;
    if (d->ink[INK_BLACK])
    {
        d->ink[INK_BLACK]--;
        d->counter[CNT_PRINT]++;
        *result = 0;
    }
    return SUCCESS;
}

int BiEjectSheet(int iHandle)
{
    DEVICE;
    NEED_DOCUMENT;
    d->presented = 1;
    d->counter[CNT_EJECT]++;
    return SUCCESS;
}

int BiGetCounter(int iHandle, uint8_t readno, int *readcounter)
{
    DEVICE;
    *readcounter = 0;
    if (readno < CNT_PRINT || readno >= CNT_LAST)
    {
        return ERR_PARAM;
    }
    *readcounter = d->counter[readno];
    return SUCCESS;
}

int BiResetCounter(int iHandle, uint8_t writeno)
{
    DEVICE;
    if (writeno < CNT_PRINT || writeno >= CNT_LAST)
    {
        return ERR_PARAM;
    }
    d->counter[writeno] = 0;
    return SUCCESS;
}

int BiGetPrnCapability(int iHandle, uint8_t prnID, uint8_t *pBuffSize, void *pBuff)
{
    DEVICE;
    char capability[64];
    int room = *pBuffSize;
    int length = snprintf(capability, sizeof(capability), "ID%u MICR SCAN STAMP DRAWER", prnID);
    int ret = copyOut(pBuff, &room, capability, length);
    *pBuffSize = (uint8_t)room;
    return ret;
}

int BiOpenDrawer(int iHandle, uint8_t drawer, uint8_t pulse)
{
    DEVICE;
    (void)drawer;
    (void)pulse;
    d->drawerOpen = 1;
    d->counter[CNT_DRAWER]++;
    return SUCCESS;
}

int BiPreparePaperChange(int iHandle)
{
    DEVICE;
    d->paperChange = 1;
    return SUCCESS;
}

int BiRetractSheet(int iHandle)
{
    DEVICE;
    d->presented = 0;
    return SUCCESS;
}

int BiSendDataFile(int iHandle, const char *lpcFileName)
{
    DEVICE;
    int size;
    uint8_t *data = readFile(lpcFileName, &size);
    if (!data)
    {
        return ERR_NOT_FOUND;
    }
    free(data);
    return SUCCESS;
}

/* Sends the command held in the file lpcCmdName; the answer is read into the buffer and saved
   in the file lpcReadName when one is named. */
int BiDirectSendRead(int iHandle, const char *lpcCmdName, const char *lpcReadName, int *lpdwLength, void *lpbReadBuf,
    int dwTimeout, int blNullTerminate)
{
    DEVICE;
    (void)dwTimeout;
    int size;
    uint8_t *command = readFile(lpcCmdName, &size);
    if (!command)
    {
        return ERR_NOT_FOUND;
    }
    int ret = answer(command, size, lpdwLength, lpbReadBuf, blNullTerminate);
    FILE *f = ret == SUCCESS && lpcReadName && *lpcReadName ? fopen(lpcReadName, "wb") : NULL;
    if (f)
    {
        fwrite(command, 1, size, f);
        fclose(f);
    }
    free(command);
    return ret;
}

/* The echo settings that devices opened later start with */
int BiSetDefaultEchoTime(uint8_t Count, uint16_t Timeout)
{
    g_defaultEchoCount = Count;
    g_defaultEchoTimeout = Timeout;
    return SUCCESS;
}

int BiSetEtherEchoTime(int iHandle, uint8_t Count, uint32_t Timeout)
{
    DEVICE;
    d->etherEchoCount = Count;
    d->etherEchoTimeout = Timeout;
    return SUCCESS;
}

int BiSetReadWaitTimeOut(int iHandle, uint16_t wTimeOut)
{
    DEVICE;
    d->readWaitTimeout = wTimeOut;
    return SUCCESS;
}
