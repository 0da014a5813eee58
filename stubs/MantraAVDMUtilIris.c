/* Stand-in for MantraAVDMUtilIris.exe, the service's dependent utility: it stays running until it is ended,
   holding none of its parent's input or output open. */
#include <unistd.h>

int main(void)
{
    close(0);
    close(1);
    close(2);
    for (;;)
        pause();
}
