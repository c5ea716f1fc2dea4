using MitaFen.Core;

namespace MitaFen.Tests.Core;

public sealed class ControllerTests
{
    /// <summary>
    /// Feeds "time:state" samples (1 pressed, 0 released) and lists the gestures reported, with
    /// their sample times.
    /// </summary>
    private static string Run(string samples, bool doubleEnabled, bool longEnabled, ControllerGestureRecognizer? recognizer = null)
    {
        recognizer ??= new ControllerGestureRecognizer();
        var output = new List<string>();
        foreach (var sample in samples.Split(' '))
        {
            var parts = sample.Split(':');
            var now = double.Parse(parts[0]);
            if (recognizer.Update(parts[1] == "1", now, true, doubleEnabled, longEnabled) is { } gesture) output.Add(gesture + "@" + now);
        }
        return string.Join(" ", output);
    }

    [Theory]
    [InlineData("0:0 10:1 20:1 30:0", false, false, "Press@10")]
    [InlineData("0:0 10:1 20:0 400:0", true, false, "Press@400")]
    [InlineData("0:0 10:1 20:0 200:1 250:0", true, false, "DoublePress@250")]
    [InlineData("0:0 10:1 300:1 610:1 700:0", false, true, "LongPress@610")]
    [InlineData("0:0 10:1 300:0", false, true, "Press@300")]
    [InlineData("0:0 10:1 20:0 200:1 900:1 950:0", true, true, "LongPress@900")]
    [InlineData("0:1 10:1 20:0 30:1", false, false, "Press@30")]
    public void ButtonSamplesBecomeGestures(string samples, bool doubleEnabled, bool longEnabled, string expected) =>
        Assert.Equal(expected, Run(samples, doubleEnabled, longEnabled));

    [Fact]
    public void IneligibleInputResetsAndNeedsARelease()
    {
        var recognizer = new ControllerGestureRecognizer();
        Assert.Equal("", Run("0:0 10:1", false, true, recognizer));
        // Ineligible input clears the recognizer. The button then still held from 710 to 1400
        // gives nothing, because a release must come first.
        Assert.Null(recognizer.Update(true, 700, false, false, true));
        Assert.Equal("", Run("710:1 1400:1", false, true, recognizer));
    }

    [Fact]
    public void DefaultBindingsAreValidAndBuiltInActionsAreFixed()
    {
        // Each button's default action bound to Press must pass validation. Menu has no built-in
        // action.
        var defaults = Enum.GetValues<ControllerButton>()
            .Select(button => new ControllerBinding(0, button, ControllerGesture.Press, ControllerBindingDefaults.Action(button)))
            .ToArray();
        ControllerBindingDefaults.Validate(defaults);
        Assert.Equal(BuiltInActions.None, ControllerBindingDefaults.Action(ControllerButton.Menu));
    }

    /// <summary>
    /// Refused rows: a first field of 2, the same button and gesture twice, the built-in keyboard
    /// on a long press, an unknown built-in action, a 257-character action and an undefined button
    /// value.
    /// </summary>
    public static TheoryData<ControllerBinding[]> InvalidBindings => new()
    {
        { [new(2, ControllerButton.Grip, ControllerGesture.Press, "x")] },
        { [new(0, ControllerButton.Grip, ControllerGesture.Press, "x"), new(0, ControllerButton.Grip, ControllerGesture.Press, "y")] },
        { [new(0, ControllerButton.Grip, ControllerGesture.LongPress, BuiltInActions.Keyboard)] },
        { [new(0, ControllerButton.Grip, ControllerGesture.Press, "builtin.unknown")] },
        { [new(0, ControllerButton.Grip, ControllerGesture.Press, new string('a', 257))] },
        { [new(0, (ControllerButton)42, ControllerGesture.Press, "x")] },
    };

    [Theory, MemberData(nameof(InvalidBindings))]
    public void InvalidBindingsAreRefused(ControllerBinding[] bindings) =>
        Assert.Throws<InvalidDataException>(() => ControllerBindingDefaults.Validate(bindings));

    [Fact]
    public void ExtensionActionMayUseAnyGesture() =>
        ControllerBindingDefaults.Validate([new(1, ControllerButton.Grip, ControllerGesture.LongPress, "builtin.unknown", "com.example")]);

    [Fact]
    public void TwoGripDoubleTapShowsTheWorkspaceAndLostTrackingCancelsAPreview()
    {
        var gesture = new WorkspaceGesture();
        // Both grips are pressed at 10 and again at 170, with a release between. This leaves a
        // preview, which the release at 250 makes visible.
        foreach (var (now, grip) in new[] { (0d, false), (10d, true), (90d, false), (170d, true) })
            gesture.Update(now, grip, grip, FollowTarget.Head);
        Assert.Equal(WorkspacePhase.Preview, gesture.Phase);
        Assert.Equal(WorkspacePhase.Visible, gesture.Update(250, false, false, FollowTarget.Head));

        var lost = new WorkspaceGesture();
        lost.DoubleGrab(FollowTarget.Head);
        // Invalid tracking during a preview hides it.
        Assert.Equal(WorkspacePhase.Hidden, lost.Update(10, true, true, FollowTarget.Head, trackingValid: false));
    }
}
