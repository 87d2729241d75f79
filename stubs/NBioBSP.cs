// Stand-in for the NITGEN NBioBSP SDK (a device's SDK, not served here): a reader whose finger
// is the file named by the environment variable NBIOBSP_FINGER; its FIR is that file's bytes.
using System;
using System.IO;
using System.Linq;

namespace NITGEN.SDK.NBioBSP
{
    public class NBioAPI
    {
        private short openedDeviceID = Type.DEVICE_ID.NONE;

        public uint OpenDevice(ushort deviceID)
        {
            if (Environment.GetEnvironmentVariable("NBIOBSP_FINGER") == null)
                return Error.DEVICE_OPEN_FAIL;
            openedDeviceID = (short)deviceID;
            return Error.NONE;
        }

        public short GetOpenedDeviceID() => openedDeviceID;

        public uint CloseDevice(ushort deviceID)
        {
            openedDeviceID = Type.DEVICE_ID.NONE;
            return Error.NONE;
        }

        public uint GetInitInfo(out Type.INIT_INFO_0 initInfo)
        {
            initInfo = new Type.INIT_INFO_0();
            return Error.NONE;
        }

        /// <summary>
        /// The settings are discarded in this stub, unlike the SDK, where they apply to later
        /// captures.
        /// </summary>
        public uint SetInitInfo(byte structureType, Type.INIT_INFO_0 initInfo) => Error.NONE;

        public uint Capture(out Type.HFIR hFIR)
        {
            hFIR = null;
            var file = Environment.GetEnvironmentVariable("NBIOBSP_FINGER");
            if (openedDeviceID == Type.DEVICE_ID.NONE)
                return Error.DEVICE_NOT_OPENED;
            if (!File.Exists(file))
                return Error.CAPTURE_FAIL;
            hFIR = new Type.HFIR { Data = File.ReadAllBytes(file) };
            return Error.NONE;
        }

        /// <summary>
        /// Enrolling here is a plain capture that ignores the payload, unlike the SDK's enrollment.
        /// </summary>
        public uint Enroll(out Type.HFIR hFIR, Type.FIR_PAYLOAD payload) => Capture(out hFIR);

        public uint GetTextFIRFromHandle(Type.HFIR hFIR, out Type.FIR_TEXTENCODE textFIR, bool isWide)
        {
            textFIR = new Type.FIR_TEXTENCODE { TextFIR = Convert.ToBase64String(hFIR.Data) };
            return Error.NONE;
        }

        /// <summary>
        /// Only byte-for-byte identical FIRs match in this stub, ignoring the payload; the SDK
        /// compares fingerprints by similarity under its security level.
        /// </summary>
        public uint VerifyMatch(Type.HFIR capturedFIR, Type.FIR_TEXTENCODE storedFIR, out bool result, Type.FIR_PAYLOAD payload)
        {
            result = false;
            if (capturedFIR == null)
                return Error.INVALID_HANDLE;
            try
            {
                result = capturedFIR.Data.SequenceEqual(Convert.FromBase64String(storedFIR.TextFIR));
                return Error.NONE;
            }
            catch (FormatException)
            {
                return Error.INVALID_FIR;
            }
        }

        public class IndexSearch
        {
            public IndexSearch(NBioAPI api) { }
        }

        public static class Error
        {
            public const uint NONE = 0, INVALID_HANDLE = 1, INVALID_FIR = 2, DEVICE_OPEN_FAIL = 3, DEVICE_NOT_OPENED = 4, CAPTURE_FAIL = 5;
        }

        public static class Type
        {
            public static class DEVICE_ID { public const short NONE = 0; }
            public static class FIR_SECURITY_LEVEL { public const uint BELOW_NORMAL = 4; }
            public static class WINDOW_STYLE { public const uint NO_WELCOME = 0x10000; }

            public class INIT_INFO_0
            {
                public uint EnrollImageQuality = 50, VerifyImageQuality = 30, DefaultTimeout = 10000, SecurityLevel = 5;
            }

            public class WINDOW_OPTION { public uint WindowStyle; }
            public class FIR_PAYLOAD { }
            public class FIR_TEXTENCODE { public string TextFIR; }
            public class HFIR { internal byte[] Data; }
        }
    }
}
