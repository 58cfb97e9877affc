/*
 * Narrows the base validator for one device type: it rejects modifier-key mappings and every
 * macro, and all other mappings follow the base group rules.
 */
namespace Configurator.Features
{
    using Contract.MappingsLib;
    using Contract.MacroLib;
    using Common.MappingsValidatorLib;

	public class MappingsValidatorSingleOBM : MappingsValidator
    {
        public override bool ToIgnore(Mapping mapping)
        {
            return false;
        }

        public override bool IsValid(Mapping mapping)
        {
			if (MappingGroup.ModifierKey == mapping.MappingGroup)
			{
				return false;
			}
			return base.IsValid(mapping);
        }

        public override bool IsValid(Macro macro)
        {
            return false;
        }
    }
}
