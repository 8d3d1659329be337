/* Stand-in for the native "bassenc_mp3" library, which can't be had here (README.md): it runs
   Debian's lame with the options given on the channel's PCM (with its WAV header), to the file or
   to the ENCODEPROCEX with its running offset (to nowhere when the proc is NULL). */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include "stub.h"

DWORD BASS_Encode_MP3_GetVersion(void) { return STUB_VERSION; }

static DWORD start(DWORD channel, const void *options, DWORD flags, ENCODEPROCEX *proc, void *user, const void *file)
{
	char *text = stub_utf8(options, flags), *cmdline;
	if (asprintf(&cmdline, "lame --quiet %s -%s", text ? text : "", file ? "" : " -") < 0) return 0;
	DWORD handle = stub_encode(channel, cmdline, file, flags & ~BASS_ENCODE_NOHEAD, NULL, proc, user);
	free(text);
	free(cmdline);
	return handle;
}

DWORD BASS_Encode_MP3_Start(DWORD channel, const void *options, DWORD flags, ENCODEPROCEX *proc, void *user)
{
	return start(channel, options, flags, proc, user, NULL);
}

DWORD BASS_Encode_MP3_StartFile(DWORD channel, const void *options, DWORD flags, const void *filename)
{
	return start(channel, options, flags, NULL, NULL, filename);
}
