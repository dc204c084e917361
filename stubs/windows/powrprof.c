/* Stand-in for Windows' powrprof.dll under Mono on machines without Windows: only SetSuspendState
   (Telegram "standby", an approved "sleep"); the request is recorded (aufzeichnen.h) and reported done. */
#include "aufzeichnen.h"

int SetSuspendState(int hibernate, int forceCritical, int disableWakeEvent)
{
    (void)forceCritical; (void)disableWakeEvent;
    return aufzeichnen(hibernate ? "SetSuspendState hibernate" : "SetSuspendState sleep");
}
