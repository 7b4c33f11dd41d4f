/* Stand-in for winspool.drv's SetDefaultPrinter: makes the CUPS queue Name the default printer,
   as `lpadmin -d Name` does, and returns whether that worked. */
#include <sys/wait.h>
#include <unistd.h>

int SetDefaultPrinter(const char *Name)
{
    int status;
    pid_t pid = fork();
    if (pid == 0)
    {
        execlp("lpadmin", "lpadmin", "-d", Name, (char *)NULL);
        _exit(127);
    }
    return pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0;
}
