/*
 * Stand-in for the native HD-HyperV.dll, whose Windows virtual-disk service this machine lacks.
 * A disk is a plain file. A differencing disk starts with the line "PARENT <full path>" and its
 * own data follows; a disk without that line is a base disk. Merging appends each child's data,
 * from the one just below the target down to the leaf, to the target's data.
 * Strings arrive from Mono as UTF-16; backslashes in paths are taken as '/'.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define HEADER "PARENT "
#define MAX_PATH_LEN 4096

static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c == '\\') {
            c = '/';
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

/* Reads the parent path recorded in disk; returns 0 when found, and the offset of the data. */
static int read_parent(const char *disk, char *parent, size_t size, long *dataOffset)
{
    FILE *f = fopen(disk, "rb");
    if (!f) {
        return 1;
    }
    char line[MAX_PATH_LEN + 16];
    int rc = 1;
    if (fgets(line, sizeof line, f) && strncmp(line, HEADER, strlen(HEADER)) == 0) {
        line[strcspn(line, "\n")] = '\0';
        snprintf(parent, size, "%s", line + strlen(HEADER));
        *dataOffset = ftell(f);
        rc = 0;
    }
    fclose(f);
    return rc;
}

static int append_data(const char *from, long offset, FILE *to)
{
    FILE *f = fopen(from, "rb");
    if (!f || fseek(f, offset, SEEK_SET) != 0) {
        if (f) {
            fclose(f);
        }
        return 1;
    }
    char buf[65536];
    size_t n;
    while ((n = fread(buf, 1, sizeof buf, f)) > 0) {
        fwrite(buf, 1, n, to);
    }
    fclose(f);
    return 0;
}

int HyperVCreateDifferencingDisk(const uint16_t *parent, const uint16_t *child)
{
    char p[MAX_PATH_LEN], c[MAX_PATH_LEN];
    to_utf8(parent, p, sizeof p);
    to_utf8(child, c, sizeof c);
    if (access(p, R_OK) != 0 || access(c, F_OK) == 0) {
        return 1;
    }
    FILE *f = fopen(c, "wb");
    if (!f) {
        return 2;
    }
    fprintf(f, HEADER "%s\n", p);
    fclose(f);
    return 0;
}

int HyperVGetParent(const uint16_t *disk, uint16_t *parent)
{
    char d[MAX_PATH_LEN], p[MAX_PATH_LEN];
    long offset;
    to_utf8(disk, d, sizeof d);
    if (read_parent(d, p, sizeof p, &offset) != 0) {
        return 1;
    }
    /* The caller's buffer holds 1000 UTF-16 units. */
    const unsigned char *s = (const unsigned char *)p;
    size_t n = 0;
    while (*s && n + 2 < 1000) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? (0x3F >> more) : 0x7F;
        while (more-- > 0 && *s) {
            c = (c << 6) | (*s++ & 0x3F);
        }
        if (c >= 0x10000) {
            parent[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        parent[n++] = (uint16_t)c;
    }
    parent[n] = 0;
    return 0;
}

int HyperVMergeVirtualDisks(const uint16_t *leafPath, int depth)
{
    if (depth < 2) {
        return 1;
    }
    char (*chain)[MAX_PATH_LEN] = malloc((size_t)depth * MAX_PATH_LEN);
    long *offsets = malloc((size_t)depth * sizeof(long));
    int rc = 0;
    to_utf8(leafPath, chain[0], MAX_PATH_LEN);
    for (int i = 1; i < depth && rc == 0; i++) {
        if (read_parent(chain[i - 1], chain[i], MAX_PATH_LEN, &offsets[i - 1]) != 0 ||
            access(chain[i], R_OK) != 0) {
            rc = 2;
        }
    }
    if (rc == 0) {
        FILE *target = fopen(chain[depth - 1], "ab");
        if (!target) {
            rc = 3;
        } else {
            for (int i = depth - 2; i >= 0 && rc == 0; i--) {
                rc = append_data(chain[i], offsets[i], target) ? 4 : 0;
            }
            fclose(target);
        }
    }
    free(chain);
    free(offsets);
    return rc;
}
