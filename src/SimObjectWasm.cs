using PSX.NET.MSFS.Shared;
using System.Runtime.InteropServices;

namespace PSX.NET.MSFS.Client
{
    // These structs lie one after another in the sim-side module's client data area, status
    // first, so their fixed sizes are the contract with that module.

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimObjectWasmStatus
    {
        /// <summary>
        /// Four bytes at the very start of the area.
        /// </summary>
        public int Status;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimObjectWasmUpdate
    {
        /// <summary>
        /// 32 bytes, so at most 31 characters and a terminator; a longer callsign is cut when
        /// marshalled. The whole struct is 32 + 256 + 7 × 8 + 4 = 348 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AtcID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public double GroundSpeed;
        public int OnGround;

        /// <summary>
        /// OnGround true becomes 1, false 0.
        /// </summary>
        public static SimObjectWasmUpdate Convert(SimObjectAircraftUpdateModel update)
        {
            return new SimObjectWasmUpdate()
            {
                AtcID = update.Callsign,
                Title = update.Title,
                Latitude = update.Latitude,
                Longitude = update.Longitude,
                Altitude = update.Altitude,
                Pitch = update.Pitch,
                Bank = update.Bank,
                Heading = update.Heading,
                GroundSpeed = update.GroundSpeed,
                OnGround = update.OnGround ? 1 : 0
            };
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimObjectWasmDelete
    {
        /// <summary>
        /// The same 32-byte width as the update's AtcID, so a delete names traffic the way an
        /// update did.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string AtcID;
    }
}
