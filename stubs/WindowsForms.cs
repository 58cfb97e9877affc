// Stand-in for the two Windows Forms types src/ uses to read the OS power line. Mono's
// Windows Forms does not implement SystemInformation.PowerStatus, so the host sets the line
// here; it reports Online, as the OS does for a machine on mains, until the host sets another.
namespace System.Windows.Forms
{
    public enum PowerLineStatus
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }

    public class PowerStatus
    {
        public PowerLineStatus PowerLineStatus { get; set; } = PowerLineStatus.Online;
    }

    public static class SystemInformation
    {
        public static PowerStatus PowerStatus { get; } = new PowerStatus();
    }
}
