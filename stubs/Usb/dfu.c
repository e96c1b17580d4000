/* STAND-IN for the USB side of Windows with the display behind it. Mono loads this one library
 * in place of setupapi.dll, kernel32.dll, winusb.dll and user32.dll (as libsetupapi.so and so on,
 * links to it on LD_LIBRARY_PATH), so it exports only the functions that WinUsbDevice and
 * DeviceManagement call. It plays the display: found under the runtime interface GUID until it
 * receives DFU_DETACH, then under the DFU GUID; it keeps the DFU states and stores each DNLOAD
 * block at its block number, and the zero-length DNLOAD writes the image it received to the file
 * named by VFD_USB_IMAGE (default usb-image.bin). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID guid; uint32_t flags; void *reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint8_t requestType, request; uint16_t value, index, length; } WINUSB_SETUP_PACKET;

static const GUID runtime_guid = { 0x50043E30, 0x6061, 0x4125, { 0x8B, 0xDD, 0x89, 0xD8, 0x62, 0x41, 0xDA, 0xF0 } };
static const GUID dfu_guid = { 0x850F69DF, 0xCA91, 0x42EF, { 0x9C, 0x8A, 0x27, 0x55, 0x69, 0xB5, 0xDA, 0x89 } };
static const char *runtime_path = "\\\\?\\usb#vid_0000&pid_0200#vfd#{50043e30-6061-4125-8bdd-89d86241daf0}";
static const char *dfu_path = "\\\\?\\usb#vid_0000&pid_0201#vfd#{850f69df-ca91-42ef-9c8a-275569b5da89}";

enum { APP_IDLE = 0, DFU_IDLE = 2, DNLOAD_SYNC = 3, DNLOAD_IDLE = 5, MANIFEST_SYNC = 6, MANIFEST = 7, DFU_ERROR = 10 };
enum { TRANSFER_SIZE = 64, ERR_STALLEDPKT = 0x0F, POLL_MS = 10 };

static int dfu_mode, state = APP_IDLE, status;
static uint8_t image[1 << 20];
static size_t image_length;
static const int info_set = 1, device = 2, winusb = 3, notification = 4;

static const char *device_path(void) { return dfu_mode ? dfu_path : runtime_path; }

/* SetupAPI */
void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    return (void *)&info_set;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index != 0 || memcmp(guid, dfu_mode ? &dfu_guid : &runtime_guid, sizeof(GUID)) != 0)
        return 0;
    data->guid = *guid;
    return 1;
}

/* The detail is the structure's size field followed by the device path in UTF-16. */
int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info)
{
    size_t n = strlen(device_path()), needed = 4 + 2 * (n + 1);
    if (required)
        *required = (uint32_t)needed;
    if (!detail || size < needed)
        return 0;
    for (size_t i = 0; i <= n; i++) {
        detail[4 + 2 * i] = (uint8_t)device_path()[i];
        detail[5 + 2 * i] = 0;
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }

/* kernel32 */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    const char *path = device_path();
    size_t i = 0;
    while (path[i] && name[i] == (uint8_t)path[i])
        i++;
    return path[i] == 0 && name[i] == 0 ? (void *)&device : (void *)(intptr_t)-1;
}

int CloseHandle(void *handle) { return handle == &device; }

/* WinUSB */
int WinUsb_Initialize(void *handle, void **interface_handle)
{
    if (handle != &device)
        return 0;
    *interface_handle = (void *)&winusb;
    return 1;
}

int WinUsb_Free(void *handle) { return handle == &winusb; }

/* The configuration descriptor: configuration, DFU interface, DFU functional descriptor (whose
 * wTransferSize starts at byte 23). */
int WinUsb_GetDescriptor(void *handle, uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, uint32_t length, uint32_t *transferred)
{
    uint8_t descriptor[27] = {
        9, 2, 27, 0, 1, 1, 0, 0x80, 50,
        9, 4, 0, 0, 0, 0xFE, 1, (uint8_t)(dfu_mode ? 2 : 1), 0,
        9, 0x21, 0x05, 0xE8, 0x03, TRANSFER_SIZE, 0, 0x1A, 0x01 };
    if (handle != &winusb || type != 2)
        return 0;
    *transferred = length < sizeof descriptor ? length : sizeof descriptor;
    memcpy(buffer, descriptor, *transferred);
    return 1;
}

static int stall(void)
{
    state = DFU_ERROR;
    status = ERR_STALLEDPKT;
    return 0;
}

static void write_image(void)
{
    const char *file = getenv("VFD_USB_IMAGE") ? getenv("VFD_USB_IMAGE") : "usb-image.bin";
    FILE *out = fopen(file, "wb");
    if (out) {
        fwrite(image, 1, image_length, out);
        fclose(out);
    }
    fprintf(stderr, "usb stand-in: image of %zu bytes written to %s\n", image_length, file);
}

int WinUsb_ControlTransfer(void *handle, WINUSB_SETUP_PACKET setup, uint8_t *buffer, uint32_t length, uint32_t *transferred, void *overlapped)
{
    if (handle != &winusb)
        return 0;
    if (transferred)
        *transferred = 0;
    switch (setup.requestType << 8 | setup.request) {
    case 0x2100: /* DFU_DETACH */
        fprintf(stderr, "usb stand-in: DETACH\n");
        dfu_mode = 1;
        state = DFU_IDLE;
        return 1;
    case 0x2101: /* DFU_DNLOAD */
        if (!dfu_mode || (state != DFU_IDLE && state != DNLOAD_IDLE))
            return stall();
        if (setup.length == 0) {
            if (state != DNLOAD_IDLE)
                return stall();
            write_image();
            state = MANIFEST_SYNC;
            return 1;
        }
        if (setup.length > TRANSFER_SIZE || (size_t)(setup.value + 1) * TRANSFER_SIZE > sizeof image)
            return stall();
        if (state == DFU_IDLE)
            image_length = 0;
        memcpy(image + (size_t)setup.value * TRANSFER_SIZE, buffer, setup.length);
        if ((size_t)setup.value * TRANSFER_SIZE + setup.length > image_length)
            image_length = (size_t)setup.value * TRANSFER_SIZE + setup.length;
        state = DNLOAD_SYNC;
        return 1;
    case 0xA103: /* DFU_GETSTATUS: bStatus, bwPollTimeout (3 bytes), bState, iString */
        if (length < 6)
            return stall();
        if (state == DNLOAD_SYNC)
            state = DNLOAD_IDLE;
        else if (state == MANIFEST_SYNC)
            state = MANIFEST;
        else if (state == MANIFEST)
            state = DFU_IDLE;
        buffer[0] = (uint8_t)status;
        buffer[1] = POLL_MS;
        buffer[2] = buffer[3] = buffer[5] = 0;
        buffer[4] = (uint8_t)state;
        if (transferred)
            *transferred = 6;
        return 1;
    case 0x2104: /* DFU_CLRSTATUS */
        if (state == DFU_ERROR) {
            state = DFU_IDLE;
            status = 0;
        }
        return 1;
    case 0xA105: /* DFU_GETSTATE */
        if (length < 1)
            return stall();
        buffer[0] = (uint8_t)state;
        if (transferred)
            *transferred = 1;
        return 1;
    }
    return stall();
}

/* user32: notifications are taken and given back; no WM_DEVICECHANGE is sent under Mono. */
void *RegisterDeviceNotificationW(void *recipient, void *filter, uint32_t flags) { return (void *)&notification; }

int UnregisterDeviceNotification(void *handle) { return handle == &notification; }
