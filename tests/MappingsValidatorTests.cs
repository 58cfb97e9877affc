/*
 * Checks two mapping validators, MappingsValidator and MappingsValidatorSingleOBM. The single-slot
 * one refuses the modifier-key mappings and macros that the other accepts, and the two agree on
 * every mouse case shown. Map builds a bare mapping of one group. MacroOf builds a macro holding
 * one event of a given type, whose mouse movements keep their argument order. Unlisted enum values
 * such as 99 are passed in to show that unknown groups, assignments and macro event types are
 * refused.
 */
using Configurator.Features;
using Contract.MacroLib;
using Contract.MappingsLib;
using Xunit;

namespace Charlotte7.Tests
{
    public class MappingsValidatorTests
    {
        private static Mapping Map(MappingGroup group)
        {
            return new Mapping { MappingGroup = group };
        }

        /// <summary>
        /// Movement order matters to the rule in the last test, so each argument becomes one
        /// MouseMovement in the order given.
        /// </summary>
        private static Macro MacroOf(uint type, params uint[] movements)
        {
            var macroEvent = new MacroEvent { Type = type };
            foreach (var movement in movements)
            {
                macroEvent.MouseMovement.Add(new MouseMovement { Type = movement });
            }
            var macro = new Macro();
            macro.MacroEvents.Add(macroEvent);
            return macro;
        }

        [Fact]
        public void Job24_OnBoardRules_SingleSlotRefusesModifiersAndMacros()
        {
            var validator = new MappingsValidator();
            var single = new MappingsValidatorSingleOBM();
            // This macro holds a single Press event.
            var macro = MacroOf((uint)MacroEventType.Press);

            Assert.True(validator.IsValid(Map(MappingGroup.ModifierKey)));
            Assert.False(single.IsValid(Map(MappingGroup.ModifierKey)));
            Assert.True(validator.IsValid(macro));
            Assert.False(single.IsValid(macro));
            Assert.True(single.IsValid(Map(MappingGroup.Button)));
        }

        /// <summary>
        /// Both validators pass Scroll and plain ButtonClick. Both refuse ButtonClick with turbo
        /// on, and both refuse the unlisted assignment 99.
        /// </summary>
        [Theory]
        [InlineData(MouseAssignment.Scroll, false, true)]
        [InlineData(MouseAssignment.ButtonClick, false, true)]
        [InlineData(MouseAssignment.ButtonClick, true, false)]
        [InlineData((MouseAssignment)99, false, false)]
        public void MouseMappings_TurboButtonClickAndUnlistedAssignmentsAreRefused(MouseAssignment assignment, bool turbo, bool expected)
        {
            var mapping = Map(MappingGroup.Mouse);
            mapping.MouseGroup.MouseAssignment = assignment;
            mapping.MouseGroup.TurboMode.IsTurbo = turbo;

            Assert.Equal(expected, new MappingsValidator().IsValid(mapping));
            Assert.Equal(expected, new MappingsValidatorSingleOBM().IsValid(mapping));
        }

        [Theory]
        [InlineData(SensitivityAssignment.SniperMode, true)]
        [InlineData((SensitivityAssignment)99, false)]
        public void SensitivityMappings_OnlyListedAssignmentsPass(SensitivityAssignment assignment, bool expected)
        {
            var mapping = Map(MappingGroup.Sensitivity);
            mapping.SensitivityGroup.SensitivityAssignment = assignment;

            Assert.Equal(expected, new MappingsValidator().IsValid(mapping));
        }

        [Theory]
        [InlineData(MultimediaAssignment.LaunchMediaPlayer, true)]
        [InlineData((MultimediaAssignment)99, false)]
        public void MultimediaMappings_OnlyListedAssignmentsPass(MultimediaAssignment assignment, bool expected)
        {
            var mapping = Map(MappingGroup.Multimedia);
            mapping.MultimediaGroup.MultimediaAssignment = assignment;

            Assert.Equal(expected, new MappingsValidator().IsValid(mapping));
        }

        [Fact]
        public void Mappings_CustomPassesAndAnUnlistedGroupFails()
        {
            Assert.True(new MappingsValidator().IsValid(Map(MappingGroup.Custom)));
            Assert.False(new MappingsValidator().IsValid(Map((MappingGroup)99)));
        }

        [Fact]
        public void Macros_MovementMustStartWithAMouseButtonAndUnknownEventsFail()
        {
            var validator = new MappingsValidator();

            // A movement event passes only when its first movement is MouseButton. MouseButton
            // then 7 passes, no movements fails, and 7 then MouseButton fails. An unknown event
            // type 99 fails, while a macro with no events passes.
            Assert.True(validator.IsValid(MacroOf((uint)MacroEventType.MouseMovement, (uint)MouseMovementType.MouseButton, 7)));
            Assert.False(validator.IsValid(MacroOf((uint)MacroEventType.MouseMovement)));
            Assert.False(validator.IsValid(MacroOf((uint)MacroEventType.MouseMovement, 7, (uint)MouseMovementType.MouseButton)));
            Assert.False(validator.IsValid(MacroOf(99)));
            Assert.True(validator.IsValid(new Macro()));
        }
    }
}
