/* Stand-in for runtime/rb3-content.exe, the reader of Xbox 360 content packages:
     rb3-content <package> <content folder> <id> <result.json>
   It checks the package's magic, takes the display name from the header, writes the header and a
   copy of the package under the content folder, and writes the result. It does not unpack the
   package's file table. Paths may carry the launcher's \\?\ prefix, or \?\ once Mono has split
   the command line. */
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define HEADER 0x971A
static unsigned char header[HEADER];

static const char *plain(const char *path) {
    if (!strncmp(path, "\\\\?\\", 4)) return path + 4;
    if (!strncmp(path, "\\?\\", 3)) return path + 3;
    return path;
}

static int make_folders(char *path) {
    for (char *p = path + 1; *p; p++) if (*p == '/') { *p = 0; if (mkdir(path, 0777) && errno != EEXIST) return -1; *p = '/'; }
    return mkdir(path, 0777) && errno != EEXIST ? -1 : 0;
}

static void json(FILE *out, const char *text) {
    fputc('"', out);
    for (; *text; text++) {
        if (*text == '"' || *text == '\\') fprintf(out, "\\%c", *text);
        else if ((unsigned char)*text < 0x20) fprintf(out, "\\u%04x", *text);
        else fputc(*text, out);
    }
    fputc('"', out);
}

static int fail(const char *result, const char *error) {
    FILE *out = fopen(result, "w");
    if (out) { fputs("{\"Ok\":false,\"Error\":", out); json(out, error); fputs("}", out); fclose(out); }
    return 1;
}

int main(int argc, char **argv) {
    if (argc != 5) { fputs("usage: rb3-content <package> <content folder> <id> <result.json>\n", stderr); return 2; }
    const char *package = plain(argv[1]), *content = plain(argv[2]), *id = argv[3], *result = plain(argv[4]);
    char path[4096], name[512] = "", buffer[65536];
    FILE *in = fopen(package, "rb");
    if (!in) return fail(result, "Could not open the package.");
    size_t size = fread(header, 1, HEADER, in);
    if (size < 0x491 || (memcmp(header, "CON ", 4) && memcmp(header, "LIVE", 4) && memcmp(header, "PIRS", 4))) { fclose(in); return fail(result, "This file is not an Xbox 360 content package."); }
    /* The display name: UTF-16 big-endian at 0x411, up to 128 bytes, written out as UTF-8. */
    size_t n = 0;
    for (int i = 0x411; i < 0x491; i += 2) {
        unsigned c = header[i] << 8 | header[i + 1];
        if (!c) break;
        if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;
    snprintf(path, sizeof path, "%s/0000000000000000/45410914/Headers/00000002", content);
    if (make_folders(path)) { fclose(in); return fail(result, "Could not create the content folder."); }
    snprintf(path, sizeof path, "%s/0000000000000000/45410914/Headers/00000002/%s.header", content, id);
    FILE *out = fopen(path, "wb");
    if (!out || fwrite(header, 1, size, out) != size || fclose(out)) { fclose(in); return fail(result, "Could not write the package header."); }
    snprintf(path, sizeof path, "%s/0000000000000000/45410914/00000002/%s", content, id);
    if (make_folders(path)) { fclose(in); return fail(result, "Could not create the package folder."); }
    const char *file = strrchr(package, '/');
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%s", file ? file + 1 : package);
    out = fopen(path, "wb");
    long long bytes = 0;
    rewind(in);
    while (out && (n = fread(buffer, 1, sizeof buffer, in)) > 0) { if (fwrite(buffer, 1, n, out) != n) break; bytes += (long long)n; }
    int failed = !out || ferror(in) || !feof(in);
    fclose(in);
    if ((out && fclose(out)) || failed) return fail(result, "Could not copy the package.");
    out = fopen(result, "w");
    if (!out) return 1;
    fputs("{\"Ok\":true,\"Name\":", out); json(out, name); fprintf(out, ",\"Bytes\":%lld,\"Files\":1}", bytes); fclose(out);
    return 0;
}
