/*
 * Stand-in for the Windows HID functions (kernel32, hid.dll, setupapi.dll) and the signal
 * generator dongle, so that the library runs off Windows. It is not the device: it lists two HID
 * devices (another one, then the dongle while it is plugged in), keeps each frame written to the
 * dongle and answers it with a reply frame whose byte 2 is the frame's ID | 0x80 and byte 3 a
 * status. Built as libkernel32.dll.so, with libhid.dll.so and libsetupapi.dll.so linked to it, so
 * that the three share one state. The Stub_ calls at the end are for tests only.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FRAME_SIZE 65
#define MAX_HANDLES 256
#define DONGLE_VENDOR_ID 0x0483 /* HIDDevice.DongleVendorID */
#define DONGLE_PRODUCT_ID 0x5750 /* HIDDevice.DongleProductID */
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct { uint32_t cbSize; uint8_t InterfaceClassGuid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

enum { OTHER_DEVICE, DONGLE };
static const char *device_path[] = { "\\\\?\\hid#stub_other_device", "\\\\?\\hid#stub_dongle" };

static int plugged = 1, plug_count = 1, listed;
static uint16_t serial[127];
static uint8_t reply_status, reply[FRAME_SIZE];
static int reply_waiting;
static uint8_t *frames;
static int frame_count;
static struct { int open, device, plug_count; } handles[MAX_HANDLES];

static void set_serial(const char *text)
{
  if (!text) text = getenv("DONGLE_SERIAL");
  if (!text) text = "SG628A00001";
  int i = 0;
  for (; text[i] && i < 126; i++) serial[i] = (uint8_t)text[i];
  serial[i] = 0;
}

__attribute__((constructor)) static void start(void) { set_serial(NULL); }

/* A handle is alive while open and, for the dongle, while the plug-in it was opened under lasts. */
static int alive(void *h, int device)
{
  intptr_t i = (intptr_t)h - 1;
  if (i < 0 || i >= MAX_HANDLES || !handles[i].open || handles[i].device != device) return 0;
  return device != DONGLE || (plugged && handles[i].plug_count == plug_count);
}

/* kernel32 */
void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
  for (int device = OTHER_DEVICE; device <= DONGLE; device++)
  {
    const char *p = device_path[device];
    int k = 0;
    while (p[k] && name[k] == (uint8_t)p[k]) k++;
    if (p[k] || name[k] || (device == DONGLE && !plugged)) continue;
    for (int i = 0; i < MAX_HANDLES; i++)
      if (!handles[i].open)
      {
        handles[i].open = 1;
        handles[i].device = device;
        handles[i].plug_count = plug_count;
        return (void *)(intptr_t)(i + 1);
      }
  }
  return INVALID_HANDLE_VALUE;
}

int32_t CloseHandle(void *h)
{
  intptr_t i = (intptr_t)h - 1;
  if (i < 0 || i >= MAX_HANDLES || !handles[i].open) return 0;
  handles[i].open = 0;
  return 1;
}

int32_t PurgeComm(void *h, uint32_t flags)
{
  reply_waiting = 0;
  return 1;
}

int32_t WriteFile(void *h, const uint8_t *buffer, int32_t size, int32_t *written, void *overlapped)
{
  if (!alive(h, DONGLE) || size > FRAME_SIZE) return 0;
  frames = realloc(frames, (size_t)(frame_count + 1) * FRAME_SIZE);
  memset(frames + frame_count * FRAME_SIZE, 0, FRAME_SIZE);
  memcpy(frames + frame_count++ * FRAME_SIZE, buffer, (size_t)size);
  memset(reply, 0, FRAME_SIZE);
  reply[1] = buffer[1];
  reply[2] = buffer[2] | 0x80;
  reply[3] = reply_status;
  reply_waiting = 1;
  *written = size;
  return 1;
}

int32_t ReadFile(void *h, uint8_t *buffer, int32_t size, int32_t *read, void *overlapped)
{
  if (!alive(h, DONGLE) || !reply_waiting) return 0;
  *read = size < FRAME_SIZE ? size : FRAME_SIZE;
  memcpy(buffer, reply, (size_t)*read);
  reply_waiting = 0;
  return 1;
}

/* hid.dll */
void HidD_GetHidGuid(uint8_t *guid)
{
  for (int i = 0; i < 16; i++) guid[i] = (uint8_t)(0xB0 + i);
}

uint8_t HidD_GetAttributes(void *h, HIDD_ATTRIBUTES *attributes)
{
  int dongle = alive(h, DONGLE);
  if (!dongle && !alive(h, OTHER_DEVICE)) return 0;
  attributes->VendorID = dongle ? DONGLE_VENDOR_ID : 0x1209;
  attributes->ProductID = dongle ? DONGLE_PRODUCT_ID : 0x0001;
  attributes->VersionNumber = 0x0100;
  return 1;
}

uint8_t HidD_GetSerialNumberString(void *h, uint16_t *buffer, uint32_t length)
{
  if (!alive(h, DONGLE)) return 0;
  uint32_t i = 0;
  for (; serial[i] && (i + 2) * 2 <= length; i++) buffer[i] = serial[i];
  buffer[i] = 0;
  return 1;
}

/* setupapi.dll: one device information set at a time, listing what was present when it was made */
void *SetupDiGetClassDevsW(const uint8_t *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
  listed = plugged ? 2 : 1;
  return (void *)&listed;
}

int32_t SetupDiEnumDeviceInterfaces(void *set, void *info, const uint8_t *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
  if (set != &listed || index >= (uint32_t)listed) return 0;
  memcpy(data->InterfaceClassGuid, guid, 16);
  data->Flags = 1;
  data->Reserved = index;
  return 1;
}

int32_t SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *info)
{
  const char *p = device_path[data->Reserved];
  uint32_t length = (uint32_t)strlen(p);
  if (required) *required = 4 + (length + 1) * 2;
  if (!detail || size < 4 + (length + 1) * 2) return 0;
  uint16_t *path = (uint16_t *)(detail + 4);
  for (uint32_t i = 0; i <= length; i++) path[i] = (uint8_t)p[i];
  return 1;
}

int32_t SetupDiDestroyDeviceInfoList(void *set)
{
  return set == &listed;
}

/* For tests only */
void Stub_PlugIn(const char *serial_number)
{
  set_serial(serial_number);
  plugged = 1;
  plug_count++;
  reply_status = 0;
  reply_waiting = 0;
  frame_count = 0;
}

void Stub_Unplug(void)
{
  plugged = 0;
}

void Stub_SetReplyStatus(uint8_t status)
{
  reply_status = status;
}

/* Copies up to max of the frames received since the last call, in order, and forgets them. */
int32_t Stub_TakeFrames(uint8_t *buffer, int32_t max)
{
  int32_t n = frame_count < max ? frame_count : max;
  memcpy(buffer, frames, (size_t)n * FRAME_SIZE);
  frame_count = 0;
  return n;
}
