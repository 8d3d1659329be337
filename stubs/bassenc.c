/* Stand-in for the native "bassenc" library, which can't be had here (README.md). An encoder runs
   its command line through /bin/sh -c, gets the channel's PCM on its STDIN (a WAV header first
   unless BASS_ENCODE_NOHEAD) as the channel is read, and its STDOUT is read on a thread and handed
   to the ENCODEPROC. Channels are 16-bit, so the FP flags change nothing. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include "stub.h"

#define MAXENCODERS 64
#define HANDLEBASE 0x10000

typedef struct {
	DWORD handle, channel;
	pid_t pid;
	int in, out, paused;
	volatile int done; /* its STDOUT has ended and all of it has been handed on */
	ENCODEPROC *proc;
	ENCODEPROCEX *procex;
	void *user;
	QWORD offset;
	pthread_t thread;
} Encoder;

static Encoder *encoders[MAXENCODERS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
extern char **environ;

static void put(Encoder *e, const char *p, DWORD length)
{
	while (e->in >= 0 && length) {
		ssize_t n = write(e->in, p, length);
		if (n < 0 && errno == EINTR) continue;
		if (n <= 0) { /* the program has gone */
			close(e->in);
			e->in = -1;
			break;
		}
		p += n;
		length -= n;
	}
}

static void feed(void *user, const void *buffer, DWORD length)
{
	Encoder *e = user;
	if (!e->paused) put(e, buffer, length);
}

static void *reader(void *user)
{
	Encoder *e = user;
	char buffer[65536];
	for (;;) {
		ssize_t n = read(e->out, buffer, sizeof buffer);
		if (n < 0 && errno == EINTR) continue;
		if (n <= 0) break;
		if (e->proc) e->proc(e->handle, e->channel, buffer, n, e->user);
		if (e->procex) e->procex(e->handle, e->channel, buffer, n, e->offset, e->user);
		e->offset += n;
	}
	e->done = 1;
	return NULL;
}

static char *quoted(const char *cmdline, const char *file)
{
	char *out = malloc(strlen(cmdline) + strlen(file) * 4 + 4), *p = stpcpy(out, cmdline);
	*p++ = ' ';
	*p++ = '\'';
	for (; *file; file++)
		if (*file == '\'') p = stpcpy(p, "'\\''");
		else *p++ = *file;
	strcpy(p, "'");
	return out;
}

DWORD stub_encode(DWORD channel, const char *cmdline, const void *file, DWORD flags,
	ENCODEPROC *proc, ENCODEPROCEX *procex, void *user)
{
	BASS_CHANNELINFO info;
	int in[2], out[2];
	if (!BASS_ChannelGetInfo(channel, &info)) return 0;
	if (!cmdline) {
		stub_error(BASS_ERROR_ILLPARAM);
		return 0;
	}
	char *name = stub_utf8(file, flags), *command = name ? quoted(cmdline, name) : strdup(cmdline);
	free(name);
	signal(SIGPIPE, SIG_IGN); /* a program that has gone must not end the host */
	Encoder *e = calloc(1, sizeof *e);
	posix_spawn_file_actions_t actions;
	posix_spawnattr_t attr;
	sigset_t pipe;
	sigemptyset(&pipe);
	sigaddset(&pipe, SIGPIPE);
	posix_spawnattr_init(&attr);
	posix_spawnattr_setsigdefault(&attr, &pipe);
	posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSIGDEF);
	posix_spawn_file_actions_init(&actions);
	int ok = pipe2(in, O_CLOEXEC) == 0;
	if (ok && pipe2(out, O_CLOEXEC)) {
		close(in[0]);
		close(in[1]);
		ok = 0;
	}
	if (ok) {
		char *argv[] = { "sh", "-c", command, NULL };
		posix_spawn_file_actions_adddup2(&actions, in[0], 0);
		posix_spawn_file_actions_adddup2(&actions, out[1], 1);
		ok = posix_spawn(&e->pid, "/bin/sh", &actions, &attr, argv, environ) == 0;
		close(in[0]);
		close(out[1]);
		if (!ok) {
			close(in[1]);
			close(out[0]);
		}
	}
	posix_spawn_file_actions_destroy(&actions);
	posix_spawnattr_destroy(&attr);
	free(command);
	pthread_mutex_lock(&lock);
	for (int i = 0; ok && i < MAXENCODERS && !e->handle; i++)
		if (!encoders[i]) {
			encoders[i] = e;
			e->handle = HANDLEBASE + i;
		}
	pthread_mutex_unlock(&lock);
	if (!e->handle) {
		if (ok) {
			close(in[1]);
			close(out[0]);
			waitpid(e->pid, NULL, 0);
		}
		free(e);
		stub_error(BASS_ERROR_CREATE);
		return 0;
	}
	e->channel = channel;
	e->in = in[1];
	e->out = out[0];
	e->paused = (flags & BASS_ENCODE_PAUSE) != 0;
	e->proc = proc;
	e->procex = procex;
	e->user = user;
	if (!(flags & BASS_ENCODE_NOHEAD)) { /* WAV header of a stream whose length is not known */
		unsigned char h[44] = "RIFF\xff\xff\xff\xffWAVEfmt \x10\0\0\0\x01\0";
		DWORD align = info.chans * 2, rate = info.freq * align;
		h[22] = info.chans;
		memcpy(h + 24, &info.freq, 4);
		memcpy(h + 28, &rate, 4);
		h[32] = align;
		h[34] = 16;
		memcpy(h + 36, "data\xff\xff\xff\xff", 8);
		put(e, (char *)h, sizeof h);
	}
	pthread_create(&e->thread, NULL, reader, e);
	stub_hook(channel, feed, e, 1);
	stub_error(BASS_OK);
	return e->handle;
}

DWORD BASS_Encode_Start(DWORD channel, const void *cmdline, DWORD flags, ENCODEPROC *proc, void *user)
{
	char *command = stub_utf8(cmdline, flags);
	DWORD handle = stub_encode(channel, command, NULL, flags, proc, NULL, user);
	free(command);
	return handle;
}

static Encoder *find(DWORD handle, int remove)
{
	pthread_mutex_lock(&lock);
	Encoder *e = handle >= HANDLEBASE && handle < HANDLEBASE + MAXENCODERS ? encoders[handle - HANDLEBASE] : NULL;
	if (e && remove) encoders[handle - HANDLEBASE] = NULL;
	pthread_mutex_unlock(&lock);
	stub_error(e ? BASS_OK : BASS_ERROR_HANDLE);
	return e;
}

/* BASSActive: 0 stopped, 1 playing, 3 paused */
DWORD BASS_Encode_IsActive(DWORD handle)
{
	Encoder *e = find(handle, 0);
	return !e || e->done ? 0 : e->paused ? 3 : 1;
}

/* closes the program's STDIN, hands on the rest of its output and waits for it to end */
BOOL BASS_Encode_Stop(DWORD handle)
{
	Encoder *e = find(handle, 1);
	if (!e) return 0;
	stub_hook(e->channel, feed, e, 0);
	if (e->in >= 0) close(e->in);
	pthread_join(e->thread, NULL);
	close(e->out);
	waitpid(e->pid, NULL, 0);
	free(e);
	return 1;
}
