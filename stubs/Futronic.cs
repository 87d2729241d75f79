// Stand-in for the Futronic FS26 device library (a device's library, not served here): a scanner
// whose finger is the image file named by the environment variable FUTRONIC_FINGER.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Futronic.Devices.FS26
{
    public class DeviceAccessor
    {
        public FingerprintDevice AccessFingerprintDevice()
        {
            var file = Environment.GetEnvironmentVariable("FUTRONIC_FINGER");
            if (file == null)
                throw new InvalidOperationException("No FS26 scanner attached.");
            return new FingerprintDevice(file);
        }
    }

    public class FingerprintDevice
    {
        private readonly string file;
        private volatile bool detecting;

        internal FingerprintDevice(string file) { this.file = file; }

        public event EventHandler FingerDetected;

        public void StartFingerDetection()
        {
            detecting = true;
            new Thread(() =>
            {
                // The event goes to a handler attached after the start, as a finger comes later.
                while (detecting && (FingerDetected == null || !File.Exists(file)))
                    Thread.Sleep(50);
                if (detecting)
                    FingerDetected(this, EventArgs.Empty);
            }) { IsBackground = true }.Start();
        }

        public void StopFingerDetection() { detecting = false; }

        public Bitmap ReadFingerprint() => new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
    }
}
