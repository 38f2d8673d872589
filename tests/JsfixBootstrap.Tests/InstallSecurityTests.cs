/*
 * Exercises the InstallSecurity path rules against a root under the temp folder. Only
 * "app/JustSayNotFIX.exe" below the root counts as the expected executable. A path is within the
 * root when it is the root itself or below it, but not when it is a sibling whose name merely
 * starts the same way. PathsEqual ignores surrounding quotes and a trailing separator, and a blank
 * path or root fails each check.
 */
using JustSayNotFIX.Security;
using Xunit;

namespace JsfixBootstrap.Tests;

/// <summary>Install locations and path rules (job 8).</summary>
public sealed class InstallSecurityTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "JustSayNotFIX");

    [Fact]
    public void OnlyTheApplicationUnderTheRootIsExpected()
    {
        Assert.True(InstallSecurity.IsExpectedExecutable(Path.Combine(Root, "app", "JustSayNotFIX.exe"), Root));
        Assert.False(InstallSecurity.IsExpectedExecutable(Path.Combine(Root, "JustSayNotFIX.exe"), Root));
        Assert.False(InstallSecurity.IsExpectedExecutable(Path.Combine(Root, "app", "JustSayNotFIX.exe"), " "));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("staging/stage", true)]
    [InlineData("../JustSayNotFIX2", false)]
    [InlineData(null, false)]
    public void PathWithinRoot(string? relative, bool within)
    {
        // A null row stands for a blank path, which must never count as inside the root.
        var path = relative is null ? " " : Path.Combine(Root, relative);
        Assert.Equal(within, InstallSecurity.IsPathWithin(path, Root));
    }

    [Theory]
    [InlineData("\"{0}\"", "{0}", true)]
    [InlineData("{0}/", "{0}", true)]
    [InlineData(" ", "", false)]
    public void PathsEqualAfterNormalizing(string left, string right, bool equal)
    {
        Assert.Equal(equal, InstallSecurity.PathsEqual(string.Format(left, Root), string.Format(right, Root)));
    }
}
