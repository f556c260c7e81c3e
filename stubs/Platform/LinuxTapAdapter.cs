// Stands in for the Windows virtual adapter of VeltevioVirtualNicService (Wintun "Veltevio Rete"):
// a Linux TAP device opened through /dev/net/tun (ioctl TUNSETIFF, IFF_TAP | IFF_NO_PI), so the
// frames the system sends to the PLC subnet reach VirtualPlcNetworkEngine and its frames come back.
// The address is set with iproute2 (`ip`); creating the device needs CAP_NET_ADMIN. The device lives
// as long as this object keeps it open.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Veltevio.Host.Vpn;

namespace Veltevio.Host.Platform;

internal sealed class LinuxTapAdapter : IVirtualNicAdapter
{
    private const int O_RDWR = 2;
    private const int O_CLOEXEC = 0x80000;
    private const ulong TUNSETIFF = 0x400454CA;
    private const short IFF_TAP = 0x0002;
    private const short IFF_NO_PI = 0x1000;
    private const short POLLIN = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, ulong request, byte[] ifreq);

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(ref PollFd fds, ulong count, int timeoutMs);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    private static extern unsafe nint write(int fd, byte* buffer, nint count);

    [DllImport("libc")]
    private static extern int close(int fd);

    [DllImport("libc")]
    private static extern uint if_nametoindex([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    private int _fd;

    public LinuxTapAdapter(string name)
    {
        _fd = open("/dev/net/tun", O_RDWR | O_CLOEXEC);
        if (_fd < 0)
            throw new InvalidOperationException($"Impossibile aprire /dev/net/tun (errno {Marshal.GetLastPInvokeError()}).");

        // struct ifreq: 16 bytes of interface name, then the flags (short) of the union.
        var ifreq = new byte[40];
        Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 15), ifreq, 0);
        BitConverter.GetBytes((short)(IFF_TAP | IFF_NO_PI)).CopyTo(ifreq, 16);
        if (ioctl(_fd, TUNSETIFF, ifreq) < 0)
        {
            var errno = Marshal.GetLastPInvokeError();
            close(_fd);
            throw new InvalidOperationException($"Creazione della scheda virtuale TAP '{name}' non riuscita (errno {errno}): servono i privilegi di root (CAP_NET_ADMIN).");
        }

        Name = Encoding.ASCII.GetString(ifreq, 0, 16).TrimEnd('\0');
        InstanceId = "ifindex " + if_nametoindex(Name);
    }

    public string Name { get; }
    public string InstanceId { get; }

    public async Task ConfigureAsync(IPAddress address, int prefixLength)
    {
        await RunIpAsync("addr", "replace", $"{address}/{prefixLength}", "dev", Name);
        await RunIpAsync("link", "set", "dev", Name, "up");
        Console.WriteLine($"[tap] {Name}: {address}/{prefixLength} attivo.");
    }

    public async Task UnconfigureAsync()
    {
        await RunIpAsync("addr", "flush", "dev", Name);
        await RunIpAsync("link", "set", "dev", Name, "down");
        Console.WriteLine($"[tap] {Name}: disattivato.");
    }

    public int ReadFrame(byte[] buffer, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var fds = new PollFd { Fd = _fd, Events = POLLIN };
            var ready = poll(ref fds, 1, 250);
            if (ready < 0 && Marshal.GetLastPInvokeError() != 4 /* EINTR */)
                throw new IOException($"poll sulla scheda TAP non riuscito (errno {Marshal.GetLastPInvokeError()}).");
            if (ready <= 0)
                continue;

            var length = read(_fd, buffer, buffer.Length);
            if (length < 0)
                throw new IOException($"Lettura dalla scheda TAP non riuscita (errno {Marshal.GetLastPInvokeError()}).");
            return (int)length;
        }

        return 0;
    }

    public unsafe void WriteFrame(ReadOnlySpan<byte> frame)
    {
        fixed (byte* data = frame)
        {
            // A failed write (device going away) drops the frame, as a full adapter queue would.
            write(_fd, data, frame.Length);
        }
    }

    public void Dispose()
    {
        var fd = Interlocked.Exchange(ref _fd, -1);
        if (fd >= 0)
            close(fd);
    }

    private static async Task RunIpAsync(params string[] arguments)
    {
        var (code, output) = await IndustrialVpnService.RunProcessAsync("ip", arguments);
        if (code != 0)
            throw new InvalidOperationException($"Comando 'ip {string.Join(' ', arguments)}' non riuscito: {output.Trim()}");
    }
}
