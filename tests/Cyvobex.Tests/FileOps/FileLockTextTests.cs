/*
 * Checks FileLockText.Describe, which turns a FileLockQueryResult into the Chinese message shown
 * when a file is in use. Holders are named with their process ids, and a service is named by its
 * service name. Cyvobex itself gets its own message when it is the only holder and is left out
 * when other holders are listed. With four holders, the text names fewer of them and gives the
 * total.
 */
using Cyvobex.Core.FileOps;

namespace Cyvobex.Tests.FileOps;

public sealed class FileLockTextTests
{
    private static string Found(params FileLockHolder[] holders) =>
        FileLockText.Describe(new FileLockQueryResult(FileLockQueryStatus.Found, holders, null));

    private static FileLockHolder App(int pid, string name) => new(pid, name.ToLowerInvariant(), name, null);

    [Fact]
    public void HoldersAreNamedLeavingOutCyvobexItself()
    {
        var self = App(Environment.ProcessId, "Cyvobex");
        var service = new FileLockHolder(5000900, "svchost", "", "WSearch");

        Assert.Equal("正被 Cyvobex 自己使用，请稍后重试", Found(self));
        // Cyvobex itself is dropped from the list, and the svchost holder is shown by its WSearch
        // service name.
        string two = Found(self, App(5000011, "Word"), service);
        Assert.Equal("正被 Word（进程号 5000011）、WSearch 服务（进程号 5000900）使用，关掉它们后重试", two);

        string many = Found(App(5000001, "A"), App(5000002, "B"), App(5000003, "C"), App(5000004, "D"));
        Assert.Contains("等 4 个程序", many);
        // D, the fourth holder, is not named.
        Assert.DoesNotContain("D（", many);
    }

    [Fact]
    public void WithoutHoldersTheTextSaysWhatIsKnown()
    {
        Assert.Contains("文件夹", FileLockText.Describe(FileLockQueryResult.Of(FileLockQueryStatus.Folder)));
        Assert.Equal("正被别的程序使用，关掉它后重试", FileLockText.Describe(FileLockQueryResult.Of(FileLockQueryStatus.TimedOut)));
    }
}
