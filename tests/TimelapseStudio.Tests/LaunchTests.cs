using TimelapseStudio.Core;
using Xunit;

namespace TimelapseStudio.Tests;

public class LaunchTests
{
    [Fact]
    public void ParseArgument_reads_links_and_plain_paths()
    {
        // The expected result drops the trailing separator and ignores the from parameter.
        Assert.Equal(@"C:\Art\My Painting", Launch.ParseArgument(@"timelapsestudio://open?path=C%3A%5CArt%5CMy+Painting%5C&from=plugin"));
        // A link that has no path parameter gives null.
        Assert.Null(Launch.ParseArgument("timelapsestudio://open?from=plugin"));
        Assert.Equal(@"C:\Art\Rec 1", Launch.ParseArgument("\"C:\\Art\\Rec 1\""));
    }

    [Fact]
    public async Task A_second_launch_hands_its_argument_to_the_first()
    {
        var got = new TaskCompletionSource<string>();
        Launch.StartServer(text => got.TrySetResult(text));

        var sent = false;
        // The server starts listening on a worker thread, so the first tries may find nobody.
        for (var i = 0; i < 10 && !sent; i++) sent = Launch.SendToRunning("timelapsestudio://open?path=%2Ftmp%2Frec");

        Assert.True(sent);
        // WaitAsync limits the wait to 10 s, so a message that never arrives fails the test
        // instead of hanging it.
        Assert.Equal("timelapsestudio://open?path=%2Ftmp%2Frec", await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
