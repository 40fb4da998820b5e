/*
 * esptool.exe (esptool-ck) の代替 (スタブ)
 * ボードには何も書き込まない。引数を順に読み (-cp ポート, -cd ボード, -cb ボーレート,
 * -ca アドレス, -cf ファイル; -cf は直前の -ca を使う)、-cf のファイルごとに
 * サイズ・アドレス・ポートを1行表示して 0 で終了する。開けないファイルは stderr に
 * 理由を出して 1 で終了する。実際の書き込みには esptool-ck の esptool.exe を置く。
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int main(int argc, char **argv)
{
    const char *port = "", *addr = "0";
    int i;

    for (i = 1; i + 1 < argc; i += 2)
    {
        if (strcmp(argv[i], "-cp") == 0) port = argv[i + 1];
        else if (strcmp(argv[i], "-ca") == 0) addr = argv[i + 1];
        else if (strcmp(argv[i], "-cf") == 0)
        {
            FILE *f = fopen(argv[i + 1], "rb");
            long size;

            if (f == NULL)
            {
                fprintf(stderr, "%s: %s\n", argv[i + 1], strerror(errno));
                return 1;
            }
            fseek(f, 0, SEEK_END);
            size = ftell(f);
            fclose(f);
            printf("Uploading %ld bytes from %s to flash at 0x%08lX via %s\n",
                   size, argv[i + 1], strtoul(addr, NULL, 0), port);
        }
    }
    return 0;
}
