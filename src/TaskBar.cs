/*
 * Asks the Windows shell, through SHAppBarMessage in shell32.dll, for the taskbar's edge and
 * screen rectangle and returns them in an APPBARDATA structure, or a zero-filled one when the call
 * fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Hmi_Bridge
{
    public static class TaskBar
    {
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
            public int Width => right - left;
            public int Height => bottom - top;
        }

        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        private const int ABM_GETTASKBARPOS = 0x00000005;

        [DllImport("shell32.dll")]
        public static extern int SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        public static APPBARDATA GetTaskBar()
        {
            APPBARDATA thedata = new APPBARDATA();
            // The API requires cbSize to hold the marshalled size of the structure before the
            // call.
            thedata.cbSize = Marshal.SizeOf(thedata);
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref thedata) != 0)
            {
                return thedata;
            }

            return new APPBARDATA();
        }


    }
}
