/* Stand-in for Windows' device API and for the USB HID device itself, built only off Windows.
 * It implements the kernel32 and setupapi functions that NativeMethods imports, for one emulated
 * device (vid_04d8&pid_003f) listed after another vendor's keyboard. The device is present while
 * MIDALIA_DEVICE is unset or names an existing file; that file's text is its run mode (empty: 1),
 * and a negative one stands for a device that another program holds open. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define REPORT 65
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define DEVICE_HANDLE ((void *)(intptr_t)0x5d8)

typedef struct
{
	uint32_t cbSize;
	unsigned char guid[16];
	uint32_t flags;
	uintptr_t reserved;
} interface_data;

static const char *paths[] = {
	"\\\\?\\hid#vid_046d&pid_c31c#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
	"\\\\?\\hid#vid_04d8&pid_003f#7&2c3d4e5f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}"};
static __thread uint32_t last_error;
static unsigned char memory[256]; /* 0x80 addresses from 0x100, 2 bytes each */
static int memory_ready;
static unsigned char reply[REPORT];
static int reply_pending;

static int fail(uint32_t error)
{
	last_error = error;
	return 0;
}

static int present(void)
{
	const char *file = getenv("MIDALIA_DEVICE");
	return file == NULL || access(file, F_OK) == 0;
}

static int run_mode(void)
{
	const char *file = getenv("MIDALIA_DEVICE");
	char text[16] = "";
	FILE *f = file ? fopen(file, "r") : NULL;
	if (f)
	{
		fgets(text, sizeof text, f);
		fclose(f);
	}
	return text[0] ? atoi(text) : 1;
}

void Sleep(uint32_t milliseconds) { usleep(milliseconds * 1000); }

uint32_t GetLastError(void) { return last_error; }

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	char path[256];
	size_t n = 0;
	for (; name[n] && n < sizeof path - 1; n++)
		path[n] = (char)name[n];
	path[n] = 0;
	if (strcmp(path, paths[0]) == 0)
		return fail(5), INVALID_HANDLE; /* access denied, as Windows answers for a keyboard */
	if (strcmp(path, paths[1]) != 0 || !present())
		return fail(2), INVALID_HANDLE;
	if (run_mode() < 0)
		return fail(32), INVALID_HANDLE; /* sharing violation */
	last_error = 0;
	return DEVICE_HANDLE;
}

int CloseHandle(void *handle) { return handle == DEVICE_HANDLE ? 1 : fail(6); }

int WriteFile(void *handle, const unsigned char *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
	const unsigned char *packet = buffer + 1;
	if (handle != DEVICE_HANDLE)
		return fail(6);
	if (!present())
		return fail(1167);
	if (size != REPORT || buffer[0] != 0)
		return fail(87);
	if (!memory_ready)
	{
		memset(memory, 0xFF, sizeof memory);
		memory_ready = 1;
	}
	memset(reply, 0xFF, REPORT);
	reply[0] = 0;
	reply[1] = packet[0];
	if (packet[0] == 0x37)
	{
		unsigned char info[] = {run_mode(), 3, 2, 1, 4, 1, 0x00, 0x01, 0, 0, 0x80, 0, 0, 0};
		memcpy(reply + 2, info, sizeof info);
		reply_pending = 1;
	}
	else if (packet[0] == 0x34)
	{
		memcpy(reply + 2, memory, 63);
		reply_pending = 1;
	}
	else if (packet[0] == 0x36)
	{
		usleep(50000); /* the device takes a while to program a block */
		uint32_t address = packet[1] | packet[2] << 8 | packet[3] << 16 | (uint32_t)packet[4] << 24;
		for (int i = 0; i < packet[5] && i < 52; i++)
		{
			uint32_t at = (address - 0x100) * 2 + i;
			if (at < sizeof memory)
				memory[at] = packet[6 + i];
		}
	}
	*written = size;
	last_error = 0;
	return 1;
}

int ReadFile(void *handle, unsigned char *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
	if (handle != DEVICE_HANDLE)
		return fail(6);
	if (!present())
		return fail(1167);
	if (!reply_pending)
		return fail(1460);
	memcpy(buffer, reply, size < REPORT ? size : REPORT);
	*read = size < REPORT ? size : REPORT;
	reply_pending = 0;
	last_error = 0;
	return 1;
}

void *SetupDiGetClassDevsW(const void *class_guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
	return (void *)paths;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, const void *class_guid, uint32_t index, interface_data *data)
{
	if (index > 1 || (index == 1 && !present()))
		return fail(259); /* no more items */
	data->reserved = index;
	return 1;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, interface_data *data, uint32_t *detail, uint32_t size, uint32_t *required, void *info)
{
	const char *path = paths[data->reserved];
	uint32_t needed = 4 + 2 * (strlen(path) + 1);
	if (required)
		*required = needed;
	if (detail == NULL || size < needed)
		return fail(122); /* insufficient buffer */
	if (*detail != (sizeof(void *) == 8 ? 8 : 6))
		return fail(1784); /* invalid user buffer */
	uint16_t *out = (uint16_t *)((unsigned char *)detail + 4);
	for (size_t i = 0; i <= strlen(path); i++)
		out[i] = (unsigned char)path[i];
	last_error = 0;
	return 1;
}

int SetupDiDestroyDeviceInfoList(void *set) { return 1; }
