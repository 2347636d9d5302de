// Stand-in for the InputSimulator library (WindowsInput) off Windows, where there is no Windows input to send to.
// Each keyboard or mouse call only writes itself to standard output, e.g. "Keyboard: KeyDown RETURN".
using System;

namespace WindowsInput
{
    using WindowsInput.Native;

    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
        public MouseSimulator Mouse { get; } = new MouseSimulator();
    }

    /// <summary>
    /// Unlike the library's keyboard, whose calls return the simulator for chaining, these return
    /// nothing.
    /// </summary>
    public class KeyboardSimulator
    {
        public void KeyDown(VirtualKeyCode key) => Console.WriteLine($"Keyboard: KeyDown {key}");
        public void KeyUp(VirtualKeyCode key) => Console.WriteLine($"Keyboard: KeyUp {key}");
        public void KeyPress(VirtualKeyCode key) => Console.WriteLine($"Keyboard: KeyPress {key}");
        public void TextEntry(string text) => Console.WriteLine($"Keyboard: TextEntry {text}");
    }

    public class MouseSimulator
    {
        public void LeftButtonClick() => Console.WriteLine("Mouse: LeftButtonClick");
        public void RightButtonClick() => Console.WriteLine("Mouse: RightButtonClick");
        public void LeftButtonDown() => Console.WriteLine("Mouse: LeftButtonDown");
        public void LeftButtonUp() => Console.WriteLine("Mouse: LeftButtonUp");
        public void VerticalScroll(int clicks) => Console.WriteLine($"Mouse: VerticalScroll {clicks}");
        public void HorizontalScroll(int clicks) => Console.WriteLine($"Mouse: HorizontalScroll {clicks}");
    }
}

namespace WindowsInput.Native
{
    /// <summary>
    /// Holds only some of the library's key codes.
    /// </summary>
    public enum VirtualKeyCode
    {
        BACK = 0x08, TAB = 0x09, RETURN = 0x0D, CONTROL = 0x11, LEFT = 0x25, RIGHT = 0x27, DELETE = 0x2E,
        VK_0 = 0x30, VK_1, VK_2, VK_3, VK_4, VK_5, VK_6, VK_7, VK_8, VK_9,
        VK_A = 0x41, VK_B, VK_C, VK_D, VK_E, VK_F, VK_G, VK_H, VK_I, VK_J, VK_K, VK_L, VK_M,
        VK_N, VK_O, VK_P, VK_Q, VK_R, VK_S, VK_T, VK_U, VK_V, VK_W, VK_X, VK_Y, VK_Z,
        LWIN = 0x5B, LMENU = 0xA4, VOLUME_DOWN = 0xAE, VOLUME_UP = 0xAF, MEDIA_PLAY_PAUSE = 0xB3
    }
}
