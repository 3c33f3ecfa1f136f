/*
 * Stand-in for the one Windows API call the uninstaller makes, kernel32's MoveFileExW, for running
 * it under Mono on Linux. Mono maps kernel32.dll to the process's own symbols, so this library is
 * loaded with LD_PRELOAD. There is no restart to carry out a delayed delete: the call reports the
 * path on standard error as queued for deletion at the next restart and succeeds. Windows queues
 * only for administrators: with MOVEFILEEX_ACCESS_DENIED set, every call fails as it does there
 * for a user without those rights.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* Writes a UTF-16 string as UTF-8. */
static void put_utf8(const uint16_t *text)
{
    while (*text) {
        uint32_t code = *text++;
        if (code >= 0xD800 && code < 0xDC00 && *text >= 0xDC00 && *text < 0xE000) {
            code = 0x10000 + ((code - 0xD800) << 10) + (*text++ - 0xDC00);
        }
        if (code < 0x80) {
            fputc((int)code, stderr);
        } else if (code < 0x800) {
            fputc(0xC0 | (code >> 6), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        } else if (code < 0x10000) {
            fputc(0xE0 | (code >> 12), stderr);
            fputc(0x80 | ((code >> 6) & 0x3F), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        } else {
            fputc(0xF0 | (code >> 18), stderr);
            fputc(0x80 | ((code >> 12) & 0x3F), stderr);
            fputc(0x80 | ((code >> 6) & 0x3F), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        }
    }
}

int MoveFileExW(const uint16_t *existing_file_name, const uint16_t *new_file_name, uint32_t flags)
{
    if (existing_file_name == NULL || new_file_name != NULL || !(flags & MOVEFILE_DELAY_UNTIL_REBOOT)
        || getenv("MOVEFILEEX_ACCESS_DENIED") != NULL) {
        return 0;
    }
    fputs("MoveFileEx: queued for deletion at the next restart: ", stderr);
    put_utf8(existing_file_name);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
