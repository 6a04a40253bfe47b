using Xunit;

namespace PhotoOrganizerAI.Tests;

public class StartTests
{
    [Fact]
    public async Task AppWiringBuildsTheViewModelAndInitializes()
    {
        var services = AppHost.Start();
        var vm = services.ViewModel();
        await vm.InitializeGlobalAsync();
        Assert.False(vm.IsScanning);
    }
}
