/* Stand-in for Windows' user32.dll under Mono on machines without Windows: only LockWorkStation
   (Telegram "lock", an approved "lock"); the request is recorded (aufzeichnen.h) and reported done.
   Every other user32 function stays missing here, so its call fails as before and is caught where
   src/ makes it. */
#include "aufzeichnen.h"

int LockWorkStation(void) { return aufzeichnen("LockWorkStation"); }
