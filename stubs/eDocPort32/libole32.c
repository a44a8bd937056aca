/*
 * Stand-in for the virtual printer's port driver (a device, not rebuilt), as the ole32 library that Mono's COM
 * activation calls. CoCreateInstance hands back, for the port's CLSID, an object with the eDocPort32.Port interface.
 * Its printers are the lines of the text file that the environment variable EDOCPORT_PRINTERS names (no file: none).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct Port { void **vtbl; int refs; } Port;

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define CLASS_NOT_REGISTERED ((int32_t)0x80040154)

static const GUID CLSID_PORT = { 0x34023581, 0xE0C5, 0x4605, { 0xB2, 0x7E, 0x8D, 0xDD, 0x56, 0x02, 0x34, 0x2B } };
static const GUID IID_PORT = { 0x5C4E1F0A, 0x3B7D, 0x4E2A, { 0x9C, 0x61, 0x0D, 0x8F, 0x2B, 0x7A, 0x4E, 0x13 } };
static const GUID IID_UNKNOWN = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* Reads the printer at index into line, or counts the printers when index is negative. */
static int read_printers(int index, char *line, size_t size)
{
	const char *path = getenv("EDOCPORT_PRINTERS");
	FILE *file = path ? fopen(path, "r") : NULL;
	int count = 0;
	if (!file)
		return 0;
	while (fgets(line, size, file)) {
		line[strcspn(line, "\r\n")] = 0;
		if (count++ == index)
			break;
	}
	fclose(file);
	return count;
}

static int32_t QueryInterface(Port *self, const GUID *iid, void **result)
{
	if (memcmp(iid, &IID_PORT, sizeof(GUID)) && memcmp(iid, &IID_UNKNOWN, sizeof(GUID))) {
		*result = NULL;
		return E_NOINTERFACE;
	}
	*result = self;
	self->refs++;
	return S_OK;
}

static uint32_t AddRef(Port *self)
{
	return ++self->refs;
}

static uint32_t Release(Port *self)
{
	int refs = --self->refs;
	if (refs == 0)
		free(self);
	return refs;
}

static int32_t GetPrintersCount(Port *self, int16_t *count)
{
	char line[512];
	*count = (int16_t)read_printers(-1, line, sizeof(line));
	return S_OK;
}

/* The name as a BSTR: its byte length, then UTF-16 text (ASCII names are widened). */
static int32_t GetPrinterNameFromIndex(Port *self, int16_t index, uint16_t **name)
{
	char line[512];
	if (index < 0 || read_printers(index, line, sizeof(line)) <= index)
		return E_INVALIDARG;
	uint32_t length = strlen(line);
	uint32_t *bstr = malloc(4 + 2 * length + 2);
	uint16_t *text = (uint16_t *)(bstr + 1);
	bstr[0] = 2 * length;
	for (uint32_t i = 0; i <= length; i++)
		text[i] = (unsigned char)line[i];
	*name = text;
	return S_OK;
}

static void *port_vtbl[] = { QueryInterface, AddRef, Release, GetPrintersCount, GetPrinterNameFromIndex };

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result)
{
	if (memcmp(clsid, &CLSID_PORT, sizeof(GUID))) {
		*result = NULL;
		return CLASS_NOT_REGISTERED;
	}
	Port *port = malloc(sizeof(Port));
	port->vtbl = port_vtbl;
	port->refs = 0;
	return QueryInterface(port, iid, result);
}
