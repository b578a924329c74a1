using Talrovik.ViewModels;
using Xunit;

namespace Talrovik.Tests;

public class AppRegistryTests
{
    [Fact]
    public void RegistryBuildsTheLoginAndMainViewModels()
    {
        Assert.NotNull(App.GetService<LoginViewModel>());
        Assert.NotNull(App.GetService<MainViewModel>());
    }
}
