/*
 * Stand-in for the Windows shell's SHAppBarMessage (shell32.dll), which Linux machines lack.
 * It is not the shell: for ABM_GETTASKBARPOS it reports the taskbar rectangle given in the
 * environment variable TASKBAR_RECT ("left,top,right,bottom"). When the variable is unset,
 * cbSize differs from this APPBARDATA or the message is another, it returns 0, as the shell
 * does when it has no answer.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define ABM_GETTASKBARPOS 5

typedef struct
{
    int left;
    int top;
    int right;
    int bottom;
} RECT;

/* Same field order as TaskBar.APPBARDATA. */
typedef struct
{
    int cbSize;
    void *hWnd;
    int uCallbackMessage;
    int uEdge;
    RECT rc;
    intptr_t lParam;
} APPBARDATA;

int SHAppBarMessage(int dwMessage, APPBARDATA *pData)
{
    const char *rect = getenv("TASKBAR_RECT");
    RECT rc;

    if (dwMessage != ABM_GETTASKBARPOS || pData->cbSize != (int)sizeof(APPBARDATA) || rect == NULL)
        return 0;
    if (sscanf(rect, "%d,%d,%d,%d", &rc.left, &rc.top, &rc.right, &rc.bottom) != 4)
        return 0;

    pData->rc = rc;
    return 1;
}
