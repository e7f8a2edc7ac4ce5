/*
 * Stand-in for lib_dfu.dll, the module maker's native DFU library, which cannot be had here.
 * It is written from the program's calls (NativeMethods.cs) and keeps their enum numbers; it
 * does no real DFU: the "download" writes the file to the open serial port and reports progress.
 *
 * Its file format is its own: the file's first line (up to the first newline or NUL) is the
 * comment that libdfu_get_file_info returns; the rest is the image.
 *
 * Linux:   gcc -shared -fPIC -o lib_dfu.so lib_dfu.c
 * Windows: cl /LD lib_dfu.c /Fe:lib_dfu.dll
 */
#include <stdio.h>
#include <stdlib.h>

#ifdef _WIN32
#define DFU_API __declspec(dllexport)
#define DFU_CALL __stdcall
#else
#define DFU_API
#define DFU_CALL
#endif

enum { event_started = 3, event_in_progress = 4, event_complete = 5 };
enum { operation_reconfigure = 2, operation_download = 4, operation_manifest = 5 };
enum { fail_file_open = 10, fail_com_open = 86 };

typedef void (DFU_CALL *dfu_callback)(int e, int op, int bytes_done, int bytes_total, float percent, int result);

struct session
{
	dfu_callback callback;
	FILE *port;
};

DFU_API struct session *DFU_CALL libdfu_start(dfu_callback callback)
{
	struct session *inst = calloc(1, sizeof(struct session));
	inst->callback = callback;
	return inst;
}

DFU_API int DFU_CALL libdfu_exit(struct session *inst)
{
	free(inst);
	return 0;
}

DFU_API int DFU_CALL libdfu_connect(struct session *inst, const char *serial_path)
{
	inst->port = fopen(serial_path, "r+b");
	return inst->port ? 0 : fail_com_open;
}

DFU_API void DFU_CALL libdfu_disconnect(struct session *inst)
{
	fclose(inst->port);
	inst->port = NULL;
}

DFU_API int DFU_CALL libdfu_enter_dfu_mode(struct session *inst)
{
	inst->callback(event_started, operation_reconfigure, 0, 0, 0, 0);
	inst->callback(event_complete, operation_reconfigure, 0, 0, 0, 0);
	return 0;
}

DFU_API int DFU_CALL libdfu_start_download(struct session *inst, const char *filename)
{
	char chunk[256];
	size_t count;
	long done = 0, total;
	FILE *file = fopen(filename, "rb");

	if (!file)
	{
		inst->callback(event_complete, operation_download, 0, 0, 0, fail_file_open);
		return fail_file_open;
	}
	fseek(file, 0, SEEK_END);
	total = ftell(file);
	rewind(file);

	inst->callback(event_started, operation_download, 0, (int)total, 0, 0);
	while ((count = fread(chunk, 1, sizeof(chunk), file)) > 0)
	{
		fwrite(chunk, 1, count, inst->port);
		fflush(inst->port);
		done += (long)count;
		inst->callback(event_in_progress, operation_download, (int)done, (int)total, 100.0f * done / total, 0);
	}
	fclose(file);
	inst->callback(event_complete, operation_download, (int)done, (int)total, 100.0f, 0);
	inst->callback(event_started, operation_manifest, 0, 0, 0, 0);
	inst->callback(event_complete, operation_manifest, 0, 0, 0, 0);
	return 0;
}

DFU_API int DFU_CALL libdfu_get_file_info(const char *file, char *comment,
	unsigned short *vendor, unsigned short *product, unsigned short *device)
{
	int c;
	size_t length = 0;
	FILE *input = fopen(file, "rb");

	if (!input)
		return fail_file_open;
	/* The program hands a buffer of 4096 characters. */
	while (length < 4095 && (c = fgetc(input)) != EOF && c != '\n' && c != '\0')
		comment[length++] = (char)c;
	comment[length] = '\0';
	fclose(input);
	return 0;
}
