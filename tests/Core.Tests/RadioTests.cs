/*
 * Checks the radio contracts. The connection state machine is walked from Disconnected to
 * Streaming, then to Faulted on a lost connection, and back to Disconnected with Reset. A refused
 * trigger must leave the state as it was, and slice count and Maestro type must follow the model
 * name.
 */
using Shared.Contracts.Radio;

namespace Core.Tests;

public class RadioTests
{
    [Fact]
    public void ConnectionStateMachineWalksToStreamingAndBack()
    {
        var state = RadioConnectionState.Disconnected;
        foreach (var trigger in new[]
        {
            RadioConnectionTrigger.Connect, RadioConnectionTrigger.TcpConnected,
            RadioConnectionTrigger.AuthenticationSucceeded, RadioConnectionTrigger.StreamsEstablished,
        })
        {
            // IsValidTransition writes the next state into the same variable, so each trigger is
            // tried from the state the previous trigger reached.
            Assert.True(RadioConnectionTransitions.IsValidTransition(state, trigger, out state));
        }
        Assert.Equal(RadioConnectionState.Streaming, state);

        Assert.True(RadioConnectionTransitions.IsValidTransition(state, RadioConnectionTrigger.ConnectionLost, out state));
        Assert.Equal(RadioConnectionState.Faulted, state);
        Assert.True(RadioConnectionTransitions.IsValidTransition(state, RadioConnectionTrigger.Reset, out state));
        Assert.Equal(RadioConnectionState.Disconnected, state);
    }

    [Fact]
    public void RefusedTransitionKeepsState()
    {
        Assert.False(RadioConnectionTransitions.IsValidTransition(
            RadioConnectionState.Disconnected, RadioConnectionTrigger.StreamsEstablished, out var to));
        Assert.Equal(RadioConnectionState.Disconnected, to);
        // Streaming does not offer Reset, so the way back walked above has to pass through
        // Faulted.
        Assert.DoesNotContain(RadioConnectionTrigger.Reset,
            RadioConnectionTransitions.GetValidTriggers(RadioConnectionState.Streaming));
    }

    /// <summary>
    /// Model names match regardless of case, so "flex-8600m" is a Maestro model with 4 slices. An
    /// unknown name gives a 2-slice, non-Maestro model instead of failing.
    /// </summary>
    [Theory]
    [InlineData("FLEX-6600", 4, false)]
    [InlineData("flex-8600m", 4, true)]
    [InlineData("FLEX-6300", 2, false)]
    [InlineData("NOT-A-RADIO", 2, false)]
    public void CapabilitiesFollowModelName(string name, int slices, bool maestro)
    {
        var model = RadioModel.FromName(name);
        Assert.Equal(maestro, model.IsMaestroModel);
        Assert.Equal(slices, RadioCapabilities.ForModel(model).MaxSlices);
    }
}
