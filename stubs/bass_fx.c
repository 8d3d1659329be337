/* Stand-in for the native "bass_fx" library, which can't be had here (README.md); the managed
   BassFx binds it as "__Internal", which the library's .dll.config maps to libbass_fx.so. */
#include "stub.h"

DWORD BASS_FX_GetVersion(void) { return STUB_VERSION; }
