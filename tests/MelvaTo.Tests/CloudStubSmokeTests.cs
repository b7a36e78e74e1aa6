using Xunit;

namespace MelvaTo.Tests;

public class CloudStubSmokeTests
{
    [Fact]
    public async Task StandInAnswersOnItsHost()
    {
        _ = TestEnvironment.Cloud;
        using var http = new HttpClient();
        var response = await http.GetAsync("http://127.0.0.1:18765/nothing-here");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
    }
}
