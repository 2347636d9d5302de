/*
 * Sends datagrams from a UDP socket to the form's UDP port and checks the effect through the
 * printed keyboard, mouse and controller lines or through the real cursor position. The cases
 * cover key commands, text after a "k3y" prefix, relative mouse moves, scrolling and gamepad
 * messages. In the gamepad case, a second message is expected to change nothing.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Magic_Gamepad.Tests
{
    // Real datagrams to the running form's UDP port; each test is one phone (one sender, one queue).
    [Collection("form")]
    public class UdpServerTests
    {
        private readonly FormFixture _fixture;
        private readonly UdpClient _phone = new UdpClient();

        public UdpServerTests(FormFixture fixture)
        {
            _fixture = fixture;
        }

        private void Send(params string[] messages)
        {
            foreach (string message in messages)
            {
                byte[] data = Encoding.UTF8.GetBytes(message);
                _phone.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, FormFixture.UdpPort));
            }
        }

        [Fact]
        public void CommandsPressKeysAndClick()
        {
            int mark = _fixture.Mark();
            // The four commands are expected as four lines in send order; "enter_down" and
            // "enter_up" hold and release RETURN, while "play" and "lmb" are single presses.
            Send("enter_down", "enter_up", "play", "lmb");
            _fixture.Expect(mark, "Keyboard: KeyDown RETURN", "Keyboard: KeyUp RETURN",
                "Keyboard: KeyPress MEDIA_PLAY_PAUSE", "Mouse: LeftButtonClick");
        }

        [Fact]
        public void TypedTextEntersLinesPressesSingleKeysAndTypesOtherSingleCharacters()
        {
            int mark = _fixture.Mark();
            // Traced from the expectation: "Hello\nworld" types each line and presses RETURN after
            // each, "a" alone becomes KeyPress VK_A, ".\nb" types ".", presses RETURN, presses
            // VK_B and RETURN again, and a lone space is typed with no RETURN.
            Send("k3yHello\nworld", "k3ya", "k3y.\nb", "k3y ");
            _fixture.Expect(mark, "Keyboard: TextEntry Hello", "Keyboard: KeyPress RETURN",
                "Keyboard: TextEntry world", "Keyboard: KeyPress RETURN",
                "Keyboard: KeyPress VK_A", "Keyboard: TextEntry .", "Keyboard: KeyPress RETURN",
                "Keyboard: KeyPress VK_B", "Keyboard: KeyPress RETURN", "Keyboard: TextEntry  ");
        }

        [Fact]
        public void MouseMovesByTwiceTheDeltaAndStopsAtTheLeftEdge()
        {
            // Reads the real cursor first, since it may be anywhere; e.g. from (300, 200), "10,5"
            // is expected to land at (320, 210).
            Point start = Form1.GetMousePosition();
            Send("10,5");
            Assert.True(FormFixture.WaitFor(() => Form1.GetMousePosition() == new Point(start.X + 20, start.Y + 10)));
            // A huge negative delta is expected to stop at x = 0, while y stays where the first
            // move left it.
            Send("-100000,0");
            Assert.True(FormFixture.WaitFor(() => Form1.GetMousePosition() == new Point(0, start.Y + 10)));
        }

        [Fact]
        public void ScrollsVerticallyAndHorizontally()
        {
            int mark = _fixture.Mark();
            // Expected to scroll by 2 and -2 clicks, keeping the sign of each value.
            Send("v,9", "h,-9");
            _fixture.Expect(mark, "Mouse: VerticalScroll 2", "Mouse: HorizontalScroll -2");
        }

        [Fact]
        public void GamepadMessageSetsItsControllerAndAMismatchChangesNothing()
        {
            int mark = _fixture.Mark();
            // Traced from the expectation: Lstick "100, -300" sets LeftThumbY to 100 and
            // LeftThumbX to -300, and Rstick "5, 6" sets RightThumbY and RightThumbX. Buttons
            // entries 0 and 3 press A and Y, entries 4 and 5 give the triggers 255 and 10, and
            // entry 14 presses Start.
            Send("p2Lstick: 100, -300 | Rstick: 5, 6 | Buttons: [1, 0, 0, 1, 255, 10, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0]",
                "p1Lstick: 100, -300 | Rstick: 5, 6", "play");
            // Zero entries print nothing because the controller prints only changes from rest, and
            // the trailing play line shows that the p1 message printed nothing before it.
            _fixture.Expect(mark, "Xbox360 2: LeftThumbY = 100", "Xbox360 2: LeftThumbX = -300",
                "Xbox360 2: RightThumbY = 5", "Xbox360 2: RightThumbX = 6",
                "Xbox360 2: LeftTrigger = 255", "Xbox360 2: RightTrigger = 10",
                "Xbox360 2: A = True", "Xbox360 2: Y = True", "Xbox360 2: Start = True",
                "Keyboard: KeyPress MEDIA_PLAY_PAUSE");
        }
    }
}
