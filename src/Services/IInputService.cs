/*
 * Exposes whether the Ctrl, Shift and Alt modifier keys are held.
 */
namespace PhotoOrganizerAI.Services
{
    public interface IInputService
    {
        bool IsCtrlDown { get; }
        bool IsShiftDown { get; }
        bool IsAltDown { get; }
    }
}
