/* Shared by the stand-ins in this folder for the native libraries that the managed code binds
   (README.md names them): the C side of the managed DllImports, and what libbass.so and
   libbassenc.so offer the other stand-ins. */
#include <stdint.h>

typedef uint32_t DWORD;
typedef uint64_t QWORD;
typedef int BOOL;

#define STUB_VERSION 0x01000102 /* the stand-ins' own version, 1.0.1.2 */
#define BASS_UNICODE 0x80000000u
#define BASS_ENCODE_NOHEAD 1
#define BASS_ENCODE_PAUSE 32

/* the values of the managed BASSError */
enum { BASS_OK = 0, BASS_ERROR_MEM = 1, BASS_ERROR_FILEOPEN = 2, BASS_ERROR_HANDLE = 5,
	BASS_ERROR_ILLPARAM = 20, BASS_ERROR_CREATE = 33, BASS_ERROR_NOTAVAIL = 37,
	BASS_ERROR_FILEFORM = 41, BASS_ERROR_ENDED = 45 };

typedef struct {
	DWORD freq, chans, flags, ctype, origres, plugin, sample;
	const char *filename;
} BASS_CHANNELINFO;

typedef void ENCODEPROC(DWORD handle, DWORD channel, const void *buffer, DWORD length, void *user);
typedef void ENCODEPROCEX(DWORD handle, DWORD channel, const void *buffer, DWORD length, QWORD offset, void *user);
typedef void STUB_FEED(void *user, const void *buffer, DWORD length);

/* libbass.so */
BOOL BASS_ChannelGetInfo(DWORD handle, BASS_CHANNELINFO *info);
void stub_error(int code); /* sets the calling thread's error */
char *stub_utf8(const void *text, DWORD flags); /* malloc'd UTF-8 copy; UTF-16 with BASS_UNICODE */
BOOL stub_hook(DWORD channel, STUB_FEED *feed, void *user, BOOL add); /* fed each block read */

/* libbassenc.so: runs cmdline, with the quoted file (UTF-16 with BASS_UNICODE) appended unless it
   is NULL, and hands its STDOUT to the proc */
DWORD stub_encode(DWORD channel, const char *cmdline, const void *file, DWORD flags,
	ENCODEPROC *proc, ENCODEPROCEX *procex, void *user);
