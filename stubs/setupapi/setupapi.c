/*
 * Stand-in for SetupAPI (setupapi.dll, the Windows device host): the eight SetupDi* functions that
 * IduuDetection imports, serving the present devices of a plain text file named by the environment
 * variable SETUPAPI_STANDIN_DEVICES (unset or unreadable: no devices). One line a field list split
 * by '|'; '#' starts a comment line:
 *   device | <first hardware ID> | <install state> | <class GUID>
 *   driver | <description> | <provider> | <date yyyy-mm-dd> | <version a.b.c.d> | <INF path>
 * Each driver line is a compatible driver of the device line above it.
 * Built by IDUUDetection.csproj with gcc into libsetupapi.so where the OS is not Windows.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_MORE_ITEMS 259
#define SPDRP_HARDWAREID 1
#define SPDRP_INSTALL_STATE 34
#define REG_DWORD 4
#define REG_MULTI_SZ 7
#define LINE_LEN 256
#define MAX_PATH 260

typedef int BOOL;
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint32_t cbSize;
    uint32_t DriverType;
    uintptr_t Reserved;
    uint16_t Description[LINE_LEN];
    uint16_t MfgName[LINE_LEN];
    uint16_t ProviderName[LINE_LEN];
    FILETIME DriverDate;
    uint64_t DriverVersion;
} SP_DRVINFO_DATA;

typedef struct {
    uint32_t cbSize;
    FILETIME InfDate;
    uint32_t CompatIDsOffset;
    uint32_t CompatIDsLength;
    uintptr_t Reserved;
    uint16_t SectionName[LINE_LEN];
    uint16_t InfFileName[MAX_PATH];
    uint16_t DrvDescription[LINE_LEN];
    uint16_t HardwareID[1];
} SP_DRVINFO_DETAIL_DATA;

struct driver {
    char description[LINE_LEN], provider[LINE_LEN], inf[MAX_PATH];
    FILETIME date;
    uint64_t version;
};

struct device {
    char hardware_id[LINE_LEN];
    uint32_t install_state;
    GUID class_guid;
    int driver_count, driver_list_built;
    struct driver *drivers;
};

struct device_set {
    int device_count;
    struct device *devices;
};

/* UTF-8 text into a NUL-terminated UTF-16 field of the given length. */
static void to_utf16(uint16_t *out, size_t length, const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t n = 0;
    while (*s && n + 2 < length) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c > 0xFFFF) {
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* A calendar date (UTC midnight) as 100-nanosecond intervals since 1601-01-01. */
static FILETIME to_filetime(int year, int month, int day)
{
    int y = year - (month <= 2);
    int era = (y >= 0 ? y : y - 399) / 400;
    int yoe = y - era * 400;
    int doy = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
    long days = era * 146097L + yoe * 365 + yoe / 4 - yoe / 100 + doy - 719468 + 134774;
    uint64_t ticks = (uint64_t)days * 864000000000ULL;
    FILETIME ft = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return ft;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t')
        s++;
    char *end = s + strlen(s);
    while (end > s && strchr(" \t\r\n", end[-1]))
        *--end = 0;
    return s;
}

static int split(char *line, char **fields, int most)
{
    int n = 0;
    for (char *f = strtok(line, "|"); f && n < most; f = strtok(NULL, "|"))
        fields[n++] = trim(f);
    return n;
}

static void add_driver(struct device *dev, char **f)
{
    struct driver *drv;
    int year = 0, month = 0, day = 0;
    unsigned a = 0, b = 0, c = 0, d = 0;
    dev->drivers = realloc(dev->drivers, (dev->driver_count + 1) * sizeof *dev->drivers);
    drv = &dev->drivers[dev->driver_count++];
    snprintf(drv->description, sizeof drv->description, "%s", f[1]);
    snprintf(drv->provider, sizeof drv->provider, "%s", f[2]);
    sscanf(f[3], "%d-%d-%d", &year, &month, &day);
    drv->date = to_filetime(year, month, day);
    sscanf(f[4], "%u.%u.%u.%u", &a, &b, &c, &d);
    drv->version = (uint64_t)a << 48 | (uint64_t)(b & 0xFFFF) << 32 | (c & 0xFFFF) << 16 | (d & 0xFFFF);
    snprintf(drv->inf, sizeof drv->inf, "%s", f[5]);
}

static void add_device(struct device_set *set, char **f)
{
    struct device *dev;
    unsigned g[11] = { 0 };
    set->devices = realloc(set->devices, (set->device_count + 1) * sizeof *set->devices);
    dev = &set->devices[set->device_count++];
    memset(dev, 0, sizeof *dev);
    snprintf(dev->hardware_id, sizeof dev->hardware_id, "%s", f[1]);
    dev->install_state = (uint32_t)strtoul(f[2], NULL, 10);
    sscanf(f[3], "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}",
           &g[0], &g[1], &g[2], &g[3], &g[4], &g[5], &g[6], &g[7], &g[8], &g[9], &g[10]);
    dev->class_guid.Data1 = g[0];
    dev->class_guid.Data2 = (uint16_t)g[1];
    dev->class_guid.Data3 = (uint16_t)g[2];
    for (int i = 0; i < 8; i++)
        dev->class_guid.Data4[i] = (uint8_t)g[3 + i];
}

static struct device *device_of(struct device_set *set, const SP_DEVINFO_DATA *data)
{
    if (!data || data->DevInst < 1 || (int)data->DevInst > set->device_count)
        return NULL;
    return &set->devices[data->DevInst - 1];
}

void *SetupDiGetClassDevs(const void *guid, const void *enumerator, void *hwnd_parent, uint32_t flags)
{
    struct device_set *set = calloc(1, sizeof *set);
    const char *path = getenv("SETUPAPI_STANDIN_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024], *f[6];
    if (!file)
        return set;
    while (fgets(line, sizeof line, file)) {
        int n = split(line, f, 6);
        if (n == 4 && strcmp(f[0], "device") == 0)
            add_device(set, f);
        else if (n == 6 && strcmp(f[0], "driver") == 0 && set->device_count > 0)
            add_driver(&set->devices[set->device_count - 1], f);
    }
    fclose(file);
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(struct device_set *set)
{
    for (int i = 0; i < set->device_count; i++)
        free(set->devices[i].drivers);
    free(set->devices);
    free(set);
    errno = 0;
    return 1;
}

BOOL SetupDiEnumDeviceInfo(struct device_set *set, uint32_t index, SP_DEVINFO_DATA *data)
{
    if ((int)index >= set->device_count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->ClassGuid = set->devices[index].class_guid;
    data->DevInst = index + 1;
    errno = 0;
    return 1;
}

BOOL SetupDiGetDeviceRegistryProperty(struct device_set *set, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *reg_data_type, uint8_t *buffer, uint32_t buffer_size,
                                      uint32_t *required_size)
{
    struct device *dev = device_of(set, data);
    uint32_t size;
    if (!dev || (property != SPDRP_HARDWAREID && property != SPDRP_INSTALL_STATE)) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    size = property == SPDRP_HARDWAREID ? strlen(dev->hardware_id) + 2 : sizeof(uint32_t);
    if (reg_data_type)
        *reg_data_type = property == SPDRP_HARDWAREID ? REG_MULTI_SZ : REG_DWORD;
    if (required_size)
        *required_size = size;
    if (!buffer || buffer_size < size) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    if (property == SPDRP_HARDWAREID) {
        memcpy(buffer, dev->hardware_id, size - 1);
        buffer[size - 1] = 0;
    } else {
        memcpy(buffer, &dev->install_state, size);
    }
    errno = 0;
    return 1;
}

BOOL SetupDiBuildDriverInfoList(struct device_set *set, SP_DEVINFO_DATA *data, uint32_t driver_type)
{
    struct device *dev = device_of(set, data);
    if (!dev) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    dev->driver_list_built = 1;
    errno = 0;
    return 1;
}

BOOL SetupDiDestroyDriverInfoList(struct device_set *set, SP_DEVINFO_DATA *data, uint32_t driver_type)
{
    struct device *dev = device_of(set, data);
    if (dev)
        dev->driver_list_built = 0;
    errno = 0;
    return 1;
}

BOOL SetupDiEnumDriverInfo(struct device_set *set, SP_DEVINFO_DATA *data, uint32_t driver_type,
                           uint32_t index, SP_DRVINFO_DATA *info)
{
    struct device *dev = device_of(set, data);
    struct driver *drv;
    if (!dev || !dev->driver_list_built || (int)index >= dev->driver_count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    drv = &dev->drivers[index];
    info->DriverType = driver_type;
    info->Reserved = index + 1;
    to_utf16(info->Description, LINE_LEN, drv->description);
    to_utf16(info->MfgName, LINE_LEN, drv->provider);
    to_utf16(info->ProviderName, LINE_LEN, drv->provider);
    info->DriverDate = drv->date;
    info->DriverVersion = drv->version;
    errno = 0;
    return 1;
}

BOOL SetupDiGetDriverInfoDetail(struct device_set *set, SP_DEVINFO_DATA *data, const SP_DRVINFO_DATA *info,
                                SP_DRVINFO_DETAIL_DATA *detail, uint32_t detail_size, uint32_t *required_size)
{
    struct device *dev = device_of(set, data);
    struct driver *drv;
    if (!dev || !dev->driver_list_built || info->Reserved < 1 || (int)info->Reserved > dev->driver_count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    if (required_size)
        *required_size = sizeof *detail;
    if (!detail || detail->cbSize != sizeof *detail || detail_size < sizeof *detail) {
        errno = ERROR_INVALID_USER_BUFFER;
        return 0;
    }
    drv = &dev->drivers[info->Reserved - 1];
    detail->InfDate = drv->date;
    to_utf16(detail->InfFileName, MAX_PATH, drv->inf);
    to_utf16(detail->DrvDescription, LINE_LEN, drv->description);
    errno = 0;
    return 1;
}
