/*
 * Exercises the RDM pane of a device view model on the simulated bus: discovery per port, reading
 * a fixture's details, and writing its label, DMX address and personality. Run waits until IsBusy
 * clears before executing a command, so each command starts only once earlier RDM work on the pane
 * has ended. Results are kept per port, so switching ports swaps the fixture list.
 */
using JalneTec.UsbUtility.ViewModels;

namespace JalneTec.UsbUtility.Tests;

/// <summary>The RDM pane's jobs through DeviceViewModel.Rdm on the stand-in's fixtures.</summary>
[Collection("Simulated bus")]
public sealed class RdmPaneTests : IDisposable
{
    private readonly MainWindowTests window = new();

    public void Dispose() => window.Dispose();

    private static async Task Run(RdmViewModel rdm, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command)
    {
        MainWindowTests.Until(() => rdm.IsBusy, b => !b);
        await command.ExecuteAsync(null);
    }

    [Fact]
    public async Task DiscoversReadsAndChangesTheFixturesOfPortA()
    {
        var vm = window.Start();
        var device = MainWindowTests.Until(() => vm.SelectedDevice, d => d is not null)!;
        device.IsRdmPane = true;
        var rdm = device.Rdm;
        Assert.True(rdm.IsShown);
        MainWindowTests.Until(() => rdm.CanUsePort, c => c);

        // Port A keeps what its sweep found while the user looks at port B.
        var sweep = rdm.DiscoverCommand.ExecuteAsync(null);
        device.SelectPort(1);
        await sweep;
        device.SelectPort(0);
        Assert.Equal(["Hazer H1", "Spot left", "Wash 1"], rdm.Fixtures.Select(f => f.Title).Order());
        var wash = rdm.Fixtures.Single(f => f.Title == "Wash 1");
        rdm.SelectedFixture = wash;
        MainWindowTests.Until(() => wash.HasDetails, h => h);
        // Wash 1 takes 4 channels starting at 17, so it ends at 20.
        Assert.EndsWith(" · DMX 17–20 (4 channels)", wash.Subtitle);
        Assert.Equal(["1: RGBW (4 ch)", "2: RGBW + dimmer (5 ch)"], wash.PersonalityChoices);
        Assert.Equal(("LED temperature", "35.5 °C", "0.0 to 100.0 °C"), (wash.Sensors[0].Description, wash.Sensors[0].ValueText, wash.Sensors[0].RangeText));
        Assert.Equal("Device hours 87", wash.HoursText);
        Assert.Equal("No status messages.", wash.StatusText);

        wash.EditLabel = "Wash left";
        await Run(rdm, wash.SetLabelCommand);
        wash.EditAddress = 101;
        await Run(rdm, wash.SetAddressCommand);
        wash.EditPersonalityIndex = 1;
        await Run(rdm, wash.SetPersonalityCommand);
        Assert.Equal("Wash left", wash.Title);
        // Personality 2 has 5 channels, so the new start address 101 runs to 105.
        Assert.Equal("DMX 101–105 (5 channels)", wash.AddressText);

        MainWindowTests.Until(() => rdm.IsBusy, b => !b);
        wash.IsIdentifying = true;
        // Setting IsIdentifying sends the identify request itself; Message confirms it under the
        // new label.
        MainWindowTests.Until(() => rdm.Message, m => m == "Wash left is identifying.");
        await Run(rdm, wash.RefreshSensorsCommand);
        Assert.Equal("35.6 °C", wash.Sensors[0].ValueText);
        await Run(rdm, wash.RefreshCommand);
        // A full refresh keeps the identify state on.
        Assert.True(wash.IsIdentifying);

        device.SelectPort(1);
        // Port B has its own list, which stays empty until port B is discovered.
        Assert.Empty(rdm.Fixtures);
        await Run(rdm, rdm.DiscoverCommand);
        Assert.Equal("No RDM fixtures answered on port B.", rdm.Message);
    }

    [Fact]
    public void APortReceivingDmxSaysWhyItCannotDoRdm()
    {
        var vm = window.Start(interfaces: 2);
        var split = MainWindowTests.Until(() => vm.Devices.FirstOrDefault(d => d.Device.Info.IsSplit), d => d is not null)!;
        vm.SelectedDevice = split;
        split.SelectPort(1);
        // Both conditions are checked together because PortText can show another state before the
        // port's status has been polled.
        MainWindowTests.Until(() => split.Rdm.CannotUsePort && split.Rdm.PortText.Contains("receiving"), c => c);
        Assert.Equal("Port B is receiving DMX from another controller, so RDM can't run on it now.", split.Rdm.PortText);
        Assert.False(split.Rdm.DiscoverCommand.CanExecute(null));
    }
}
