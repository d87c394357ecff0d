/*
 * Checks that GetTaskBar reads the TASKBAR_RECT variable as left, top, right, bottom and derives
 * width and height. When the variable is unset, it returns an empty rectangle.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace Hmi_Bridge.Tests
{
    public class TaskBarTests
    {
        // Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        [Fact]
        public void GetTaskBar_ReturnsShellRectangle()
        {
            setenv("TASKBAR_RECT", "0,1040,1920,1080", 1);
            try
            {
                var rc = TaskBar.GetTaskBar().rc;
                // The width is 1920 − 0 = 1920 and the height is 1080 − 1040 = 40.
                Assert.Equal((0, 1040, 1920, 1080, 1920, 40), (rc.left, rc.top, rc.right, rc.bottom, rc.Width, rc.Height));
            }
            finally
            {
                unsetenv("TASKBAR_RECT");
            }
            Assert.Equal(0, TaskBar.GetTaskBar().rc.Width);
        }
    }
}
