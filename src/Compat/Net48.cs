// What net48 lacks of the newer framework that the code was written against, as static extension
// members, so the callers' lines stay as written.
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
            => new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
    }
}

namespace WindowPin
{
    // What Mono lacks at run time.
    public static class MonoCompat
    {
        /// <summary>Opens a URL in the desktop's handler. Mono's shell execute does not reach
        /// xdg-open for URLs, so on Unix xdg-open is started directly.</summary>
        public static void ShellOpen(string target)
        {
            var psi = Environment.OSVersion.Platform == PlatformID.Unix
                ? new System.Diagnostics.ProcessStartInfo("xdg-open") { Arguments = "\"" + target.Replace("\"", "%22") + "\"", UseShellExecute = false }
                : new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }

        private static FileStream? _lock;

        /// <summary>Mono's named mutexes are per process; a record lock on a file in the temp
        /// folder is held across processes until this one ends. False when another holds it.</summary>
        public static bool ClaimInstance(string name)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), name.Replace('\\', '-') + "-" + Environment.UserName + ".lock");
                _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                _lock.Lock(0, 1);
                return true;
            }
            catch (IOException) { return false; }
        }
    }

    public static class Net48Compat
    {
        // net48 has no numeric IntPtr, so nint does not show IntPtr's members.
        extension(nint n)
        {
            public static nint Zero => 0;

            public long ToInt64() => n;
        }

        // net48's pipe constructor refuses option bits it does not know; the mutex already keeps
        // one copy per user.
        extension(PipeOptions)
        {
            public static PipeOptions FirstPipeInstance => PipeOptions.None;
        }

        // net48 sets the DPI mode through the manifest only.
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(X500DistinguishedName dn)
        {
            // Reads the DER of the name: a SEQUENCE of SETs, each of SEQUENCE { OID, value }.
            public IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames()
            {
                var der = dn.RawData;
                int p = 0;
                var (_, seqLen, seqAt) = ReadTag(der, ref p);
                var list = new List<X500RelativeDistinguishedName>();
                for (p = seqAt; p < seqAt + seqLen;)
                {
                    var (_, setLen, setAt) = ReadTag(der, ref p);
                    var rdn = new X500RelativeDistinguishedName();
                    for (int q = setAt; q < setAt + setLen;)
                    {
                        var (_, atvLen, atvAt) = ReadTag(der, ref q);
                        int r = atvAt;
                        var (_, oidLen, oidAt) = ReadTag(der, ref r);
                        var (_, valLen, valAt) = ReadTag(der, ref r);
                        rdn.Elements.Add((new Oid(ParseOid(der, oidAt, oidLen)), System.Text.Encoding.UTF8.GetString(der, valAt, valLen)));
                        q = atvAt + atvLen;
                    }
                    list.Add(rdn);
                    p = setAt + setLen;
                }
                return list;
            }
        }

        private static (byte tag, int len, int at) ReadTag(byte[] d, ref int p)
        {
            byte tag = d[p++];
            int len = d[p++];
            if (len >= 0x80)
            {
                int n = len & 0x7F;
                len = 0;
                while (n-- > 0) len = (len << 8) | d[p++];
            }
            int at = p;
            p += len;
            return (tag, len, at);
        }

        private static string ParseOid(byte[] d, int at, int len)
        {
            var parts = new List<string> { (d[at] / 40).ToString(), (d[at] % 40).ToString() };
            long v = 0;
            for (int i = at + 1; i < at + len; i++)
            {
                v = (v << 7) | (uint)(d[i] & 0x7F);
                if ((d[i] & 0x80) == 0) { parts.Add(v.ToString()); v = 0; }
            }
            return string.Join(".", parts);
        }

        public sealed class X500RelativeDistinguishedName
        {
            internal readonly List<(Oid type, string value)> Elements = new();

            public bool HasMultipleElements => Elements.Count > 1;

            public Oid GetSingleElementType() => Elements[0].type;

            public string GetSingleElementValue() => Elements[0].value;
        }
    }
}
