/* DllNative: ECRLIB's protocol core. Builds the terminal request frame and takes the terminal's
 * response frame apart (frame layouts: PROTOCOL.md). Built by ECRLIB.csproj as DllNative.dll. */
#include <string.h>

#define STX 0x02
#define ETX 0x03
#define S_MSG_ID 3
#define S_ECR_NO 3
#define S_ECR_RECPT_NO 10
#define S_TRANS_AMT 12
#define S_FIELD 24
#define ERR_CHECK 0x1000

static int all_of(const unsigned char *s, int len, int letters)
{
    int i;
    for (i = 0; i < len; i++)
    {
        int c = s[i];
        if (letters ? !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) : !(c >= '0' && c <= '9'))
            return 0;
    }
    return 1;
}

static unsigned char calc_lrc(const unsigned char *buf, int from, int to)
{
    unsigned char lrc = 0;
    for (; from <= to; from++)
        lrc ^= buf[from];
    return lrc;
}

static int put(unsigned char *arr, int pos, const unsigned char *src, int len)
{
    memcpy(arr + pos, src, len);
    return pos + len;
}

/* a field up to its NUL, at most S_FIELD bytes, then ';' */
static int put_field(unsigned char *arr, int pos, const unsigned char *fld)
{
    if (fld != NULL)
        pos = put(arr, pos, fld, strnlen((const char *)fld, S_FIELD));
    arr[pos] = ';';
    return pos + 1;
}

int Test(int a, int b)
{
    return a + b;
}

int BuildReqMsg(unsigned char *Txn, unsigned char *Msg, unsigned char *Rcpt, unsigned char *S1, unsigned char *A1, unsigned char *A2,
                unsigned char *A3, unsigned char *A4, unsigned char *A5, int log, unsigned char *arr, int ecrConst,
                unsigned char *CustomData, int CustomDataLn)
{
    const unsigned char *fields[] = { A1, A2, A3, A4, A5 };
    int pos = 0;
    int i;

    if (!all_of(Txn, S_MSG_ID, 1)) return ERR_CHECK + 1;
    if (!all_of(Msg, S_ECR_NO, 0)) return ERR_CHECK + 2;
    if (!all_of(Rcpt, S_ECR_RECPT_NO, 0)) return ERR_CHECK + 3;
    if (!all_of(S1, S_TRANS_AMT, 0)) return ERR_CHECK + 4;

    arr[pos++] = STX;
    pos = put(arr, pos, Txn, S_MSG_ID);
    arr[pos++] = ';';
    pos = put_field(arr, pos, Msg);
    pos = put_field(arr, pos, Rcpt);
    pos = put_field(arr, pos, S1);
    for (i = 0; i < 5; i++)
        pos = put_field(arr, pos, fields[i]);
    {
        char cnst[16];
        int n = 0;
        unsigned int v = (unsigned int)ecrConst;
        do { cnst[n++] = (char)('0' + v % 10); v /= 10; } while (v > 0);
        while (n > 0) arr[pos++] = (unsigned char)cnst[--n];
    }
    arr[pos++] = ';';
    if (CustomData != NULL && CustomDataLn > 0)
        pos = put(arr, pos, CustomData, CustomDataLn);
    arr[pos] = ETX;
    arr[pos + 1] = calc_lrc(arr, 1, pos);
    return pos + 2;
}

int Test2(unsigned char *Txn, unsigned char *Msg, unsigned char *Rcpt, unsigned char *S1, unsigned char *A1, unsigned char *A2,
          unsigned char *A3, unsigned char *A4, unsigned char *A5, int log, unsigned char *arr, int ecrConst,
          unsigned char *CustomData, int CustomDataLn)
{
    return BuildReqMsg(Txn, Msg, Rcpt, S1, A1, A2, A3, A4, A5, log, arr, ecrConst, CustomData, CustomDataLn);
}

/* 1 when the text field at fld (len bytes) is the NUL-ended string want */
static int same_field(const unsigned char *fld, int len, const unsigned char *want)
{
    return (int)strlen((const char *)want) == len && memcmp(fld, want, len) == 0;
}

int ExtractResponse(unsigned char *InBuf, int inLen, unsigned char *outBfr, int ecrType, unsigned char *ECR_No, unsigned char *ECR_Recpt_No,
                    unsigned char *Trans_Amt, int verifyEcrNo, unsigned char *Msg_ID, int log)
{
    int len, etx, textLen;

    if (inLen < 9 || InBuf[0] != STX || memcmp(InBuf + 3, "RSP", 3) != 0) return 0;
    len = (InBuf[1] << 8) | InBuf[2];
    etx = 3 + len;
    if (len < 4 || etx + 1 >= inLen || InBuf[etx] != ETX || InBuf[etx + 1] != calc_lrc(InBuf, 1, etx)) return 0;
    textLen = etx - 7;

    if (verifyEcrNo == 1)
    {
        const unsigned char *want[] = { ECR_No, ECR_Recpt_No, Trans_Amt };
        int start = 7, field = 0, i;
        for (i = 7; i <= etx && field < 4; i++)
        {
            if (i == etx || InBuf[i] == ';')
            {
                if (field >= 1 && !same_field(InBuf + start, i - start, want[field - 1])) return 2;
                field++;
                start = i + 1;
            }
        }
        if (field < 4) return 2;
    }

    outBfr[0] = (unsigned char)(textLen >> 8);
    outBfr[1] = (unsigned char)(textLen & 0xFF);
    memcpy(outBfr + 2, InBuf + 7, textLen);
    return textLen + 2;
}
