// Stand-in for the host's contract library Contract.Common: the device and profile records
// that every feature carries, and the host's constants. Written from how src/ uses them.
using System;

namespace Contract.Common
{
    /// <summary>A feature record exchanged between the host and a configurator.</summary>
    public interface IFeature
    {
        Device Device { get; set; }
    }

    /// <summary>A connected device as the host's device detection reports it.</summary>
    public class Device
    {
        public uint Vendor_ID { get; set; }
        public uint Product_ID { get; set; }
        public uint Edition_ID { get; set; }
        public long Handle { get; set; }
        public string SKU_ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public Device Clone()
        {
            return (Device)MemberwiseClone();
        }

        public override string ToString()
        {
            return $"{Name} [vid 0x{Vendor_ID:X4} pid 0x{Product_ID:X4} handle {Handle}]";
        }
    }

    /// <summary>A stored profile of one device; the host's store gives each one its Id.</summary>
    public class Profile : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E01");
        public static readonly string _name = "Profile";

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Device Device { get; set; }

        public override string ToString()
        {
            return $"Profile '{Name}' {Id}";
        }
    }

    /// <summary>
    /// Host constants. The install folder is read under two names; both hold the same value.
    /// </summary>
    public static class Constants
    {
        public const uint RAZER_VID = 0x1A2B;
        public const string IXTELIN_BIN = @"C:\Program Files\Ixtelin";
        public const string RAZER_BIN = IXTELIN_BIN;
    }
}
