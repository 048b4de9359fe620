/*
 * Checks that a prompt's bracketed glyph is spoken in the naming of the device that last gave
 * input: a pad, then that pad once a Settings row names a PlayStation 4 controller, then the
 * keyboard.
 */
using Xunit;

namespace MK11AccessKit.Tests;

public class InputTests
{
    [Fact]
    public void Button_glyphs_follow_the_input_device_last_used()
    {
        var run = StandIn.Play("""
            set _root.Prompt.List.Item_0.Label.text Press [A] to confirm
            state _root.Prompt.List.Item_0 GainFocus
            wait 300
            pad 4096
            wait 300
            set _root.Settings.List.Item_0.ValueSmallContainer.ValueText PlayStation 4 Controller
            wait 2200
            pad 0
            wait 200
            pad 4096
            wait 300
            state _root.Prompt.List.Item_0 GainFocus
            wait 300
            key down 65
            wait 300
            key up 65
            state _root.Prompt.List.Item_0 GainFocus
            wait 300
            """);

        // Only lines starting with "Press" are compared, so other speech, such as the Settings
        // value, cannot shift the order.
        Assert.Equal(new[] { "Press A button to confirm", "Press Cross to confirm", "Press Enter to confirm" },
            run.Spoken.Where(s => s.StartsWith("Press")));
    }
}
