// Stand-in for the host's key-mapping and macro contracts (Contract.MappingsLib,
// Contract.DefaultMappingsLib, Contract.MacroLib): the records the mappings features and the
// project's MappingsValidator read. Written from how src/ uses them.
using System;
using System.Collections.Generic;
using Contract.Common;

namespace Contract.MappingsLib
{
    public enum MappingGroup
    {
        Button,
        MarcoEngaged,
        ModifierKey,
        Mouse,
        Sensitivity,
        Multimedia,
        Custom
    }

    public enum MouseAssignment
    {
        LeftClick,
        RightClick,
        MiddleClick,
        MouseWheelLeft,
        MouseWheelRight,
        Scroll,
        ScrollStop,
        ButtonClick
    }

    public enum SensitivityAssignment
    {
        SniperMode,
        SensitivityToggle,
        IncreaseSensitivity,
        DecreaseSensitivity,
        EnableSensitivityRange
    }

    public enum MultimediaAssignment
    {
        Play,
        Pause,
        Stop,
        NextTrack,
        PreviousTrack,
        WWWSearch,
        Calculator,
        LaunchMediaPlayer
    }

    public class TurboMode
    {
        public bool IsTurbo { get; set; }
    }

    public class MouseGroup
    {
        public MouseAssignment MouseAssignment { get; set; }
        public TurboMode TurboMode { get; set; } = new TurboMode();
    }

    public class SensitivityGroup
    {
        public SensitivityAssignment SensitivityAssignment { get; set; }
    }

    public class MultimediaGroup
    {
        public MultimediaAssignment MultimediaAssignment { get; set; }
    }

    /// <summary>What one key does; Key names the key it is on.</summary>
    public class Mapping
    {
        public uint Key { get; set; }
        public MappingGroup MappingGroup { get; set; }
        public MouseGroup MouseGroup { get; set; } = new MouseGroup();
        public SensitivityGroup SensitivityGroup { get; set; } = new SensitivityGroup();
        public MultimediaGroup MultimediaGroup { get; set; } = new MultimediaGroup();
    }

    public class Mappings : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E14");
        public static readonly string _name = "Mappings";
        public Device Device { get; set; }
        public Profile Profile { get; set; }
        public List<Mapping> MappingList { get; set; } = new List<Mapping>();
    }
}

namespace Contract.DefaultMappingsLib
{
    using Contract.MappingsLib;

    public class DefaultMappings : IFeature
    {
        public static readonly Guid _id = new Guid("0C0F9D1E-6E54-4B8C-9D0B-6A1B2C3D4E15");
        public static readonly string _name = "DefaultMappings";
        public Device Device { get; set; }
        public List<Mapping> MappingList { get; set; } = new List<Mapping>();
    }
}

namespace Contract.MacroLib
{
    public enum MacroEventType : uint
    {
        Press,
        Release,
        MouseMovement
    }

    public enum MouseMovementType : uint
    {
        MouseButton
    }

    public class MouseMovement
    {
        public uint Type { get; set; }
    }

    public class MacroEvent
    {
        public uint Type { get; set; }
        public List<MouseMovement> MouseMovement { get; set; } = new List<MouseMovement>();
    }

    public class Macro
    {
        public List<MacroEvent> MacroEvents { get; set; } = new List<MacroEvent>();
    }
}
