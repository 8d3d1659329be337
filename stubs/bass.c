/* Stand-in for the native "bass" library, which can't be had here (README.md). It opens 16-bit PCM
   WAV files as channels and reads their samples, reads a FLAC file's STREAMINFO figures and its
   APPLICATION metadata blocks (its samples are not decoded), hands each block read to the
   channel's encoders, and keeps errors per thread. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "stub.h"

#define BASS_TAG_FLAC_METADATA 0x12000
#define MAXCHANNELS 256
#define MAXHOOKS 8

typedef struct { char id[4]; DWORD length; void *data; } TAG_FLAC_METADATA;

typedef struct {
	FILE *file;
	BASS_CHANNELINFO info;
	QWORD left; /* PCM bytes still to read; a FLAC channel has none */
	TAG_FLAC_METADATA *blocks;
	int nblocks;
	struct { STUB_FEED *feed; void *user; } hooks[MAXHOOKS];
} Channel;

static Channel *channels[MAXCHANNELS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread int error;

void stub_error(int code) { error = code; }

int BASS_ErrorGetCode(void) { return error; }

static Channel *get(DWORD handle)
{
	Channel *c = handle >= 1 && handle <= MAXCHANNELS ? channels[handle - 1] : NULL;
	stub_error(c ? BASS_OK : BASS_ERROR_HANDLE);
	return c;
}

char *stub_utf8(const void *text, DWORD flags)
{
	if (!text) return NULL;
	if (!(flags & BASS_UNICODE)) return strdup(text);
	const uint16_t *w = text;
	size_t n = 0;
	while (w[n]) n++;
	unsigned char *out = malloc(n * 3 + 1), *p = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else {
			int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*p++ = ((0xFF00 >> (more + 1)) & 0xFF) | (c >> (6 * more)); /* 110, 1110 or 11110 */
			while (more--) *p++ = 0x80 | ((c >> (6 * more)) & 0x3F);
		}
	}
	*p = 0;
	return (char *)out;
}

static DWORD le(const unsigned char *b, int n)
{
	DWORD v = 0;
	while (n--) v = v << 8 | b[n];
	return v;
}

/* RIFF/WAVE: the "fmt " chunk must be 16-bit PCM; the channel reads the "data" chunk */
static int open_wav(Channel *c)
{
	unsigned char h[8], fmt[16];
	int bits = 0;
	if (fread(h, 1, 4, c->file) != 4 || memcmp(h, "WAVE", 4)) return 0;
	while (fread(h, 1, 8, c->file) == 8) {
		DWORD size = le(h + 4, 4);
		if (!memcmp(h, "data", 4)) {
			c->left = size;
			return bits == 16 && le(fmt, 2) == 1;
		}
		if (!memcmp(h, "fmt ", 4) && size >= 16) {
			if (fread(fmt, 1, 16, c->file) != 16) return 0;
			c->info.chans = le(fmt + 2, 2);
			c->info.freq = le(fmt + 4, 4);
			c->info.origres = bits = le(fmt + 14, 2);
			size -= 16;
		}
		fseek(c->file, size + (size & 1), SEEK_CUR);
	}
	return 0;
}

/* "fLaC" and its metadata blocks: STREAMINFO gives the figures, APPLICATION blocks are kept */
static int open_flac(Channel *c)
{
	unsigned char h[4];
	int last = 0;
	while (!last && fread(h, 1, 4, c->file) == 4) {
		DWORD length = h[1] << 16 | h[2] << 8 | h[3];
		unsigned char *d = malloc(length + 1);
		if (fread(d, 1, length, c->file) != length) { free(d); return 0; }
		last = h[0] & 0x80;
		if ((h[0] & 0x7F) == 0 && length >= 18) {
			c->info.freq = d[10] << 12 | d[11] << 4 | d[12] >> 4;
			c->info.chans = ((d[12] >> 1) & 7) + 1;
			c->info.origres = ((d[12] & 1) << 4 | d[13] >> 4) + 1;
		} else if ((h[0] & 0x7F) == 2 && length >= 4) {
			c->blocks = realloc(c->blocks, (c->nblocks + 1) * sizeof *c->blocks);
			TAG_FLAC_METADATA *b = &c->blocks[c->nblocks++];
			memcpy(b->id, d, 4);
			b->length = length - 4;
			b->data = d + 4;
			continue;
		}
		free(d);
	}
	return c->info.freq != 0;
}

static void release(Channel *c)
{
	for (int i = 0; i < c->nblocks; i++) free((char *)c->blocks[i].data - 4);
	free(c->blocks);
	if (c->file) fclose(c->file);
	free(c);
}

DWORD BASS_StreamCreateFile(const void *file, QWORD offset, QWORD length, DWORD flags)
{
	char *name = stub_utf8(file, flags); /* length: the file's own data chunk sets it */
	(void)length;
	Channel *c = calloc(1, sizeof *c);
	unsigned char magic[4];
	int ok = 0;
	c->file = name ? fopen(name, "rb") : NULL;
	free(name);
	if (!c->file) {
		release(c);
		stub_error(BASS_ERROR_FILEOPEN);
		return 0;
	}
	c->info.flags = flags & ~BASS_UNICODE;
	fseek(c->file, offset, SEEK_SET);
	if (fread(magic, 1, 4, c->file) == 4) {
		if (!memcmp(magic, "RIFF", 4) && fseek(c->file, 4, SEEK_CUR) == 0) ok = open_wav(c);
		else if (!memcmp(magic, "fLaC", 4) && (ok = open_flac(c))) {
			fclose(c->file); /* its samples are not decoded */
			c->file = NULL;
		}
	}
	if (!ok) {
		release(c);
		stub_error(BASS_ERROR_FILEFORM);
		return 0;
	}
	pthread_mutex_lock(&lock);
	DWORD handle = 0;
	for (int i = 0; i < MAXCHANNELS && !handle; i++)
		if (!channels[i]) {
			channels[i] = c;
			handle = i + 1;
		}
	pthread_mutex_unlock(&lock);
	if (!handle) release(c);
	stub_error(handle ? BASS_OK : BASS_ERROR_MEM);
	return handle;
}

BOOL BASS_StreamFree(DWORD handle)
{
	pthread_mutex_lock(&lock);
	Channel *c = get(handle);
	if (c) channels[handle - 1] = NULL;
	pthread_mutex_unlock(&lock);
	if (c) release(c);
	return c != NULL;
}

BOOL BASS_ChannelGetInfo(DWORD handle, BASS_CHANNELINFO *info)
{
	Channel *c = get(handle);
	if (c) *info = c->info;
	return c != NULL;
}

const void *BASS_ChannelGetTags(DWORD handle, DWORD tags)
{
	Channel *c = get(handle);
	if (!c) return NULL;
	if (tags >= BASS_TAG_FLAC_METADATA && tags - BASS_TAG_FLAC_METADATA < (DWORD)c->nblocks)
		return &c->blocks[tags - BASS_TAG_FLAC_METADATA];
	stub_error(BASS_ERROR_NOTAVAIL);
	return NULL;
}

/* reads whole sample frames and hands them to the channel's encoders; -1 once it has ended */
DWORD BASS_ChannelGetData(DWORD handle, void *buffer, DWORD length)
{
	DWORD n = 0;
	pthread_mutex_lock(&lock);
	Channel *c = get(handle);
	if (c && c->file) {
		if (length > c->left) length = c->left;
		length -= length % (c->info.chans * 2);
		n = length ? fread(buffer, 1, length, c->file) : 0;
		c->left = n ? c->left - n : 0;
		for (int i = 0; n && i < MAXHOOKS; i++)
			if (c->hooks[i].feed) c->hooks[i].feed(c->hooks[i].user, buffer, n);
		if (!n) stub_error(BASS_ERROR_ENDED);
	} else if (c)
		stub_error(BASS_ERROR_NOTAVAIL);
	pthread_mutex_unlock(&lock);
	return n ? n : (DWORD)-1;
}

BOOL stub_hook(DWORD channel, STUB_FEED *feed, void *user, BOOL add)
{
	int done = 0;
	pthread_mutex_lock(&lock);
	Channel *c = get(channel);
	for (int i = 0; c && !done && i < MAXHOOKS; i++)
		if (add ? !c->hooks[i].feed : c->hooks[i].feed == feed && c->hooks[i].user == user) {
			c->hooks[i].feed = add ? feed : NULL;
			c->hooks[i].user = user;
			done = 1;
		}
	pthread_mutex_unlock(&lock);
	return done;
}
