/*
 * Reports whether Ctrl, Shift or Alt is held by reading the calling thread's key state on every
 * property access, so nothing is cached.
 */
using Microsoft.UI.Input;
using Windows.System;

namespace PhotoOrganizerAI.Services
{
    /// <summary>
    /// Provides real-time keyboard modifier state for the current thread.
    /// </summary>
    public class InputService : IInputService
    {
        /// <summary>
        /// Masks off the Down flag because the state can also carry Locked, so only the pressed bit
        /// decides.
        /// </summary>
        public bool IsCtrlDown => (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
        public bool IsShiftDown => (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
        /// <summary>
        /// Menu is Alt's virtual-key name.
        /// </summary>
        public bool IsAltDown => (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
    }
}
