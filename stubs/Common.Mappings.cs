// Stand-in for the host's mapping contracts (Common.MappingsLib, Common.MappingsValidatorLib).
// Written from how src/ calls them.
using System;
using System.Collections.Generic;
using Common.Internal;
using Contract.Common;
using Contract.MacroLib;
using Contract.MappingsLib;
using Contract.MappingStateLib;

namespace Common.MappingsLib
{
    public interface IMappingsResolver
    {
        bool Set(MappingState item);
    }

    public interface IDeviceMappingsResolver : IFeatureResolver<Mappings>, IMappingsResolver
    {
        uint Id { get; }
    }

    public interface IDataMappingsResolver : IFeatureResolver<Mappings>
    {
        uint Id { get; }
        bool SetSyncActuationPoints(Mapping mapping, Device device);
    }

    public interface IDeviceMappingsFunctionLock
    {
        uint Id { get; }
        bool SetFunctionLock(Device device, bool state);
    }

    /// <summary>Checks stored mappings against the device's defaults; false means it changed them.</summary>
    public interface IMappingsChecker
    {
        event Action<long> MappingsUpdatedEvent;
        bool ValidateMappings(Device device, ref List<Mapping> mappings, List<Mapping> defaultMappings);
    }
}

namespace Common.MappingsValidatorLib
{
    public interface IMappingsValidator
    {
        bool ToIgnore(Mapping mapping);
        bool IsValid(Mapping mapping);
        bool IsValid(Macro macro);
    }
}
