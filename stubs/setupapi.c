/*
 * Stand-in for the Windows device manager (SetupAPI and Configuration Manager), so that
 * Win7Finger runs under Mono. It is not the real device manager: it holds only the functions
 * that Win7Finger's Main calls, and it touches no hardware.
 *
 * The device tree is read from the text file named by SETUPAPI_DEVICES, one device a line:
 *     <class GUID> <status> <hardware ID> [<hardware ID>...]
 * A line starting with # is a comment. status is the device's DN_* flags as a number, or - for
 * a device that is not present. A device's devInst is its place among the devices, from 1; the
 * root devnode is 0. Each change asked for is printed on standard output.
 *
 * Win32 errors are left in errno, where Mono's Marshal.GetLastWin32Error reads them.
 * Built as libsetupapi.so, with libcfgmgr32.so and libCfgMgr32.so as links to it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define REG_MULTI_SZ 7
#define SPDRP_HARDWAREID 1
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVINST 0x0D
#define MAX_DEVICES 256
#define MAX_LINE 1024

typedef struct {
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} GUID;

typedef struct {
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    GUID classGuid;
    int present;
    uint32_t status;
    char ids[MAX_LINE]; /* hardware IDs, each ended by a space */
} DEVICE;

static DEVICE devices[MAX_DEVICES];
static int deviceCount = -1;

static void LoadDevices(void)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[MAX_LINE];
    deviceCount = 0;
    while (file && deviceCount < MAX_DEVICES && fgets(line, sizeof line, file)) {
        DEVICE *device = &devices[deviceCount];
        char *guid = strtok(line, " \t\r\n");
        char *status = strtok(NULL, " \t\r\n");
        char *id;
        if (!guid || guid[0] == '#' || !status)
            continue;
        if (*guid == '{')
            guid++;
        if (sscanf(guid, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx",
                   &device->classGuid.Data1, &device->classGuid.Data2, &device->classGuid.Data3,
                   &device->classGuid.Data4[0], &device->classGuid.Data4[1],
                   &device->classGuid.Data4[2], &device->classGuid.Data4[3],
                   &device->classGuid.Data4[4], &device->classGuid.Data4[5],
                   &device->classGuid.Data4[6], &device->classGuid.Data4[7]) != 11)
            continue;
        device->present = strcmp(status, "-") != 0;
        device->status = device->present ? (uint32_t)strtoul(status, NULL, 0) : 0;
        device->ids[0] = '\0';
        while ((id = strtok(NULL, " \t\r\n")) != NULL) {
            strcat(device->ids, id);
            strcat(device->ids, " ");
        }
        if (device->ids[0])
            deviceCount++;
    }
    if (file)
        fclose(file);
}

/* The device of devInst, or NULL for the root and unknown numbers. */
static DEVICE *FindDevice(uint32_t devInst)
{
    if (deviceCount < 0)
        LoadDevices();
    return devInst >= 1 && devInst <= (uint32_t)deviceCount ? &devices[devInst - 1] : NULL;
}

/* Prints the change asked of a present device, with the device's first hardware ID. */
static uint32_t ChangeDevNode(const char *change, uint32_t devInst)
{
    DEVICE *device = FindDevice(devInst);
    if (!device || !device->present)
        return CR_NO_SUCH_DEVINST;
    printf("%s %u %.*s\n", change, devInst, (int)(strchr(device->ids, ' ') - device->ids), device->ids);
    fflush(stdout);
    errno = 0;
    return CR_SUCCESS;
}

/* Every call lists every device, present or not, as Win7Finger asks with DIGCF_ALLCLASSES. */
void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent,
                           uint32_t flags)
{
    LoadDevices();
    errno = 0;
    return devices;
}

int SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex,
                          SP_DEVINFO_DATA *deviceInfoData)
{
    DEVICE *device = FindDevice(memberIndex + 1);
    if (!device) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    deviceInfoData->ClassGuid = device->classGuid;
    deviceInfoData->DevInst = memberIndex + 1;
    deviceInfoData->Reserved = NULL;
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    errno = 0;
    return 1;
}

/* Only SPDRP_HARDWAREID is held: the IDs as a UTF-16LE multi-string. */
int SetupDiGetDeviceRegistryPropertyW(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData,
                                      uint32_t property, uint32_t *propertyRegDataType,
                                      uint8_t *propertyBuffer, uint32_t propertyBufferSize,
                                      uint32_t *requiredSize)
{
    DEVICE *device = FindDevice(deviceInfoData->DevInst);
    uint32_t size, i;
    if (!device) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (property != SPDRP_HARDWAREID) {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    size = (uint32_t)(strlen(device->ids) + 1) * 2;
    *propertyRegDataType = REG_MULTI_SZ;
    *requiredSize = size;
    if (propertyBufferSize < size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (i = 0; i < size / 2; i++) {
        propertyBuffer[2 * i] = device->ids[i] == ' ' ? 0 : (uint8_t)device->ids[i];
        propertyBuffer[2 * i + 1] = 0;
    }
    errno = 0;
    return 1;
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problemNumber, uint32_t devInst,
                               uint32_t flags)
{
    DEVICE *device = FindDevice(devInst);
    errno = 0;
    if (!device || !device->present)
        return CR_NO_SUCH_DEVINST;
    *status = device->status;
    *problemNumber = 0;
    return CR_SUCCESS;
}

uint32_t CM_Disable_DevNode(uint32_t devInst, uint32_t flags)
{
    return ChangeDevNode("CM_Disable_DevNode", devInst);
}

uint32_t CM_Enable_DevNode(uint32_t devInst, uint32_t flags)
{
    return ChangeDevNode("CM_Enable_DevNode", devInst);
}

/* A null device ID names the root devnode; this stand-in holds no device instance IDs. */
uint32_t CM_Locate_DevNode(uint32_t *devInst, const char *deviceId, uint32_t flags)
{
    if (deviceId && *deviceId)
        return CR_NO_SUCH_DEVINST;
    *devInst = 0;
    return CR_SUCCESS;
}

uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
    if (devInst != 0 && !FindDevice(devInst))
        return CR_NO_SUCH_DEVINST;
    printf("CM_Reenumerate_DevNode %u %u\n", devInst, flags);
    fflush(stdout);
    errno = 0;
    return CR_SUCCESS;
}
