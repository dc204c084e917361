/* Shared by the user32 and powrprof stand-ins: there is no session to lock and no power state to
   change here, so a request becomes a line "<time> <request>" in the file SPIRIT_POWER_LOG. */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

static int aufzeichnen(const char *anfrage)
{
    const char *datei = getenv("SPIRIT_POWER_LOG");
    char zeit[32];
    time_t jetzt = time(NULL);
    if (!datei || !*datei) { return 1; }
    FILE *f = fopen(datei, "a");
    if (!f) { return 0; }
    strftime(zeit, sizeof zeit, "%Y-%m-%dT%H:%M:%S", localtime(&jetzt));
    fprintf(f, "%s %s\n", zeit, anfrage);
    fclose(f);
    return 1;
}
