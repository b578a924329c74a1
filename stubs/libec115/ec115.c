/* Stand-in for the native ec115 library, used by Talrovik's CryptoHelper and EC115TokenHelper (DllImport "ec115"). */

/* A keyed reversible byte transform and input-derived tokens. Formats (all integers little-endian):
 *   FNV-1a 32: basis 0x811c9dc5, prime 0x01000193.  FNV-1a 64: basis 0xcbf29ce484222325, prime 0x100000001b3.
 *   Keystream from a 64-bit seed s (0 becomes 0x9e3779b97f4a7c15): before every 8 bytes
 *     s ^= s >> 12; s ^= s << 25; s ^= s >> 27; w = s * 0x2545f4914f6cdd1d; the bytes are w's, low first.
 *   m115:  out = base64 text (standard alphabet, '=' padded) of key1[32] || nonce(4) || plain XOR keystream,
 *          nonce = fnv32(key1[32] || plain), seed = fnv64(key1[32] || nonce). The key travels with the
 *          data (where a real scheme would wrap it for the server), so the server answers with the
 *          client's key; m115_decode takes such text and fails (-3) unless its key is keyIn.
 *          key2/keyOut are not used.
 *   ec115: out = 0xEC 0x15 || uid(4) || nonce(4) || plain XOR keystream, nonce = fnv32(uid || plain),
 *          seed = fnv64(uid || nonce); token = 16 lowercase hex digits of fnv64(uid || plain).
 *   token: 16 lowercase hex digits of fnv64(uid(4) || timestamp(8) || fileSize(8) || sha1 || 0 || preId || 0 || appVersion).
 * Return codes: 0 ok, -1 bad argument, -2 output buffer too small (the needed length is written back),
 * -3 input is not in this format or fails its check.
 */
#include <stdint.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define M115_KEY_LEN 32
#define EC115_HEADER 10

static uint32_t fnv32(uint32_t h, const uint8_t *p, size_t n)
{
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 0x01000193u; }
    return h;
}

static uint64_t fnv64(uint64_t h, const uint8_t *p, size_t n)
{
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 0x100000001b3ull; }
    return h;
}

static void put32(uint8_t *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static void put64(uint8_t *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (uint8_t)(v >> (8 * i)); }
static uint32_t get32(const uint8_t *p) { return p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24; }

static void xor_stream(uint64_t seed, const uint8_t *in, uint8_t *out, size_t n)
{
    uint64_t s = seed ? seed : 0x9e3779b97f4a7c15ull, w = 0;
    for (size_t i = 0; i < n; i++) {
        if (i % 8 == 0) { s ^= s >> 12; s ^= s << 25; s ^= s >> 27; w = s * 0x2545f4914f6cdd1dull; }
        out[i] = in[i] ^ (uint8_t)(w >> (8 * (i % 8)));
    }
}

static void hex16(uint64_t v, uint8_t *out)
{
    static const char digits[] = "0123456789abcdef";
    for (int i = 0; i < 16; i++) out[i] = (uint8_t)digits[(v >> (60 - 4 * i)) & 0xf];
}

EXPORT int ec115_init(void) { return 0; }

EXPORT int m115_edinit(void) { return 0; }

static const char b64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static uint32_t b64_len(uint32_t n) { return (n + 2) / 3 * 4; }

static void b64_encode(const uint8_t *in, uint32_t n, uint8_t *out)
{
    for (uint32_t i = 0; i < n; i += 3, out += 4) {
        uint32_t v = (uint32_t)in[i] << 16 | (i + 1 < n ? (uint32_t)in[i + 1] << 8 : 0) | (i + 2 < n ? in[i + 2] : 0);
        out[0] = b64[v >> 18]; out[1] = b64[v >> 12 & 63];
        out[2] = i + 1 < n ? b64[v >> 6 & 63] : '='; out[3] = i + 2 < n ? b64[v & 63] : '=';
    }
}

/* Decodes padded base64; returns the byte count or -1. */
static int64_t b64_decode(const uint8_t *in, uint32_t n, uint8_t *out)
{
    if (n % 4) return -1;
    uint32_t len = 0;
    for (uint32_t i = 0; i < n; i += 4) {
        uint32_t v = 0;
        int pad = 0;
        for (int j = 0; j < 4; j++) {
            const char *c = in[i + j] == '=' ? NULL : memchr(b64, in[i + j], 64);
            if (in[i + j] == '=' && i + 4 == n && j >= 2) { pad++; v <<= 6; continue; }
            if (!c || pad) return -1;
            v = v << 6 | (uint32_t)(c - b64);
        }
        out[len++] = (uint8_t)(v >> 16);
        if (pad < 2) out[len++] = (uint8_t)(v >> 8);
        if (pad < 1) out[len++] = (uint8_t)v;
    }
    return len;
}

EXPORT int m115_encode(const uint8_t *input, uint32_t inputLen, uint8_t *output, uint32_t *outputLen,
                       const uint8_t *key1, uint8_t *key2)
{
    (void)key2;
    if (!input || !output || !outputLen || !key1) return -1;
    uint32_t rawLen = M115_KEY_LEN + 4 + inputLen, need = b64_len(rawLen);
    if (*outputLen < need) { *outputLen = need; return -2; }
    uint8_t *raw = malloc(rawLen);
    if (!raw) return -1;
    uint32_t nonce = fnv32(fnv32(0x811c9dc5u, key1, M115_KEY_LEN), input, inputLen);
    memcpy(raw, key1, M115_KEY_LEN);
    put32(raw + M115_KEY_LEN, nonce);
    uint64_t seed = fnv64(fnv64(0xcbf29ce484222325ull, key1, M115_KEY_LEN), raw + M115_KEY_LEN, 4);
    xor_stream(seed, input, raw + M115_KEY_LEN + 4, inputLen);
    b64_encode(raw, rawLen, output);
    free(raw);
    *outputLen = need;
    return 0;
}

EXPORT int m115_decode(const uint8_t *input, uint32_t inputLen, uint8_t *output, uint32_t *outputLen,
                       const uint8_t *keyIn, uint8_t *keyOut)
{
    (void)keyOut;
    if (!input || !output || !outputLen || !keyIn) return -1;
    uint8_t *raw = malloc(inputLen / 4 * 3 + 1);
    if (!raw) return -1;
    int64_t rawLen = b64_decode(input, inputLen, raw);
    if (rawLen < M115_KEY_LEN + 4 || memcmp(raw, keyIn, M115_KEY_LEN) != 0) { free(raw); return -3; }
    uint32_t plainLen = (uint32_t)rawLen - M115_KEY_LEN - 4;
    if (*outputLen < plainLen) { free(raw); *outputLen = plainLen; return -2; }
    uint64_t seed = fnv64(fnv64(0xcbf29ce484222325ull, keyIn, M115_KEY_LEN), raw + M115_KEY_LEN, 4);
    xor_stream(seed, raw + M115_KEY_LEN + 4, output, plainLen);
    int ok = fnv32(fnv32(0x811c9dc5u, keyIn, M115_KEY_LEN), output, plainLen) == get32(raw + M115_KEY_LEN);
    free(raw);
    if (!ok) return -3;
    *outputLen = plainLen;
    return 0;
}

EXPORT int ec115_encode(uint32_t uid, const uint8_t *input, int32_t inputLen, uint8_t *output, int32_t *outputLen,
                        uint8_t *token, int32_t *tokenLen)
{
    if (!input || inputLen < 0 || !output || !outputLen || !token || !tokenLen) return -1;
    if (*outputLen < inputLen + EC115_HEADER) { *outputLen = inputLen + EC115_HEADER; return -2; }
    if (*tokenLen < 16) { *tokenLen = 16; return -2; }
    uint8_t ub[4], nb[4];
    put32(ub, uid);
    uint32_t nonce = fnv32(fnv32(0x811c9dc5u, ub, 4), input, (size_t)inputLen);
    put32(nb, nonce);
    uint64_t seed = fnv64(fnv64(0xcbf29ce484222325ull, ub, 4), nb, 4);
    output[0] = 0xEC;
    output[1] = 0x15;
    put32(output + 2, uid);
    put32(output + 6, nonce);
    xor_stream(seed, input, output + EC115_HEADER, (size_t)inputLen);
    *outputLen = inputLen + EC115_HEADER;
    hex16(fnv64(fnv64(0xcbf29ce484222325ull, ub, 4), input, (size_t)inputLen), token);
    *tokenLen = 16;
    return 0;
}

EXPORT int ec115_decode_len(const uint8_t *input, int32_t inputLen)
{
    if (!input || inputLen < EC115_HEADER || input[0] != 0xEC || input[1] != 0x15) return -3;
    return inputLen - EC115_HEADER;
}

EXPORT int ec115_decode(const uint8_t *input, int32_t inputLen, uint8_t *output, int32_t *outputLen)
{
    if (!output || !outputLen) return -1;
    int32_t plainLen = ec115_decode_len(input, inputLen);
    if (plainLen < 0) return -3;
    if (*outputLen < plainLen) { *outputLen = plainLen; return -2; }
    uint64_t seed = fnv64(fnv64(0xcbf29ce484222325ull, input + 2, 4), input + 6, 4);
    xor_stream(seed, input + EC115_HEADER, output, (size_t)plainLen);
    if (fnv32(fnv32(0x811c9dc5u, input + 2, 4), output, (size_t)plainLen) != get32(input + 6)) return -3;
    *outputLen = plainLen;
    return 0;
}

EXPORT int ec115_get_token(uint32_t uid, int64_t timestamp, int64_t fileSize,
                           const uint8_t *sha1, int32_t sha1Len, const uint8_t *preId, int32_t preIdLen,
                           const uint8_t *appVersion, int32_t appVersionLen, uint8_t *tokenOut, int32_t *tokenLen)
{
    if (!tokenOut || !tokenLen || sha1Len < 0 || preIdLen < 0 || appVersionLen < 0) return -1;
    if ((sha1Len && !sha1) || (preIdLen && !preId) || (appVersionLen && !appVersion)) return -1;
    if (*tokenLen < 16) { *tokenLen = 16; return -2; }
    uint8_t head[20], zero = 0;
    put32(head, uid);
    put64(head + 4, (uint64_t)timestamp);
    put64(head + 12, (uint64_t)fileSize);
    uint64_t h = fnv64(0xcbf29ce484222325ull, head, sizeof head);
    h = fnv64(h, sha1, (size_t)sha1Len);
    h = fnv64(h, &zero, 1);
    h = fnv64(h, preId, (size_t)preIdLen);
    h = fnv64(h, &zero, 1);
    h = fnv64(h, appVersion, (size_t)appVersionLen);
    hex16(h, tokenOut);
    *tokenLen = 16;
    return 0;
}
