/*
 * Stand-in for libusb-1.0 with one simulated Alrero Offline programmer on its bus.
 *
 * It exports only the libusb calls the host makes (LibUsb.cs) and answers them as the programmer
 * would: bulk OUT 0x01 takes a request frame, bulk IN 0x81 returns the reply. NOR flash, pool
 * table, counters and upgrade buffer live in memory for the life of the process. The device is
 * on the bus unless the file named by ALRERO_STANDIN_UNPLUGGED exists; after an upgrade with
 * reboot it leaves the bus for a moment and enumerates again, so old handles die.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define VENDOR_ID 0x1209
#define PRODUCT_ID 0xA1E0
#define NOR_SIZE (4u * 1024 * 1024)
#define POOL_BASE 0x10000u /* the first 64 KiB hold the device's own tables */
#define MAX_POOLS 32
#define BL_START 0x08000000u
#define APP_START 0x08010000u
#define APP_END 0x08100000u

enum { OK = 0, ERROR_IO = -1, ERROR_INVALID_PARAM = -2, ERROR_NO_DEVICE = -4, ERROR_TIMEOUT = -7, ERROR_OVERFLOW = -8 };

struct libusb_context { int unused; };
struct libusb_device { int unused; };
struct libusb_device_handle { int generation; };
struct libusb_device_descriptor {
    uint8_t bLength, bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    uint16_t idVendor, idProduct, bcdDevice;
    uint8_t iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
};

struct pool { uint8_t state; uint32_t length, crc; char name[32]; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct libusb_device programmer;
static uint8_t *nor;
static int formatted, generation, was_present = 1;
static uint16_t pool_count;
static uint32_t pool_size, write_count;
static struct pool pools[MAX_POOLS];
static double absent_until;
static int reboot_pending;
static uint8_t reply[8192];
static int reply_length;
static uint8_t *ota;
static uint8_t ota_target;
static uint32_t ota_address, ota_length;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Whether the programmer is on the bus; leaving it ends every open handle. */
static int present(void)
{
    const char *unplugged = getenv("ALRERO_STANDIN_UNPLUGGED");
    int p = now() >= absent_until && !(unplugged && *unplugged && access(unplugged, F_OK) == 0);
    if (!p && was_present) generation++;
    was_present = p;
    return p;
}

static uint32_t crc32(const uint8_t *data, size_t length)
{
    uint32_t crc = 0xFFFFFFFFu;
    while (length--) {
        crc ^= *data++;
        for (int i = 0; i < 8; i++) crc = crc & 1 ? crc >> 1 ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
}

static uint16_t u16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> 8 * i); }

static void answer(uint8_t sequence, uint8_t status, uint8_t service, const void *data, int length)
{
    uint8_t *r = reply;
    r[0] = 104; r[1] = 0; r[2] = 1; r[3] = sequence;
    r[4] = status; r[5] = service; r[6] = (uint8_t)(length >> 8); r[7] = (uint8_t)length;
    memcpy(r + 8, data, length);
    reply_length = 8 + length;
}

static void refuse(uint8_t sequence, uint8_t status, uint8_t service, const char *message)
{
    answer(sequence, status, service, message, (int)strlen(message));
}

static int pool_record(int index, uint8_t *out)
{
    struct pool *p = &pools[index];
    out[0] = p->state;
    put32(out + 1, p->length);
    put32(out + 5, p->crc);
    memcpy(out + 9, p->name, 32);
    return 41;
}

static void handle_request(const uint8_t *frame, int length)
{
    if (length < 5 || frame[0] != 104 || frame[2] != 0) return;
    uint8_t sequence = frame[3], service = frame[4], out[4096];
    const uint8_t *a = frame + 5;
    int n = length - 5, size;
    if (!nor) { nor = malloc(NOR_SIZE); memset(nor, 0xFF, NOR_SIZE); }
    switch (service) {
    case 1:
        size = snprintf((char *)out, sizeof out, "product name: Alrero Offline Application. UID:A1E0-5A17-0001. NOR flash: %u. firmware: 1.0.0.", NOR_SIZE);
        answer(sequence, 0, service, out, size);
        break;
    case 2:
        out[0] = (uint8_t)formatted; out[1] = (uint8_t)pool_count; out[2] = (uint8_t)(pool_count >> 8);
        put32(out + 3, pool_size); put32(out + 7, write_count);
        answer(sequence, 0, service, out, 11);
        break;
    case 3:
        if (!formatted) { refuse(sequence, 2, service, "device is not formatted"); break; }
        size = 0;
        for (int i = 0; i < pool_count; i++) size += pool_record(i, out + size);
        answer(sequence, 0, service, out, size);
        break;
    case 4: {
        uint32_t wanted = n >= 4 ? u32(a) : 0;
        if (wanted < 4096 || wanted % 4096 || wanted > NOR_SIZE - POOL_BASE) { refuse(sequence, 3, service, "pool capacity must be a multiple of 4 KiB that fits the NOR flash"); break; }
        uint32_t count = (NOR_SIZE - POOL_BASE) / wanted;
        pool_count = (uint16_t)(count > MAX_POOLS ? MAX_POOLS : count);
        pool_size = wanted;
        formatted = 1;
        memset(pools, 0, sizeof pools);
        memset(nor, 0xFF, NOR_SIZE);
        answer(sequence, 0, service, &pool_count, 2);
        break;
    }
    case 5: {
        if (!formatted) { refuse(sequence, 2, service, "device is not formatted"); break; }
        uint16_t index = n >= 6 ? u16(a) : 0xFFFF;
        uint32_t offset = n >= 6 ? u32(a + 2) : 0;
        if (index >= pool_count || offset + (uint32_t)(n - 6) > pool_size) { refuse(sequence, 3, service, "write outside the pool"); break; }
        pools[index].state = 0;
        memcpy(nor + POOL_BASE + index * pool_size + offset, a + 6, n - 6);
        answer(sequence, 0, service, NULL, 0);
        break;
    }
    case 6: {
        uint16_t index = n >= 10 ? u16(a) : 0xFFFF;
        uint32_t image_length = n >= 10 ? u32(a + 2) : 0;
        if (!formatted || index >= pool_count || image_length < 96 || image_length > pool_size) { refuse(sequence, 3, service, "bad pool commit"); break; }
        uint8_t *image = nor + POOL_BASE + index * pool_size;
        uint32_t crc = crc32(image, image_length);
        if (crc != u32(a + 6)) { refuse(sequence, 4, service, "pool image CRC32 mismatch"); break; }
        if (memcmp(image, "ALRI", 4) || crc32(image, image_length - 4) != u32(image + image_length - 4)) { refuse(sequence, 5, service, "not a valid pool image"); break; }
        struct pool *p = &pools[index];
        p->state = 1; p->length = image_length; p->crc = crc;
        memcpy(p->name, image + 8, 32); p->name[31] = 0;
        write_count++;
        size = pool_record(index, out);
        put32(out + size, write_count);
        answer(sequence, 0, service, out, size + 4);
        break;
    }
    case 7: {
        uint8_t target = n >= 9 ? a[0] : 0;
        uint32_t address = n >= 9 ? u32(a + 1) : 0, size32 = n >= 9 ? u32(a + 5) : 0;
        uint32_t start = target == 2 ? BL_START : APP_START, end = target == 2 ? APP_START : APP_END;
        if ((target != 1 && target != 2) || address < start || size32 == 0 || size32 % 16 || address + size32 > end) {
            refuse(sequence, 3, service, "upgrade image does not fit its part");
            break;
        }
        free(ota);
        ota = calloc(1, size32);
        ota_target = target; ota_address = address; ota_length = size32;
        answer(sequence, 0, service, NULL, 0);
        break;
    }
    case 8: {
        uint32_t offset = n >= 4 ? u32(a) : 0;
        if (!ota || n < 4 || offset + (uint32_t)(n - 4) > ota_length) { refuse(sequence, 3, service, "upgrade write outside the image"); break; }
        memcpy(ota + offset, a + 4, n - 4);
        answer(sequence, 0, service, NULL, 0);
        break;
    }
    case 9: {
        if (!ota || n < 6) { refuse(sequence, 3, service, "no upgrade in progress"); break; }
        uint8_t verified = a[0] == 0;
        if (verified && crc32(ota, ota_length) != u32(a + 2)) { refuse(sequence, 4, service, "upgrade image CRC32 mismatch"); break; }
        free(ota);
        ota = NULL;
        answer(sequence, 0, service, &verified, 1);
        reboot_pending = a[1];
        break;
    }
    default:
        refuse(sequence, 1, service, "unknown service");
    }
}

int libusb_init(struct libusb_context **context)
{
    static struct libusb_context shared;
    if (context) *context = &shared;
    return OK;
}

void libusb_exit(struct libusb_context *context) { (void)context; }

long libusb_get_device_list(struct libusb_context *context, struct libusb_device ***list)
{
    (void)context;
    pthread_mutex_lock(&lock);
    int p = present();
    pthread_mutex_unlock(&lock);
    *list = calloc(2, sizeof **list);
    if (p) (*list)[0] = &programmer;
    return p;
}

void libusb_free_device_list(struct libusb_device **list, int unref) { (void)unref; free(list); }

int libusb_get_device_descriptor(struct libusb_device *device, struct libusb_device_descriptor *descriptor)
{
    (void)device;
    memset(descriptor, 0, sizeof *descriptor);
    descriptor->bLength = 18; descriptor->bDescriptorType = 1; descriptor->bcdUSB = 0x0200;
    descriptor->bMaxPacketSize0 = 64; descriptor->idVendor = VENDOR_ID; descriptor->idProduct = PRODUCT_ID;
    descriptor->bcdDevice = 0x0100; descriptor->bNumConfigurations = 1;
    return OK;
}

uint8_t libusb_get_bus_number(struct libusb_device *device) { (void)device; return 1; }

int libusb_get_port_numbers(struct libusb_device *device, uint8_t *ports, int length)
{
    (void)device;
    if (length < 1) return ERROR_OVERFLOW;
    ports[0] = 2;
    return 1;
}

int libusb_open(struct libusb_device *device, struct libusb_device_handle **handle)
{
    (void)device;
    pthread_mutex_lock(&lock);
    int rc = ERROR_NO_DEVICE;
    if (present()) {
        *handle = malloc(sizeof **handle);
        (*handle)->generation = generation;
        rc = OK;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

void libusb_close(struct libusb_device_handle *handle) { free(handle); }

int libusb_claim_interface(struct libusb_device_handle *handle, int number)
{
    return handle && number == 0 ? OK : ERROR_INVALID_PARAM;
}

int libusb_release_interface(struct libusb_device_handle *handle, int number) { return libusb_claim_interface(handle, number); }

int libusb_bulk_transfer(struct libusb_device_handle *handle, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    (void)timeout;
    int rc = OK;
    *transferred = 0;
    pthread_mutex_lock(&lock);
    if (!present() || handle->generation != generation) rc = ERROR_NO_DEVICE;
    else if (endpoint == 0x01) {
        reply_length = 0;
        handle_request(data, length);
        *transferred = length;
    } else if (endpoint == 0x81) {
        if (reply_length == 0) rc = ERROR_TIMEOUT;
        else if (length < reply_length) rc = ERROR_OVERFLOW;
        else {
            memcpy(data, reply, reply_length);
            *transferred = reply_length;
            reply_length = 0;
            /* Once the reply is out, the new firmware starts: off the bus for 1.5 s, then it enumerates again. */
            if (reboot_pending) absent_until = now() + 1.5;
            reboot_pending = 0;
        }
    } else rc = ERROR_IO;
    pthread_mutex_unlock(&lock);
    return rc;
}
