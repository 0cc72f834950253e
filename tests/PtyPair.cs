/*
 * Gives tests a serial link without hardware: the constructor starts socat, waits for its two
 * links in a private temp folder and opens the test's end, ReadOther reads from that end, and
 * Dispose closes the port before stopping socat and removing the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace ObnoTec.Tests
{
    /// <summary>
    /// A serial cable: socat links two ptys. The device opens Path; the test talks through Other.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        /// <summary>
        /// A new GUID folder per pair keeps link names of different pairs apart.
        /// </summary>
        private readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());

        public string Path => System.IO.Path.Combine(folder, "device");

        public SerialPort Other { get; }

        public PtyPair()
        {
            Directory.CreateDirectory(folder);
            var otherPath = System.IO.Path.Combine(folder, "other");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Path} pty,raw,echo=0,link={otherPath}") { UseShellExecute = false });
            // Opening the port before both links exist would fail, so this polls for them for up
            // to five seconds.
            TestHelpers.WaitFor(() => File.Exists(Path) && File.Exists(otherPath), 5000);
            Other = new SerialPort(otherPath) { ReadTimeout = 2000 };
            Other.Open();
        }

        public byte[] ReadOther(int count)
        {
            var buffer = new byte[count];
            // A serial read may return fewer bytes than asked, so this loops until count bytes
            // have come or the two-second ReadTimeout throws.
            for (int read = 0; read < count;)
                read += Other.Read(buffer, read, count - read);
            return buffer;
        }

        public void Dispose()
        {
            Other.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
