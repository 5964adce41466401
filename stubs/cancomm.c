/*
 * Stand-in for the vendor CAN board driver cancomm.dll, which this machine lacks (it drives a
 * CAN board). Only the four functions the legacy host calls are here. Instead of a bus it serves
 * an object dictionary from a plain text file, one entry a line:
 *
 *     node index subindex type value      e.g.  5 0x6600 0x04 u8 3
 *
 * type is one of u8 i8 u16 i16 u32 i32 u64 i64 f32 f64 str; '#' starts a comment. The file is
 * named by the environment variable CANCOMM_DICTIONARY, else cancomm-dictionary.txt in the working
 * directory, and is read again at each read so values can be changed while the programs run.
 * Values go out little-endian, strings as their bytes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Return codes, as in CanCommReturnCode */
#define R_OK 0
#define R_INVHNDL (-7)
#define R_COMMERR (-30)
#define R_NOTFOUND (-34)

/* CANopen abort code: object does not exist in object directory */
#define SDO_ABORT_NO_OBJECT 0x06020000u

#define MAX_DATA 256

static unsigned short open_handle = 0;

static const char *dictionary_path(void)
{
    const char *path = getenv("CANCOMM_DICTIONARY");
    return (path != NULL && *path != '\0') ? path : "cancomm-dictionary.txt";
}

static void put_le(unsigned char *out, uint64_t value, int size)
{
    for (int i = 0; i < size; i++)
        out[i] = (unsigned char)(value >> (8 * i));
}

/* Encodes value as type into out; returns the length, or -1 for an unknown type. */
static int encode(const char *type, const char *value, unsigned char *out)
{
    if (strcmp(type, "str") == 0)
    {
        size_t length = strlen(value);
        if (length > MAX_DATA)
            length = MAX_DATA;
        memcpy(out, value, length);
        return (int)length;
    }
    if (strcmp(type, "f32") == 0)
    {
        float f = strtof(value, NULL);
        uint32_t bits;
        memcpy(&bits, &f, sizeof bits);
        put_le(out, bits, 4);
        return 4;
    }
    if (strcmp(type, "f64") == 0)
    {
        double d = strtod(value, NULL);
        uint64_t bits;
        memcpy(&bits, &d, sizeof bits);
        put_le(out, bits, 8);
        return 8;
    }
    int size = (type[1] == '8') ? 1 : atoi(type + 1) / 8;
    if ((type[0] != 'u' && type[0] != 'i') || (size != 1 && size != 2 && size != 4 && size != 8))
        return -1;
    uint64_t bits = type[0] == 'u' ? strtoull(value, NULL, 0) : (uint64_t)strtoll(value, NULL, 0);
    put_le(out, bits, size);
    return size;
}

short QD_InitBoard(unsigned short *boardhdl, unsigned short boardType, unsigned short baseAddress,
                   unsigned char irqNum, unsigned char oDownload)
{
    (void)boardType; (void)baseAddress; (void)irqNum; (void)oDownload;
    FILE *file = fopen(dictionary_path(), "r");
    if (file == NULL)
        return R_NOTFOUND;
    fclose(file);
    open_handle = 1;
    *boardhdl = open_handle;
    return R_OK;
}

short QD_InitInterface(unsigned short boardhdl, unsigned char baudtable, unsigned char baudrate)
{
    (void)baudtable; (void)baudrate;
    return (open_handle != 0 && boardhdl == open_handle) ? R_OK : R_INVHNDL;
}

void QD_ReleaseBoard(unsigned short boardhdl)
{
    if (boardhdl == open_handle)
        open_handle = 0;
}

short QD_ReadSDO(unsigned short boardhdl, unsigned char nodeNo, unsigned char sdoNo, unsigned short idx,
                 unsigned short subidx, unsigned short *pRxlen, unsigned char *pRxdat, unsigned char *pCnfdata)
{
    (void)sdoNo;
    if (open_handle == 0 || boardhdl != open_handle)
        return R_INVHNDL;

    FILE *file = fopen(dictionary_path(), "r");
    if (file == NULL)
        return R_COMMERR;

    char line[1024];
    int length = -1;
    while (length < 0 && fgets(line, sizeof line, file) != NULL)
    {
        char *comment = strchr(line, '#');
        if (comment != NULL)
            *comment = '\0';
        line[strcspn(line, "\r\n")] = '\0';

        int node, index, subindex;
        char type[8];
        int consumed = 0;
        if (sscanf(line, "%i %i %i %7s %n", &node, &index, &subindex, type, &consumed) < 4)
            continue;
        if (node != nodeNo || index != idx || subindex != (int)subidx)
            continue;

        char *value = line + consumed;
        size_t end = strlen(value);
        while (end > 0 && (value[end - 1] == ' ' || value[end - 1] == '\t'))
            value[--end] = '\0';
        length = encode(type, value, pRxdat);
        if (length < 0)
            break;
    }
    fclose(file);

    if (length < 0)
    {
        *pRxlen = 0;
        put_le(pCnfdata, SDO_ABORT_NO_OBJECT, 4);
        return R_OK;
    }
    *pRxlen = (unsigned short)length;
    put_le(pCnfdata, 0, 4);
    return R_OK;
}
