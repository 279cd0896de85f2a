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
#define MAX_IMAGES 16
#define SCAN_CAPACITY (1 << 20)
#define SCN_CROP_AREAS 8
#define ESCN_CROP_AREAS 4
#define ESCN_STORE 8
#define MICR_LOADED 0x01
#define MICR_DATA 0x02
#define MF_EJECT 0

typedef int (*Callback)(int, const char *);
typedef short (*InkCallback)(short, const char *);
typedef int (*BatteryCallback)(uint8_t, uint8_t, const char *);
typedef int (*PresenterCallback)(uint8_t, const char *);
typedef int (*ReadCallback)(const char *);

/* Where a read-back writes its result before it calls back */
typedef struct
{
    void *callback, *size;
    uint8_t *buff, *xSize, *result, *detail;
} ReadBack;

typedef struct
{
    uint16_t id;
    int size;
    uint8_t *data;
} Image;

typedef struct
{
    int index;
    char id[64], tag[64];
    uint8_t cropArea;
    int size;
    uint8_t *data;
} StoredImage;

/* The MF record as MFBase lays it out (Pack = 1) */
typedef struct __attribute__((packed))
{
    int32_t iSize, iVersion, iRet;
    uint32_t dwNotifyType;
    int32_t dwTimeout;
    int32_t *lphNotifyEvent;
    void *hProgressWnd;
    uint16_t wErrorEject;
    uint8_t bBuzzerHz[3], bBuzzerCount[3], bUseNVMemory;
    char cPortName[256];
    uint16_t wSuccessEject;
} MfBase;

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
    int32_t event;
    /* MICR */
    char micr[256];
    int micrStatus;
    uint8_t micrFont, dataHandling[3];
    ReadBack micrBack;
    /* Scanner */
    int clumped, lastScan;
    uint8_t imageFormat, colorDepth, color, exOption, scanArea[4], face, unit;
    int8_t threshold;
    uint8_t scnCrop[SCN_CROP_AREAS][5];
    Image images[MAX_IMAGES];
    ReadBack scanBack;
    /* Image storage */
    uint8_t autoSize, rotate, escnCropDefined[ESCN_CROP_AREAS + 1];
    uint16_t cutSize, documentSize[2];
    StoredImage stored[ESCN_STORE];
} Device;

static Device g_devices[MAX_DEVICES];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_lastHandle;
static uint8_t g_defaultEchoCount;
static uint16_t g_defaultEchoTimeout;
static uint8_t g_escnStoreType;

static Device *find(int handle)
{
    Device *found = NULL;
    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < MAX_DEVICES && handle > 0; i++)
        if (g_devices[i].handle == handle) found = &g_devices[i];
    pthread_mutex_unlock(&g_lock);
    return found;
}

#define DEVICE Device *d = find(iHandle); if (!d) return ERR_HANDLE

/* Reads a whole file; NULL when there is none. */
static uint8_t *readFile(const char *path, int *size)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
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
static int noDocument(Device *d)
{
    d->error = 1;
    return ERR_NO_DOCUMENT;
}

#define NEED_DOCUMENT if (!hasDocument(d)) return noDocument(d)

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

/* Keeps a callback and calls it once, at once, with the current value and the port name. */
#define REGISTER(slot, ...) DEVICE; if (!callback) return ERR_PARAM; d->slot = (void *)callback; callback(__VA_ARGS__); \
    return SUCCESS

/* A call that only stores or gives back values of the device */
#define STORE(call, params, ...) int call params { DEVICE; __VA_ARGS__; return SUCCESS; }

/* Forgets a callback; with none registered it is an error. */
#define CANCEL(call, slot) int call(int iHandle) { DEVICE; return forget(&d->slot); }

static int forget(void **callback)
{
    if (!*callback) return ERR_NOT_FOUND;
    *callback = NULL;
    return SUCCESS;
}

int BiOpenMonPrinter(int nType, const char *pName)
{
    if (!pName || !*pName || strlen(pName) >= sizeof(g_devices[0].port)) return ERR_PARAM;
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
            d->event = 0x4000 + d->handle;
            d->scanArea[2] = d->scanArea[3] = 200;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return ret;
}

int BiCloseMonPrinter(int iHandle)
{
    DEVICE;
    for (int i = 0; i < MAX_IMAGES; i++)
        free(d->images[i].data);
    for (int i = 0; i < ESCN_STORE; i++)
        free(d->stored[i].data);
    pthread_mutex_lock(&g_lock);
    d->handle = 0;
    pthread_mutex_unlock(&g_lock);
    return SUCCESS;
}

int BiLockPrinter(int iHandle, int timeout)
{
    DEVICE;
    if (d->locked) return ERR_LOCKED;
    d->locked = 1;
    return SUCCESS;
}

STORE(BiUnlockPrinter, (int iHandle), d->locked = 0)

STORE(BiSetMonInterval, (int iHandle, uint16_t wNoPrnInterval, uint16_t wPrnInterval),
    d->monInterval[0] = wNoPrnInterval, d->monInterval[1] = wPrnInterval)

STORE(BiSetMonEtherInterval, (int iHandle, uint16_t wEtherInterval), d->monInterval[2] = wEtherInterval)

int BiDirectIOEx(int iHandle, int writeLen, const uint8_t *writeCmd, int *readLen, void *readBuff, int timeout,
    int nullTerminate, uint8_t option)
{
    DEVICE;
    if (writeLen < 0 || (writeLen && !writeCmd)) return ERR_PARAM;
    return answer(writeCmd, writeLen, readLen, readBuff, nullTerminate);
}

STORE(BiResetPrinter, (int iHandle), d->error = d->paperChange = d->drawerOpen = 0)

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
    if (d->ink[INK_RED]) d->ink[INK_RED]--;
    d->counter[CNT_STAMP]++;
    return SUCCESS;
}

STORE(BiCancelError, (int iHandle), d->error = 0)

STORE(BiGetType, (int iHandle, uint8_t *typeid, uint8_t *font, uint8_t *exrom, uint8_t *euspecial),
    *typeid = 0x2A, *font = 1, *exrom = 0, *euspecial = 0)

/* 0: online; 1: an error stops the device; 2: powered off */
STORE(BiGetOfflineCode, (int iHandle, uint8_t *offlinecode), *offlinecode = d->error ? 1 : d->powerOff ? 2 : 0)

STORE(BiGetStatus, (int iHandle, int *asb), *asb = status(d))

STORE(BiGetExtendStatus, (int iHandle, int16_t *extendasb),
    *extendasb = (d->paperChange ? EXT_PAPER_CHANGE : 0) | (d->presented ? EXT_SHEET_PRESENTED : 0))

int BiGetRealStatus(int iHandle, int *asb)
{
    return BiGetStatus(iHandle, asb);
}

int BiSetStatusBackFunctionEx(int iHandle, Callback callback)
{
    REGISTER(statusBack, status(d), d->port);
}

CANCEL(BiCancelStatusBack, statusBack)

/* The ink status is the level of the black cartridge, in percent. */
STORE(BiGetInkStatus, (int iHandle, int16_t *Status), *Status = d->ink[INK_BLACK])

/* The record as InkInfo lays it out: level, date[5], type, model[32], maker[32]; 71 bytes */
int BiGetInkInformation(int iHandle, uint8_t *pstInkInfo)
{
    DEVICE;
    uint8_t type = pstInkInfo[6];
    if (type != INK_BLACK && type != INK_RED) return ERR_PARAM;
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
        pstInkStatus[type - 1] = d->ink[type] == 0 ? 2 : d->ink[type] < INK_NEAR_END ? 1 : 0;
    return SUCCESS;
}

int BiSetInkStatusBackFunctionEx(int iHandle, InkCallback callback)
{
    REGISTER(inkBack, d->ink[INK_BLACK], d->port);
}

CANCEL(BiCancelInkStatusBack, inkBack)

/* Power status 1: on, 0: off; battery status: its charge in percent */
STORE(BiGetBatteryStatus, (int iHandle, uint8_t *lpbPowerStatus, uint8_t *lpbBatteryStatus),
    *lpbPowerStatus = !d->powerOff, *lpbBatteryStatus = d->battery)

int BiSetBatteryStatusBackFunctionEx(int iHandle, BatteryCallback callback)
{
    REGISTER(batteryBack, !d->powerOff, d->battery, d->port);
}

CANCEL(BiCancelBatteryStatusBack, batteryBack)

/* The presenter event is 1 while an ejected sheet waits in the presenter, else 0. */
int BiSetPresenterEventBackFunctionEx(int iHandle, PresenterCallback callback)
{
    REGISTER(presenterBack, (uint8_t)d->presented, d->port);
}

CANCEL(BiCancelPresenterEventBack, presenterBack)

STORE(BiSetPresenterTimeOut, (int iHandle, uint8_t timeout, uint8_t option),
    d->presenterTimeout = timeout, d->presenterOption = option)

/* Mode 0 sets the time, mode 1 reads it back. */
int BiAutoPowerOffTime(int iHandle, uint8_t bMode, uint8_t *lpbTime)
{
    DEVICE;
    if (bMode > 1) return ERR_PARAM;
    if (bMode == 0) d->autoPowerOff = *lpbTime;
    *lpbTime = d->autoPowerOff;
    return SUCCESS;
}

STORE(BiPowerOff, (int iHandle), d->powerOff = 1)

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
    if (readno < CNT_PRINT || readno >= CNT_LAST) return ERR_PARAM;
    *readcounter = d->counter[readno];
    return SUCCESS;
}

int BiResetCounter(int iHandle, uint8_t writeno)
{
    DEVICE;
    if (writeno < CNT_PRINT || writeno >= CNT_LAST) return ERR_PARAM;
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

STORE(BiOpenDrawer, (int iHandle, uint8_t drawer, uint8_t pulse), d->drawerOpen = 1, d->counter[CNT_DRAWER]++)

STORE(BiPreparePaperChange, (int iHandle), d->paperChange = 1)

STORE(BiRetractSheet, (int iHandle), d->presented = 0)

int BiSendDataFile(int iHandle, const char *lpcFileName)
{
    DEVICE;
    int size;
    uint8_t *data = readFile(lpcFileName, &size);
    if (!data) return ERR_NOT_FOUND;
    free(data);
    return SUCCESS;
}

/* Sends the command held in the file lpcCmdName; the answer is read into the buffer and saved
   in the file lpcReadName when one is named. */
int BiDirectSendRead(int iHandle, const char *lpcCmdName, const char *lpcReadName, int *lpdwLength, void *lpbReadBuf,
    int dwTimeout, int blNullTerminate)
{
    DEVICE;
    int size;
    uint8_t *command = readFile(lpcCmdName, &size);
    if (!command) return ERR_NOT_FOUND;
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

STORE(BiSetEtherEchoTime, (int iHandle, uint8_t Count, uint32_t Timeout),
    d->etherEchoCount = Count, d->etherEchoTimeout = Timeout)

STORE(BiSetReadWaitTimeOut, (int iHandle, uint16_t wTimeOut), d->readWaitTimeout = wTimeOut)

/* Getters and setters that only store a value and give it back */
#define GET_SET(getter, setter, type, field) \
    STORE(getter, (int iHandle, type *value), *value = d->field) STORE(setter, (int iHandle, type value), d->field = value)

/* ---- MICR: the MICR line is the document's first line ---- */

/* Writes the MICR line into a buffer of *size bytes, with its status and detail. */
static int micrOut(Device *d, uint8_t *size, void *buff, uint8_t *result, uint8_t *detail)
{
    int room = *size;
    int ret = copyOut(buff, &room, d->micr, (int)strlen(d->micr));
    *size = (uint8_t)room;
    *result = (uint8_t)d->micrStatus;
    *detail = ret == SUCCESS ? 0 : 1;
    return ret;
}

STORE(BiMICRCleaning, (int iHandle), d->micrStatus = 0, d->micr[0] = 0)

STORE(BiMICRGetStatus, (int iHandle, uint8_t *pStatus), *pStatus = (uint8_t)d->micrStatus)

int BiMICRLoadCheck(int iHandle)
{
    DEVICE;
    NEED_DOCUMENT;
    d->micrStatus |= MICR_LOADED;
    return SUCCESS;
}

int BiMICRReadCheck(int iHandle, uint8_t readFont, uint8_t waitInsertionTime)
{
    DEVICE;
    int size;
    char *document = (char *)readFile(d->port, &size);
    if (!document) return noDocument(d);
    document[strcspn(document, "\r\n")] = 0;
    snprintf(d->micr, sizeof(d->micr), "%s", document);
    free(document);
    d->micrFont = readFont;
    d->micrStatus |= MICR_LOADED | MICR_DATA;
    d->counter[CNT_MICR]++;
    ReadBack *back = &d->micrBack;
    if (back->callback)
    {
        micrOut(d, back->size, back->buff, back->result, back->detail);
        ((ReadCallback)back->callback)(d->port);
    }
    return SUCCESS;
}

int BiMICREjectCheck(int iHandle)
{
    DEVICE;
    d->micrStatus &= ~MICR_LOADED;
    return BiEjectSheet(iHandle);
}

/* The stand-in never waits for a check, so there is nothing left to cancel. */
STORE(BiMICRCancelWaitCheckInsertion, (int iHandle))

int BiMICRRetransmissionCheckData(int iHandle, uint8_t *pReadBuffSize, void *readCharBuff, uint8_t *pStatus,
    uint8_t *pDetail, int timeout)
{
    DEVICE;
    *pStatus = *pDetail = 0;
    if (!(d->micrStatus & MICR_DATA))
    {
        *pReadBuffSize = 0;
        return ERR_NOT_FOUND;
    }
    return micrOut(d, pReadBuffSize, readCharBuff, pStatus, pDetail);
}

STORE(BiMICRSelectDataHandling, (int iHandle, uint8_t charSelect, uint8_t detailSelect, uint8_t errorSelect),
    d->dataHandling[0] = charSelect, d->dataHandling[1] = detailSelect, d->dataHandling[2] = errorSelect)

static int setReadBack(ReadBack *back, ReadCallback callback, void *size, uint8_t *buff, uint8_t *xSize, uint8_t *result,
    uint8_t *detail)
{
    if (!callback || !size || !buff || !result || !detail) return ERR_PARAM;
    *back = (ReadBack){ (void *)callback, size, buff, xSize, result, detail };
    return SUCCESS;
}

int BiMICRSetReadBackFunctionEx(int iHandle, ReadCallback callback, uint8_t *size, uint8_t *buff, uint8_t *status,
    uint8_t *detail)
{
    DEVICE;
    return setReadBack(&d->micrBack, callback, size, buff, NULL, status, detail);
}

CANCEL(BiMICRCancelReadBack, micrBack.callback)

/* ---- Scanner: an image is the document's bytes, followed by the extra data passed along ---- */

static Image *findImage(Device *d, int id)
{
    for (int i = 0; i < MAX_IMAGES; i++)
        if (d->images[i].data && d->images[i].id == id) return &d->images[i];
    return NULL;
}

static int remainingCapacity(Device *d)
{
    int used = 0;
    for (int i = 0; i < MAX_IMAGES; i++)
        used += d->images[i].size;
    return SCAN_CAPACITY - used;
}

/* Writes an image into a buffer of *size bytes, with its width (of the scan area), status and detail. */
static int imageOut(Device *d, Image *image, int *size, void *buff, uint8_t *xSize, uint8_t *result, uint8_t *detail)
{
    int ret = copyOut(buff, size, image->data, image->size);
    *xSize = (uint8_t)(d->scanArea[2] - d->scanArea[0]);
    *result = 0;
    *detail = ret == SUCCESS ? 0 : 1;
    return ret;
}

int BiSCNClumpPaper(int iHandle)
{
    DEVICE;
    NEED_DOCUMENT;
    d->clumped = 1;
    return SUCCESS;
}

STORE(BiSCNGetClumpStatus, (int iHandle, uint8_t *pStatus), *pStatus = (uint8_t)d->clumped)

/* Five bytes an area that is set: its number, start x and y, end x and y */
int BiSCNGetCroppingArea(int iHandle, uint16_t *pBuffSize, void *pBuff)
{
    DEVICE;
    uint8_t areas[sizeof(d->scnCrop)];
    int length = 0, room = *pBuffSize;
    for (int i = 0; i < SCN_CROP_AREAS; i++)
    {
        if (d->scnCrop[i][0])
        {
            memcpy(areas + length, d->scnCrop[i], 5);
            length += 5;
        }
    }
    int ret = copyOut(pBuff, &room, areas, length);
    *pBuffSize = (uint16_t)room;
    return ret;
}

int BiSCNSetCroppingArea(int iHandle, uint8_t bAreaNo, uint8_t bStartX, uint8_t bStartY, uint8_t bEndX, uint8_t bEndY)
{
    DEVICE;
    if (bAreaNo < 1 || bAreaNo > SCN_CROP_AREAS) return ERR_PARAM;
    uint8_t area[5] = { bAreaNo, bStartX, bStartY, bEndX, bEndY };
    memcpy(d->scnCrop[bAreaNo - 1], area, 5);
    return SUCCESS;
}

int BiSCNDeleteCroppingArea(int iHandle, uint8_t AreaNo)
{
    DEVICE;
    if (AreaNo < 1 || AreaNo > SCN_CROP_AREAS || !d->scnCrop[AreaNo - 1][0]) return ERR_NOT_FOUND;
    d->scnCrop[AreaNo - 1][0] = 0;
    return SUCCESS;
}

GET_SET(BiSCNGetImageFormat, BiSCNSetImageFormat, uint8_t, imageFormat)

/* The ids of the stored images, as 16-bit numbers; *pListNum is how many fit, then how many came */
int BiSCNGetImageList(int iHandle, uint16_t *pListNum, uint16_t *pIDList)
{
    DEVICE;
    uint16_t ids[MAX_IMAGES];
    int count = 0, room = *pListNum * 2;
    for (int i = 0; i < MAX_IMAGES; i++)
        if (d->images[i].data) ids[count++] = d->images[i].id;
    int ret = copyOut(pIDList, &room, ids, count * 2);
    *pListNum = (uint16_t)(room / 2);
    return ret;
}

STORE(BiSCNGetImageQuality, (int iHandle, uint8_t *pColorDepth, int8_t *pThreshold, uint8_t *pColor, uint8_t *pExOption),
    *pColorDepth = d->colorDepth, *pThreshold = d->threshold, *pColor = d->color, *pExOption = d->exOption)

STORE(BiSCNSetImageQuality, (int iHandle, uint8_t bColorDepth, int8_t bThreshold, uint8_t bColor, uint8_t bExOption),
    d->colorDepth = bColorDepth, d->threshold = bThreshold, d->color = bColor, d->exOption = bExOption)

STORE(BiSCNGetImageRemainingCapacity, (int iHandle, int *pSize), *pSize = remainingCapacity(d))

STORE(BiSCNGetScanArea, (int iHandle, uint8_t *pStartX, uint8_t *pStartY, uint8_t *pEndX, uint8_t *pEndY),
    *pStartX = d->scanArea[0], *pStartY = d->scanArea[1], *pEndX = d->scanArea[2], *pEndY = d->scanArea[3])

int BiSCNSetScanArea(int iHandle, uint8_t bStartX, uint8_t bStartY, uint8_t bEndX, uint8_t bEndY)
{
    DEVICE;
    if (bEndX < bStartX || bEndY < bStartY) return ERR_PARAM;
    uint8_t area[4] = { bStartX, bStartY, bEndX, bEndY };
    memcpy(d->scanArea, area, 4);
    return SUCCESS;
}

/* The pre-scan finds a document and answers the threshold that the scan will use. */
int BiSCNPreScan(int iHandle, uint8_t *pResultStatus, int8_t *pThreshold)
{
    DEVICE;
    *pResultStatus = 1;
    *pThreshold = d->threshold;
    NEED_DOCUMENT;
    *pResultStatus = 0;
    return SUCCESS;
}

int BiSCNReadImage(int iHandle, uint16_t wId, uint8_t bSelectSheet, uint8_t bWaitInsertionTime, uint8_t bAddInforDataSize,
    const uint8_t *pAddInforData, uint8_t bMemory)
{
    DEVICE;
    int size;
    uint8_t *document = readFile(d->port, &size);
    if (!document) return noDocument(d);
    Image *image = findImage(d, wId);
    int room = remainingCapacity(d) + (image ? image->size : 0);
    for (int i = 0; i < MAX_IMAGES && !image; i++)
        image = d->images[i].data ? NULL : &d->images[i];
    if (!image || size + bAddInforDataSize > room)
    {
        free(document);
        return ERR_FULL;
    }
    free(image->data);
    image->id = wId;
    image->size = size + bAddInforDataSize;
    image->data = realloc(document, image->size + 1);
    if (bAddInforDataSize) memcpy(image->data + size, pAddInforData, bAddInforDataSize);
    d->lastScan = wId;
    d->counter[CNT_SCAN]++;
    ReadBack *back = &d->scanBack;
    if (back->callback)
    {
        imageOut(d, image, back->size, back->buff, back->xSize, back->result, back->detail);
        ((ReadCallback)back->callback)(d->port);
    }
    return SUCCESS;
}

int BiSCNRetransmissionImage(int iHandle, uint16_t wId, int *pBuffSize, void *pBuff, uint8_t *pImageXsize,
    uint8_t *pStatus, uint8_t *pDetail, int dwTimeout)
{
    DEVICE;
    Image *image = findImage(d, wId);
    if (!image)
    {
        *pBuffSize = *pImageXsize = *pStatus = *pDetail = 0;
        return ERR_NOT_FOUND;
    }
    return imageOut(d, image, pBuffSize, pBuff, pImageXsize, pStatus, pDetail);
}

int BiSCNDeleteImage(int iHandle, uint32_t wID)
{
    DEVICE;
    Image *image = findImage(d, (int)wID);
    if (!image) return ERR_NOT_FOUND;
    free(image->data);
    memset(image, 0, sizeof(*image));
    return SUCCESS;
}

STORE(BiSCNSelectScanFace, (int iHandle, uint8_t bFace), d->face = bFace)

STORE(BiSCNSelectScanUnit, (int iHandle, uint8_t bSelectUnit), d->unit = bSelectUnit)

int BiSCNSetReadBackFunctionEx(int iHandle, ReadCallback callback, int *size, uint8_t *buffer, uint8_t *xSize,
    uint8_t *status, uint8_t *detail)
{
    DEVICE;
    return xSize ? setReadBack(&d->scanBack, callback, size, buffer, xSize, status, detail) : ERR_PARAM;
}

CANCEL(BiSCNCancelReadBack, scanBack.callback)

/* Reads the MICR line for the MF record, writes back its result, port name and event, then ejects
   the document as the record asks. */
int BiSCNMICRFunction(int iHandle, MfBase *ptr, uint16_t wFunction)
{
    DEVICE;
    if (!ptr || ptr->iSize != (int)sizeof(MfBase) || ptr->iVersion != 0x0101) return ERR_PARAM;
    int ret = BiMICRReadCheck(iHandle, 0, 0);
    ptr->iRet = ret;
    snprintf(ptr->cPortName, sizeof(ptr->cPortName), "%s", d->port);
    ptr->lphNotifyEvent = &d->event;
    if ((ret == SUCCESS ? ptr->wSuccessEject : ptr->wErrorEject) == MF_EJECT && hasDocument(d)) BiEjectSheet(iHandle);
    return ret;
}

int BiSCNMICRCancelFunction(int iHandle, uint16_t wEjectType)
{
    DEVICE;
    return wEjectType == MF_EJECT && hasDocument(d) ? BiEjectSheet(iHandle) : SUCCESS;
}

/* ---- Image storage: keeps the last scanned image under a file index, file id and tag ---- */

/* Store type 0 leaves image storage off. */
int BiESCNEnable(uint8_t bStoreType)
{
    g_escnStoreType = bStoreType;
    return SUCCESS;
}

GET_SET(BiESCNGetAutoSize, BiESCNSetAutoSize, uint8_t, autoSize)
GET_SET(BiESCNGetCutSize, BiESCNSetCutSize, uint16_t, cutSize)
GET_SET(BiESCNGetRotate, BiESCNSetRotate, uint8_t, rotate)

STORE(BiESCNGetDocumentSize, (int iHandle, uint16_t *pDocumentWidth, uint16_t *pDocumentHeight),
    *pDocumentWidth = d->documentSize[0], *pDocumentHeight = d->documentSize[1])

STORE(BiESCNSetDocumentSize, (int iHandle, uint16_t wDocumentWidth, uint16_t wDocumentHeight),
    d->documentSize[0] = wDocumentWidth, d->documentSize[1] = wDocumentHeight)

int BiESCNDefineCropArea(int iHandle, uint8_t bCropAreaID, uint16_t wStartX, uint16_t wStartY, uint16_t wEndX,
    uint16_t wEndY)
{
    DEVICE;
    if (bCropAreaID < 1 || bCropAreaID > ESCN_CROP_AREAS) return ERR_PARAM;
    d->escnCropDefined[bCropAreaID] = 1;
    return SUCCESS;
}

STORE(BiESCNGetMaxCropAreas, (int iHandle, uint8_t *pMaxCropAreas), *pMaxCropAreas = ESCN_CROP_AREAS)

/* A stored image matches every key given: an index other than 0, an id or a tag that is not empty. */
static int matches(StoredImage *image, int index, const char *id, const char *tag)
{
    return image->data && (!index || image->index == index) && (!id || !*id || strcmp(image->id, id) == 0)
        && (!tag || !*tag || strcmp(image->tag, tag) == 0);
}

/* Flag 0 clears every image; any other flag, those that the keys given match. */
int BiESCNClearImage(int iHandle, uint8_t bFlag, int dwFileIndex, const char *pFileID, const char *pImageTagData)
{
    DEVICE;
    for (int i = 0; i < ESCN_STORE; i++)
    {
        if (d->stored[i].data && (bFlag == 0 || matches(&d->stored[i], dwFileIndex, pFileID, pImageTagData)))
        {
            free(d->stored[i].data);
            memset(&d->stored[i], 0, sizeof(d->stored[i]));
        }
    }
    return SUCCESS;
}

int BiESCNGetRemainingImages(int iHandle, uint8_t *pRemainingImages)
{
    DEVICE;
    *pRemainingImages = 0;
    for (int i = 0; i < ESCN_STORE; i++)
        *pRemainingImages += !d->stored[i].data;
    return SUCCESS;
}

int BiESCNRetrieveImage(int iHandle, int dwFileIndex, const char *pFileID, const char *pImageTagData, int *pImageSize,
    void *pImageData)
{
    DEVICE;
    for (int i = 0; i < ESCN_STORE; i++)
    {
        if (matches(&d->stored[i], dwFileIndex, pFileID, pImageTagData))
            return copyOut(pImageData, pImageSize, d->stored[i].data, d->stored[i].size);
    }
    *pImageSize = 0;
    return ERR_NOT_FOUND;
}

int BiESCNStoreImage(int iHandle, int dwFileIndex, const char *pFileID, const char *pImageTagData, uint8_t bCropAreaID)
{
    DEVICE;
    Image *scan = findImage(d, d->lastScan);
    if (!g_escnStoreType) return ERR_DISABLED;
    if (bCropAreaID > ESCN_CROP_AREAS || !d->escnCropDefined[bCropAreaID]) return ERR_PARAM;
    if (!scan) return ERR_NOT_FOUND;
    for (int i = 0; i < ESCN_STORE; i++)
    {
        StoredImage *image = &d->stored[i];
        if (!image->data)
        {
            image->index = dwFileIndex;
            snprintf(image->id, sizeof(image->id), "%s", pFileID ? pFileID : "");
            snprintf(image->tag, sizeof(image->tag), "%s", pImageTagData ? pImageTagData : "");
            image->cropArea = bCropAreaID;
            image->size = scan->size;
            image->data = malloc(scan->size);
            memcpy(image->data, scan->data, scan->size);
            return SUCCESS;
        }
    }
    return ERR_FULL;
}
