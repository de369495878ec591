/* Stand-in for the ZTApps application of the terminal: records its arguments in
   /Flash Disk/Logs/ZTApps.txt, then waits until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main (int argc, char *argv[])
{
  FILE *log = fopen ("/Flash Disk/Logs/ZTApps.txt", "a");
  if (log)
  {
    fprintf (log, "ZTApps");
    for (int i = 1; i < argc; i++)
      fprintf (log, " %s", argv[i]);
    fprintf (log, "\n");
    fclose (log);
  }
  for (;;)
    pause ();
}
