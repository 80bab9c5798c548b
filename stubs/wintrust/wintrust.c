/* Stand-in for Windows' wintrust.dll (WinVerifyTrust) on Linux. It checks the Authenticode signature
   of the PE file that WINTRUST_DATA names, with OpenSSL's libcrypto: the signer's signature over the
   signed content, and the file digest in that content against the file as it is now. It does not judge
   the certificate chain; the caller builds that itself. Answers 0, TRUST_E_NOSIGNATURE or
   TRUST_E_BAD_DIGEST. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_BAD_DIGEST 0x80096010u

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct { uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
	uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice; WINTRUST_FILE_INFO *pFile; } WINTRUST_DATA;

static size_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (size_t)p[3] << 24; }

/* The file's signature: 0 when it holds, else why not. f is the whole file, n its length. */
static uint32_t verify(const unsigned char *f, size_t n)
{
	size_t pe = n > 0x40 ? u32(f + 0x3C) : 0, opt = pe + 24;
	if (pe == 0 || opt + 152 > n || memcmp(f + pe, "PE\0\0", 4))
		return TRUST_E_NOSIGNATURE;
	/* The checksum, and the certificate table's entry in the data directory (PE32+ or PE32). */
	size_t sum = opt + 64, dir = opt + (f[opt] == 0x0B && f[opt + 1] == 0x02 ? 144 : 128);
	size_t table = u32(f + dir), size = u32(f + dir + 4);
	if (size <= 8 || table < dir + 8 || table + size > n)
		return TRUST_E_NOSIGNATURE;

	const unsigned char *der = f + table + 8;
	PKCS7 *p7 = d2i_PKCS7(NULL, &der, size - 8);
	if (p7 == NULL || !PKCS7_type_is_signed(p7) || p7->d.sign->contents->d.other == NULL
		|| p7->d.sign->contents->d.other->type != V_ASN1_SEQUENCE)
	{
		PKCS7_free(p7);
		return TRUST_E_NOSIGNATURE;
	}

	/* The signed content is SpcIndirectDataContent less its own header; it ends in the file digest. */
	ASN1_STRING *spc = p7->d.sign->contents->d.other->value.sequence;
	const unsigned char *content = spc->data;
	long length;
	int tag, cls;
	ASN1_get_object(&content, &length, &tag, &cls, spc->length);
	BIO *in = BIO_new_mem_buf(content, (int)length);
	int signature = PKCS7_verify(p7, NULL, NULL, in, NULL, PKCS7_NOVERIFY | PKCS7_BINARY) == 1;
	BIO_free(in);

	PKCS7_SIGNER_INFO *signer = sk_PKCS7_SIGNER_INFO_value(p7->d.sign->signer_info, 0);
	const EVP_MD *md = signer ? EVP_get_digestbyobj(signer->digest_alg->algorithm) : NULL;
	int size_md = md ? EVP_MD_size(md) : 0;
	const unsigned char *signed_digest = content + length - size_md;
	unsigned char digest[EVP_MAX_MD_SIZE];
	int match = 0;
	if (md && length > size_md + 2 && signed_digest[-2] == 0x04 && signed_digest[-1] == size_md)
	{
		/* All of the file but the checksum, the table's entry and the table. */
		EVP_MD_CTX *ctx = EVP_MD_CTX_new();
		EVP_DigestInit_ex(ctx, md, NULL);
		EVP_DigestUpdate(ctx, f, sum);
		EVP_DigestUpdate(ctx, f + sum + 4, dir - sum - 4);
		EVP_DigestUpdate(ctx, f + dir + 8, table - dir - 8);
		EVP_DigestUpdate(ctx, f + table + size, n - table - size);
		EVP_DigestFinal_ex(ctx, digest, NULL);
		EVP_MD_CTX_free(ctx);
		match = memcmp(digest, signed_digest, size_md) == 0;
	}
	PKCS7_free(p7);
	return signature && match ? 0 : TRUST_E_BAD_DIGEST;
}

uint32_t WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data)
{
	/* The path comes as UTF-16. */
	const uint16_t *w = data->pFile->pcwszFilePath;
	size_t units = 0;
	while (w[units])
		units++;
	char path[4096], *in = (char *)w, *out = path;
	size_t left = units * 2, room = sizeof path - 1;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &left, &out, &room);
	iconv_close(cd);
	*out = 0;

	FILE *fp = fopen(path, "rb");
	if (fp == NULL)
		return TRUST_E_NOSIGNATURE;
	fseek(fp, 0, SEEK_END);
	long n = ftell(fp);
	rewind(fp);
	unsigned char *f = malloc(n > 0 ? n : 1);
	size_t got = fread(f, 1, n > 0 ? n : 0, fp);
	fclose(fp);
	uint32_t result = verify(f, got);
	free(f);
	return result;
}
