/* Stand-in for the native TDecrypt library, which decrypts a TaxWise return file.
   The stand-in's return files are stored already decrypted, so DecryptFileUTS2023 copies src to
   dst and returns 0, nonzero when src can't be read or dst can't be written. Paths are read as the
   Windows library reads them: '\' is a separator. */
#include <stdio.h>
#include <string.h>

static void to_native(char *out, const char *in, size_t size)
{
    size_t i;
    for (i = 0; in[i] && i + 1 < size; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
}

int DecryptFileUTS2023(char *src, char *dst)
{
    char srcPath[4096], dstPath[4096], buffer[8192];
    size_t n;
    FILE *in, *out;
    to_native(srcPath, src, sizeof srcPath);
    to_native(dstPath, dst, sizeof dstPath);
    if (!(in = fopen(srcPath, "rb")))
        return 1;
    if (!(out = fopen(dstPath, "wb"))) {
        fclose(in);
        return 2;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    return fclose(out) ? 3 : 0;
}
