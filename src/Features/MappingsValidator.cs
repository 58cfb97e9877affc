/*
 * Decides which key mappings and macros are accepted. A mapping is checked by its group and, for
 * some groups, by its sub-assignment, while a macro is checked event by event. The methods are
 * virtual so derived validators can narrow the rules, as the single-button variant does before it
 * falls back to IsValid here.
 */
using System.Linq;

namespace Configurator.Features
{
    using Contract.MappingsLib;
    using Contract.MacroLib;
    using Common.MappingsValidatorLib;
	using System;

	public class MappingsValidator : IMappingsValidator
    {
        /// <summary>
        /// Base rule: no mapping is flagged to ignore.
        /// </summary>
        public virtual bool ToIgnore(Mapping mapping)
        {
            return false;
        }

        /// <summary>
        /// Button, MarcoEngaged, ModifierKey and Custom always pass. Mouse, Sensitivity and
        /// Multimedia pass only for the sub-assignments listed. Any other group or sub-assignment
        /// drops through a break to the final false.
        /// </summary>
        public virtual bool IsValid(Mapping mapping)
        {
            switch (mapping.MappingGroup)
            {
                case MappingGroup.Button:
                case MappingGroup.MarcoEngaged:
                case MappingGroup.ModifierKey:
                    return true;
                case MappingGroup.Mouse:
                    switch (mapping.MouseGroup.MouseAssignment)
                    {
                        case MouseAssignment.LeftClick:
                        case MouseAssignment.RightClick:
                        case MouseAssignment.MiddleClick:
                        case MouseAssignment.MouseWheelLeft:
                        case MouseAssignment.MouseWheelRight:
                        case MouseAssignment.Scroll:
                        case MouseAssignment.ScrollStop:
                            return true;
                        case MouseAssignment.ButtonClick:
                            // A button click is valid only without turbo, so IsTurbo true gives
                            // false.
                            return !mapping.MouseGroup.TurboMode.IsTurbo;
                    }
                    break;
                case MappingGroup.Sensitivity:
                    switch(mapping.SensitivityGroup.SensitivityAssignment)
                    {
                        case SensitivityAssignment.SniperMode:
                        case SensitivityAssignment.SensitivityToggle:
                        case SensitivityAssignment.IncreaseSensitivity:
                        case SensitivityAssignment.DecreaseSensitivity:
                        case SensitivityAssignment.EnableSensitivityRange:
                            return true;
                    }
                    break;
                case MappingGroup.Multimedia:
                    switch (mapping.MultimediaGroup.MultimediaAssignment)
                    {
                        case MultimediaAssignment.Play:
                        case MultimediaAssignment.Pause:
                        case MultimediaAssignment.Stop:
                        case MultimediaAssignment.NextTrack:
                        case MultimediaAssignment.PreviousTrack:
						case MultimediaAssignment.WWWSearch:
						case MultimediaAssignment.Calculator:
						case MultimediaAssignment.LaunchMediaPlayer:
							return true;
                    }
                    break;
                case MappingGroup.Custom:
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// A macro is valid only when every event is a press, a release, or a mouse movement whose
        /// first entry is a mouse button. An empty event list skips the loop and returns true, and
        /// the first failing event returns false at once.
        /// </summary>
        public virtual bool IsValid(Macro macro)
        {
            foreach (var macroEvent in macro.MacroEvents)
            {
                switch (macroEvent.Type)
                {
                    case (uint)MacroEventType.Release:
                        break;
                    case (uint)MacroEventType.Press:
                        break;
                    case (uint)MacroEventType.MouseMovement:
                        // Count is checked first, so entry 0 is never read from an empty movement
                        // list.
                        if (macroEvent.MouseMovement.Count <= 0 || macroEvent.MouseMovement[0].Type != (uint)MouseMovementType.MouseButton)
                        {
                            return false;
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
    }
}
