/* Stand-in for the native "bassenc_aac" library, which can't be had here (README.md): it runs
   Debian's ffmpeg AAC encoder on the channel's PCM (with its WAV header) and writes ADTS, to the
   file or to the ENCODEPROCEX with its running offset. Of the options, "--bitrate" (bits/s) is
   taken. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "stub.h"

DWORD BASS_Encode_AAC_GetVersion(void) { return STUB_VERSION; }

static DWORD start(DWORD channel, const void *options, DWORD flags, ENCODEPROCEX *proc, void *user, const void *file)
{
	char *text = stub_utf8(options, flags), *bitrate = text ? strstr(text, "--bitrate") : NULL, *cmdline;
	long bits = bitrate ? strtol(bitrate + 9 + (bitrate[9] == '='), NULL, 10) : 0;
	free(text);
	if (asprintf(&cmdline, "ffmpeg -loglevel error -f wav -i - -c:a aac -b:a %ld -f adts -y%s",
			bits > 0 ? bits : 128000, file ? "" : " -") < 0) return 0;
	DWORD handle = stub_encode(channel, cmdline, file, flags & ~BASS_ENCODE_NOHEAD, NULL, proc, user);
	free(cmdline);
	return handle;
}

DWORD BASS_Encode_AAC_Start(DWORD channel, const void *options, DWORD flags, ENCODEPROCEX *proc, void *user)
{
	return start(channel, options, flags, proc, user, NULL);
}

DWORD BASS_Encode_AAC_StartFile(DWORD channel, const void *options, DWORD flags, const void *filename)
{
	return start(channel, options, flags, NULL, NULL, filename);
}
