/*
 * Declares a hotkey check method and a parameterless constructor.
 */
using System.Collections.Concurrent;

namespace FenvaTia.NET.Models
{
    public class HotkeyManager
    {
        public void CheckHotkey()
        {

        }
        public HotkeyManager()
        {
        }
    }
}
